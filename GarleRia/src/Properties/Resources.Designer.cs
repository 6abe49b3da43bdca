using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace TalreVan.GarleRia.Properties
{
    /// <summary>
    /// Strongly typed access to the assembly's resources.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCode]
    internal class Resources
    {
        private static ResourceManager resourceMan;
        private static CultureInfo resourceCulture;

        internal Resources()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager => resourceMan ??= new ResourceManager("TalreVan.GarleRia.Properties.Resources", typeof(Resources).Assembly);

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture { get => resourceCulture; set => resourceCulture = value; }
    }
}
