/*
 * WPF command that passes an application's ApplicationId straight to SystemFunctions.StartProcess
 * as the file to start.
 */
using System;
using System.Windows.Input;
using TalreVan.Common;

namespace TalreVan.TortaZa
{
    public class WebApplicationRunCommand : ICommand
    {
        private readonly TorlaToApplication application;

        public WebApplicationRunCommand(TorlaToApplication application)
        {
            this.application = application;
        }

        public void Execute(object parameter)
        {
            SystemFunctions.Instance.StartProcess(application.ApplicationId);
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// The command can always run and CanExecute never changes, so handlers are ignored rather
        /// than stored.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }
    }
}
