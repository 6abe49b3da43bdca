/*
 * Fixed application type codes; the web code controls whether the launch URL is written.
 */
namespace Enterprise.URLHandler
{
	public static class ApplicationType
	{
		public const string TalmeRoRDP = "CWRDP";
		public const string TalmeRoWeb = "CWWEB";
	}
}
