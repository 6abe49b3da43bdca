/*
 * Exposes a fixed URL scheme prefix string as a read-only property.
 */
namespace Enterprise.URLHandler
{
	public static class EdiUrlPrefix
	{
		public static string Value => "edient:";
	}
}
