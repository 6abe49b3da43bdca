/*
 * Gets the user's two-letter country code from Windows: the user's geographic location id is read
 * through NativeMethods, then its ISO two-letter code is looked up in the user's default locale.
 */
using System.Text;

namespace TalreVan.TortaZa;

public static class CountryProvider
{
    public const int GeoClassNation = 16;

    public const int GeoNation = 0x0001;
    public const int GeoLatitude = 0x0002;
    public const int GeoLongitude = 0x0003;
    public const int GeoIso2 = 0x0004;
    public const int GeoIso3 = 0x0005;
    public const int GeoRfc1766 = 0x0006;
    public const int GeoLcid = 0x0007;
    public const int GeoFriendlyName = 0x0008;
    public const int GeoOfficialName = 0x0009;
    public const int GeoTimezones = 0x000A;
    public const int GeoOfficialLanguages = 0x000B;

    public static string GetCountryIso()
    {
        // No fallback is applied; whatever text the lookup leaves in the buffer is returned,
        // possibly empty.
        return GetIsoForGeoId(NativeMethods.GetUserGeoID(GeoClassNation));
    }

    private static string GetIsoForGeoId(int geoId)
    {
        var lcid = NativeMethods.GetUserDefaultLCID();
        // Three characters of capacity leave room for a two-letter code plus its terminating null.
        var outBuf = new StringBuilder(3);
        NativeMethods.GetGeoInfo(geoId, GeoIso2, outBuf, outBuf.Capacity, lcid);
        return outBuf.ToString();
    }
}
