/*
 * Contract the pipe server calls to run a link and report the licence key.
 */
namespace Enterprise.URLHandler
{
	public interface IEnterpriseUrlHandlerService
	{
		string LicenceKeyIdentifier { get; }
		bool ExecuteUrl(string url, bool wait);
	}
}
