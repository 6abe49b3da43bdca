/*
 * Contract for a service that returns the current TLSInfo from one parameterless call.
 */
using TalreVan.Common;

namespace TalreVan.TortaZa.Interfaces
{
    public interface ITLSInfoService
    {
        TLSInfo GetTLSInfo();
    }
}
