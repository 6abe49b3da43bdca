/*
 * Decides whether an older install must be moved to a per-user one, and finds the cached upgrader
 * to run. Installed products are detected in two ways: Windows Installer is asked for a product
 * related to a fixed upgrade code, and the client executable is looked for under Program Files
 * (x86) or local application data. The cache lookup and the file check are delegates, so the
 * internal constructors can swap them while the public one uses the real file system.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace TalreVan.TortaZa
{
    public class WcaPerUserMigrator
    {
        private readonly Func<string, string> resolveCacheDirectory;
        private readonly Func<string, string, bool> fileExists;

        private static WcaPerUserMigrator instance;
        /// <summary>
        /// Created on first read; the setter replaces it for all callers, and the virtual members
        /// allow a subclass.
        /// </summary>
        public static WcaPerUserMigrator Instance
        {
            get => instance ?? (instance = new WcaPerUserMigrator());
            set => instance = value;
        }

        private const string OldWcaUpgradeCode = "{51D91F8E-F9BA-4705-BC8E-E586AD1D8892}";
        private const string CcacUpgradeCode = "{F1C2D6E5-7A8B-4C0D-BE5F-6A7B8C9D0E1F}";
        private const string CcacProductName = "TalmeRo Cloud Accessor Client";

        /// <summary>
        /// Restricting the search to System32 keeps msi.dll from being loaded from the application
        /// folder.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern uint MsiEnumRelatedProducts(
            [MarshalAs(UnmanagedType.LPWStr)] string lpUpgradeCode,
            uint dwReserved,
            uint iProductIndex,
            [MarshalAs(UnmanagedType.LPArray)] char[] lpProductBuf);

        /// <summary>
        /// By default the cache root comes from FileCache over local application data, and the file
        /// check builds the executable path and tests it with File.Exists.
        /// </summary>
        public WcaPerUserMigrator()
            : this(
                resolveCacheDirectory: startMenuGroup => new FileCache(Environment.SpecialFolder.LocalApplicationData).GetRootDirectory(startMenuGroup),
                fileExists: (baseDir, productName) => File.Exists(GetCcacExecutablePath(baseDir, productName)))
        {
        }

        internal WcaPerUserMigrator(Func<string, string> resolveCacheDirectory)
            : this(resolveCacheDirectory, fileExists: (baseDir, productName) => File.Exists(GetCcacExecutablePath(baseDir, productName)))
        {
        }

        internal WcaPerUserMigrator(Func<string, string> resolveCacheDirectory, Func<string, string, bool> fileExists)
        {
            this.resolveCacheDirectory = resolveCacheDirectory;
            this.fileExists = fileExists;
        }

        public virtual bool IsOldWcaInstalled()
        {
            return !string.IsNullOrEmpty(GetProductCodeFromUpgradeCode(OldWcaUpgradeCode));
        }

        public virtual bool IsCcacInstalled()
        {
            return !string.IsNullOrEmpty(GetProductCodeFromUpgradeCode(CcacUpgradeCode));
        }

        public virtual bool IsMigrationRequired()
        {
            // Migration is needed when the old product is present without the new one, or when the
            // new one exists only per machine. For example, a Program Files (x86) copy with no
            // local application data copy requires it, while copies in both places do not, unless
            // the first case holds.
            return (IsOldWcaInstalled() && !IsCcacInstalled())
                || (IsPerMachineCcacInstalled() && !IsPerUserCcacInstalled());
        }

        public virtual bool IsPerMachineCcacInstalled()
        {
            return fileExists(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), CcacProductName);
        }

        public virtual bool IsPerUserCcacInstalled()
        {
            return fileExists(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), CcacProductName);
        }

        /// <summary>
        /// Locates the most recently cached upgrader/installer, or null if none exists.
        /// </summary>
        public virtual string FindCachedUpgrader(string startMenuGroup)
        {
            var cacheDir = resolveCacheDirectory(startMenuGroup);
            if (!Directory.Exists(cacheDir))
            {
                return null;
            }

            // Matches file names that contain the fixed upgrader name, newest write time first; an
            // empty folder returns null just like a missing one.
            return Directory.GetFiles(cacheDir, "*BelraTorUpgrader*.exe")
                .Select(f => new FileInfo(f))
                .OrderByDescending(f => f.LastWriteTime)
                .FirstOrDefault()
                ?.FullName;
        }

        public virtual string GetCcacExecutablePath(bool isPerMachineInstall)
        {
            return GetCcacExecutablePath(
                isPerMachineInstall
                    ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
                    : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                CcacProductName);
        }

        private static string GetCcacExecutablePath(string baseDir, string productName)
        {
            // The path is the base folder, a fixed folder, the product name, then the client
            // executable.
            return Path.Combine(baseDir, "LanleTix Global", productName, "BelraTor.exe");
        }

        private static string GetProductCodeFromUpgradeCode(string upgradeCode)
        {
            if (string.IsNullOrEmpty(upgradeCode))
            {
                return null;
            }

            // 39 characters hold a braced 38-character GUID plus its terminating null; trailing
            // nulls are trimmed from the result.
            char[] productCode = new char[39];
            uint productIndex = 0;
            DateTime start = DateTime.UtcNow;
            TimeSpan timeOut = TimeSpan.FromSeconds(30);

            while (DateTime.UtcNow - start < timeOut)
            {
                Array.Clear(productCode, 0, productCode.Length);
                uint result = MsiEnumRelatedProducts(upgradeCode, 0, productIndex, productCode);

                // Success returns the related product code at index 0, and no more items means
                // none is installed. Any other code throws, and that exception propagates out of
                // IsOldWcaInstalled, IsCcacInstalled and IsMigrationRequired.
                if (result == 0) // ERROR_SUCCESS
                {
                    return new string(productCode).TrimEnd('\0');
                }
                if (result == 259) // ERROR_NO_MORE_ITEMS
                {
                    break;
                }
                throw new InvalidOperationException($"MsiEnumRelatedProducts failed with error code {result}");
            }

            return null;
        }

    }
}
