/*
 * Exposes the OS description and the RDP client version as static strings; the version is the file
 * version of mstsc.exe in the system folder, or the exception message if reading it fails.
 */
using System;
using System.IO;

namespace TalreVan.TortaZa;

public static class SystemInfoViewModel
{
    public static string OperatingSystemVersion => System.Runtime.InteropServices.RuntimeInformation.OSDescription;

    public static string RDPVersion => GetRdpVersion();

    private static string GetRdpVersion()
    {
        try
        {
            var mstscPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "mstsc.exe");
            var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(mstscPath);
            return versionInfo.FileVersion;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }
}
