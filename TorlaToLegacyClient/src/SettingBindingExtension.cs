/*
 * Provides a binding whose source is the application's default settings object, in two-way mode,
 * so a UI property both reads and writes a setting.
 */
using System.Windows.Data;

namespace TalreVan.BelraTorLegacy
{
    public class SettingBindingExtension : Binding
    {
        public SettingBindingExtension()
            : this(null)
        {
        }

        public SettingBindingExtension(string path)
            : base(path)
        {
            this.Source = Properties.Settings.Default;
            this.Mode = BindingMode.TwoWay;
        }
    }
}
