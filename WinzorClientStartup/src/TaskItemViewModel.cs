/*
 * Holds one startup step for the view: a display name, the delegate that runs the step, and a
 * status and progress message. The status and message raise PropertyChanged on every set, even
 * when the value is unchanged. TaskName and RunTask raise no notification. The status starts as
 * NotStarted.
 */
using System;
using System.Threading.Tasks;

namespace TalreVan.WinzorClientStartup
{
    public sealed class TaskItemViewModel : ViewModelBase
    {
        private TaskStatusState taskStatus;
        private string progressMessage;

        public TaskItemViewModel()
        {
            this.taskStatus = TaskStatusState.NotStarted;
        }

        public string TaskName { get; set; }

        public Func<Task<TaskResult>> RunTask { get; set; }

        public TaskStatusState TaskStatus
        {
            get => this.taskStatus;
            set
            {
                this.taskStatus = value;
                this.OnPropertyChanged(nameof(TaskStatus));
            }
        }

        public string ProgressMessage
        {
            get => this.progressMessage;
            set
            {
                this.progressMessage = value;
                this.OnPropertyChanged(nameof(ProgressMessage));
            }
        }
    }
}
