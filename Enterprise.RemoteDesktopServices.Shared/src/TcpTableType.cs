/*
 * Mirrors the Windows TCP_TABLE_CLASS value 5, which requests all TCP connections with their
 * owning process ids.
 */
namespace Enterprise.RemoteDesktopServices
{
    public enum TcpTableType
    {
        TCP_TABLE_OWNER_PID_ALL = 5
    }
}
