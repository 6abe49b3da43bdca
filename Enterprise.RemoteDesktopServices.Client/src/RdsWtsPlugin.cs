using System.Runtime.InteropServices;

namespace Enterprise.RemoteDesktopServices.Client
{
    /// <summary>
    /// The class the remote-desktop client creates from the plug-in's add-in registration.
    /// </summary>
    [ComVisible(true)]
    [Guid("5C2E1B7A-8F43-4D96-A1E0-3B7D2C94F16E")]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class RdsWtsPlugin : WtsPlugin
    {
        public RdsWtsPlugin() : base(ClientEntry.Rds)
        {
        }
    }
}
