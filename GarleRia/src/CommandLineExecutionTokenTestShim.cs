using TalreVan.Common;

namespace TalreVan.GarleRia
{
    /// <summary>
    /// Replacements a test may set for the command-line run; the program leaves both unset.
    /// </summary>
    public static class CommandLineExecutionTokenTestShim
    {
        public static IOidcLoginProvider LoginProvider { get; set; }
        public static ITorlaToTokenBasedAccessProvider Provider { get; set; }
    }
}
