using System.Windows.Data;
using TalreVan.GarleRia.Properties;

namespace TalreVan.GarleRia
{
    /// <summary>
    /// This class can be used to have X:Static-like behaviour with custom user settings for use in XAML.
    /// </summary>
    public class SettingBindingExtension : Binding
    {
        public SettingBindingExtension()
        {
            Initialize();
        }

        public SettingBindingExtension(string path)
            : base(path)
        {
            Initialize();
        }

        private void Initialize()
        {
            Source = Settings.Default;
            Mode = BindingMode.TwoWay;
        }
    }
}
