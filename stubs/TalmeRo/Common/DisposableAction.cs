// Stand-in for the maker's framework (TalmeRo.Common): runs an action when disposed; the two-action
// form runs the first at once and the second when disposed.
using System;

namespace TalmeRo.Common
{
    public sealed class DisposableAction : IDisposable
    {
        private Action disposeAction;

        public DisposableAction(Action disposeAction)
        {
            this.disposeAction = disposeAction;
        }

        public DisposableAction(Action uiBlockingAction, Action uiReleaseAction)
            : this(uiReleaseAction)
        {
            uiBlockingAction?.Invoke();
        }

        public void Dispose()
        {
            var action = disposeAction;
            disposeAction = null;
            action?.Invoke();
        }
    }
}
