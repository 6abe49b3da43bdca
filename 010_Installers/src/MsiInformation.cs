using System;

namespace Installers
{
    public class MsiInformation
    {
        readonly string path;

        public Guid UpgradeCode
        {
            get { return Guid.Parse(GetProperty("UpgradeCode")); }
        }

        public Version Version
        {
            get { return Version.Parse(GetProperty("ProductVersion")); }
        }

        public dynamic RelatedProducts()
        {
            dynamic installer = GetInstaller();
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
            dynamic database = installer.OpenDatabase(path, 0);
            dynamic view = database.OpenView("SELECT `Value` FROM `Property` WHERE `Property`=?");
            dynamic parameters = installer.CreateRecord(1);
            parameters.StringData[1] = propertyName;
            view.Execute(parameters);
            dynamic record = view.Fetch();
            string result = record is null ? null : record.StringData(1).ToString();
            if (record is not null) System.Runtime.InteropServices.Marshal.ReleaseComObject(record);
            System.Runtime.InteropServices.Marshal.ReleaseComObject(parameters);
            System.Runtime.InteropServices.Marshal.ReleaseComObject(view);
            System.Runtime.InteropServices.Marshal.ReleaseComObject(database);
            System.Runtime.InteropServices.Marshal.ReleaseComObject(installer);
            return result ?? throw new InvalidOperationException($"The package '{path}' has no {propertyName} property.");
        }
    }
}
