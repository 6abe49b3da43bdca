/*
 * Drives the startup screen by building three steps (check for update, install, launch) and
 * running them one after another, each on the thread pool. CurrentTaskItem tracks the running
 * step, and SetTaskStatus updates that step through the dispatcher. The first step that returns a
 * failing TaskResult or throws is marked Error. The user is then shown a message box and the
 * application shuts down, so no later step runs.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace TalreVan.WinzorClientStartup
{
    public sealed class TaskListViewModel : ViewModelBase
    {
        private const string GeneralError = "An error occurred while attempting to launch CargoWise Client.";
        private TaskItemViewModel currentTaskItem;
        private Dispatcher dispatcher;
        private Application application;
        private IMessageBox messageBox;
        private List<TaskItemViewModel> taskList;

        public TaskItemViewModel CurrentTaskItem
        {
            get => this.currentTaskItem;
            set
            {
                this.currentTaskItem = value;
                this.OnPropertyChanged(nameof(CurrentTaskItem));
            }
        }

        public List<TaskItemViewModel> TaskList
        {
            get => this.taskList;
            set
            {
                this.taskList = value;
                this.OnPropertyChanged(nameof(TaskList));
            }
        }

        /// <summary>
        /// List order is execution order. Each RunTask lambda calls the matching launcher method
        /// only when it is invoked, not when the list is built.
        /// </summary>
        private static List<TaskItemViewModel> PrepareTaskList(IWinzorClientLauncher? launcher = null)
        {            
            return new List<TaskItemViewModel>
            {
                new TaskItemViewModel()
                {
                    TaskName = "Getting things ready...",
                    RunTask = () => launcher?.CheckUpdateRequired()
                },
                new TaskItemViewModel()
                {
                    TaskName = "Setting up...",
                    RunTask = () => launcher?.InstallClientApp()
                },
                new TaskItemViewModel()
                {
                    TaskName = "Starting...",
                    RunTask = () => launcher?.LaunchClientApp()
                }
            };
        }

        /// <summary>
        /// Reads Application.Current and its MainWindow's dispatcher, so it needs a running
        /// application whose main window is already set.
        /// </summary>
        public TaskListViewModel() :
            this(Application.Current, Application.Current.MainWindow.Dispatcher, new AppMessageBox())
        {
        }

        private readonly NLog.Logger logger = LogManager.GetLogger("TaskListViewModel");
        public TaskListViewModel(Application application, Dispatcher dispatcher, IMessageBox messageBox)
        {
            this.application = application;
            this.dispatcher = dispatcher;
            this.messageBox = messageBox;
        }

        internal void StartLauncher(IWinzorClientLauncher launcher)
        {
            this.TaskList = PrepareTaskList(launcher);
            StartLauncher(this.TaskList);
        }

        /// <summary>
        /// Because this is async void, the public StartLauncher returns at the first await and
        /// nothing observes this task. Exceptions thrown by the steps are caught inside the loop.
        /// </summary>
        private async void StartLauncher(List<TaskItemViewModel> tasklist)
        {
            foreach (var taskItem in tasklist)
            {
                this.CurrentTaskItem = taskItem;
                this.SetTaskStatus(TaskStatusState.InProgress);

                try
                {
                    // Task.Run keeps the step's synchronous work off the UI thread, and after the
                    // await the method resumes on the captured synchronization context.
                    var result = await Task.Run(() => taskItem.RunTask());

                    if (TaskResult.ToBoolean(result))
                    {
                        this.SetTaskStatus(TaskStatusState.Completed);
                    }
                    else
                    {
                        // A failing result ends the sequence, and the later steps stay NotStarted.
                        await ShowErrorAndExit(result);
                        break;
                    }

                }
                catch (Exception ex)
                {
                    // The full exception goes to the log, while only its Message is shown to the
                    // user.
                    logger.Error(ex);
                    await ShowErrorAndExit(ex.Message);
                    break;
                }
            }

            // Reached after every step completes or after a failure breaks the loop; the
            // two-second pause comes before Shutdown.
            await Task.Delay(TimeSpan.FromSeconds(2));
            application.Shutdown();
        }

        /// <summary>
        /// Appends the error to GeneralError after a blank line, for example GeneralError followed
        /// by two newlines and then "Timeout". A null message shows GeneralError alone.
        /// </summary>
        private async Task ShowErrorAndExit(string errorMessage, bool showError = true)
        {
            this.SetTaskStatus(TaskStatusState.Error);

            await Task.Delay(TimeSpan.FromMilliseconds(100));
            if (showError)
            {
                var message = GeneralError;
                if (errorMessage != null)
                {
                    message = GeneralError + Environment.NewLine + Environment.NewLine + errorMessage;
                }

                messageBox.Show(message, "", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            application.Shutdown();
        }

        /// <summary>
        /// Whether anything is shown depends on result.ShowError, and ErrorDetails goes into the
        /// details box. When ShowError is false, the application shuts down without any message.
        /// </summary>
        private async Task ShowErrorAndExit(TaskResult result)
        {
            this.SetTaskStatus(TaskStatusState.Error);

            await Task.Delay(TimeSpan.FromMilliseconds(100));
            if (result.ShowError)
            {
                var message = GeneralError;
                if (result.ErrorMessage != null)
                {
                    message = GeneralError + Environment.NewLine + Environment.NewLine + result.ErrorMessage;
                }

                messageBox.ShowWithDetails(message, result.ErrorDetails, "CargoWise Client");
            }

            application.Shutdown();
        }

        /// <summary>
        /// Does nothing when no step is current or no dispatcher was supplied. Invoke blocks until
        /// the dispatcher thread has set both properties, and an omitted progressMessage clears the
        /// previous message to null.
        /// </summary>
        internal void SetTaskStatus(TaskStatusState status, string progressMessage = null)
        {
            if(CurrentTaskItem is null || this.dispatcher is null)
            {
                return;
            }

            dispatcher.Invoke(() =>
            {
                CurrentTaskItem.TaskStatus = status;
                CurrentTaskItem.ProgressMessage = progressMessage;
            });
        }
    }
}
