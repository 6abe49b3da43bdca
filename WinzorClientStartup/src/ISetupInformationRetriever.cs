/*
 * Declares asynchronous retrieval of client setup information from a given client-info URL.
 */
using TalmeRoNext.Infrastructure.Installations;
using System.Threading.Tasks;

namespace TalreVan.WinzorClientStartup
{
    public interface ISetupInformationRetriever
    {
        public Task<WinzorClientSetupInformation> GetWinzorClientSetupInformationAsync(string clientInfoUrl);
    }
}
