/*
 * Reads properties from a Windows Installer package through the installer's COM automation object,
 * which is created from its ProgID. Each property lookup opens the package, runs a parameterised
 * query against its Property table, and releases the COM objects it took before returning.
 * UpgradeCode and Version parse the looked-up strings, and RelatedProducts passes the parsed
 * upgrade code to the installer to list the products that share it.
 */
using System;

namespace Installers
{
    public class MsiInformation
    {
        readonly string path;

        public Guid UpgradeCode
        {
            // Fails when the property is missing, or with FormatException when its text is not a
            // GUID.
            get { return Guid.Parse(GetProperty("UpgradeCode")); }
        }

        public Version Version
        {
            get { return Version.Parse(GetProperty("ProductVersion")); }
        }

        public dynamic RelatedProducts()
        {
            dynamic installer = GetInstaller();
            // Format "B" gives the GUID wrapped in braces, the form Windows Installer uses for its
            // codes.
            return installer.RelatedProducts[UpgradeCode.ToString("B")];
        }

        public MsiInformation(string path)
        {
            this.path = path;
        }

        static dynamic GetInstaller()
        {
            var type = Type.GetTypeFromProgID("WindowsInstaller.Installer");
            return Activator.CreateInstance(type);
        }

        public string GetProperty(string propertyName)
        {
            dynamic installer = GetInstaller();
            dynamic database = null, view = null, parameters = null, record = null;
            string result;
            try
            {
                // Mode 0 opens the package read-only.
                database = installer.OpenDatabase(path, 0);
                view = database.OpenView("SELECT `Value` FROM `Property` WHERE `Property`=?");
                parameters = installer.CreateRecord(1);
                parameters.StringData[1] = propertyName;
                view.Execute(parameters);
                record = view.Fetch();
                // Fetch yields null when no row matches, and the return below turns that into an
                // exception.
                result = record is null ? null : record.StringData(1).ToString();
            }
            finally
            {
                // Released on failure too, so the package file is not left open.
                if (record is not null) System.Runtime.InteropServices.Marshal.ReleaseComObject(record);
                if (parameters is not null) System.Runtime.InteropServices.Marshal.ReleaseComObject(parameters);
                if (view is not null) System.Runtime.InteropServices.Marshal.ReleaseComObject(view);
                if (database is not null) System.Runtime.InteropServices.Marshal.ReleaseComObject(database);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(installer);
            }
            return result ?? throw new InvalidOperationException($"The package '{path}' has no {propertyName} property.");
        }
    }
}
