namespace TorlaToCommon
{
    /// <summary>
    /// Enumeration of AD Application Types.
    /// </summary>
    public enum ADApplicationType
    {
        /// <summary>
        /// CargoWise RDP.
        /// </summary>
        CargoWiseRDP = 0,

        /// <summary>
        /// RDP Any.
        /// </summary>
        RDPAny = 1,

        /// <summary>
        /// RDP 2008.
        /// </summary>
        RDP2008 = 2,

        /// <summary>
        /// TLLoader.
        /// </summary>
        TLLoader = 3,

        /// <summary>
        /// ProductivityWise.
        /// </summary>
        ProductivityWise = 8,

        /// <summary>
        /// Winzor.
        /// </summary>
        CargoWiseWinzor = 9,

        /// <summary>
        /// Combined RDP and Winzor.
        /// </summary>
        CargoWiseRDPAndWinzor = 10
    }
}
