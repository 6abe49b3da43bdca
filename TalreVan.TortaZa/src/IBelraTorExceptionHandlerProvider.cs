/*
 * Declares three handler methods whose signatures match the WPF dispatcher, AppDomain and
 * TaskScheduler unhandled-exception events, so one implementation can be subscribed to all three.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace TalreVan.TortaZa
{
    public interface IBelraTorExceptionHandlerProvider
    {
        void OnDispatcherUnhandledException(Object sender, DispatcherUnhandledExceptionEventArgs e);

        void OnDomainUnhandledException(Object sender, UnhandledExceptionEventArgs e);

        void OnUnobservedTaskException(Object sender, UnobservedTaskExceptionEventArgs e);
    }
}
