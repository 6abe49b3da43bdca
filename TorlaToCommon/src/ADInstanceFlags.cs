namespace TorlaToCommon
{
    /// <summary>
    /// Contains the flags describing an Active Directory application instance.
    /// </summary>
    public struct ADInstanceFlags
    {
        /// <summary>
        /// Special flag indicating the host given is the specific intended host.
        /// If not specified, will be treated as potentially being the advertised DNS entry
        /// for multiple machines.
        /// </summary>
        internal const int SpecificHost = 0x4;

        private int adFlagsValue;

        #region properties for ADInstanceFlags

        /// <returns>True if the Specific Host flag has been specified. False otherwise.</returns>
        public bool IsSpecificHost => (adFlagsValue & SpecificHost) == SpecificHost;

        /// <returns>The <see cref="ADApplicationType"/> included in these flags.</returns>
        /// <seealso cref="ADApplicationType"/>
        public ADApplicationType ADApplicationType => (ADApplicationType)(adFlagsValue & ~SpecificHost);

        #endregion

        #region constructors

        /// <summary>
        /// Creates a new instance of <see cref="ADInstanceFlags"/>.
        /// </summary>
        /// <param name="adFlagsValue">An integer indicating what flags to set in this struct.</param>
        public ADInstanceFlags(int adFlagsValue)
        {
            this.adFlagsValue = adFlagsValue;
        }

        /// <summary>
        /// Creates a new instance of <see cref="ADInstanceFlags"/>.
        /// </summary>
        /// <param name="adApplicationType"><see cref="ADApplicationType"/> information to set in this
        /// <see cref="ADInstanceFlags"/> struct.</param>
        public ADInstanceFlags(ADApplicationType adApplicationType)
            : this(adApplicationType, false)
        {
        }

        /// <summary>
        /// Creates a new instance of <see cref="ADInstanceFlags"/>.
        /// </summary>
        /// <param name="adApplicationType"><see cref="ADApplicationType"/> information to set in this
        /// <see cref="ADInstanceFlags"/> struct.</param>
        /// <param name="isSpecificHost"><c>True</c> to specify that the host must be the particular host requested.</param>
        public ADInstanceFlags(ADApplicationType adApplicationType, bool isSpecificHost)
            : this((int)adApplicationType | (isSpecificHost ? SpecificHost : 0))
        {
        }

        #endregion

        #region casting

        /// <summary>
        /// Explicit cast from <see cref="int"/> to <see cref="ADInstanceFlags"/>.
        /// </summary>
        /// <param name="adFlagsValue">An integer indicating what flags to set in this struct.</param>
        public static explicit operator ADInstanceFlags(int adFlagsValue)
        {
            return new ADInstanceFlags(adFlagsValue);
        }

        /// <summary>
        /// Factory method for creating an instance of <see cref="ADInstanceFlags"/> from an <see cref="int"/>.
        /// </summary>
        /// <seealso cref="ADInstanceFlags.ADInstanceFlags(int)"/>
        /// <param name="adFlagsValue">The <see cref="int"/> to base <see cref="ADInstanceFlags"/> constructor on.</param>
        /// <returns>A new <see cref="ADInstanceFlags"/> constructed from <paramref name="adFlagsValue"/>.</returns>
        public static ADInstanceFlags FromInt32(int adFlagsValue)
        {
            return (ADInstanceFlags)adFlagsValue;
        }

        /// <summary>
        /// Explicit cast from <see cref="ADInstanceFlags"/> to <see cref="int"/>.
        /// </summary>
        /// <param name="adInstanceFlags">An instance of <see cref="ADInstanceFlags"/>
        /// from which to generate an <see cref="int"/>.</param>
        public static explicit operator int(ADInstanceFlags adInstanceFlags)
        {
            return adInstanceFlags.adFlagsValue;
        }

        /// <summary>
        /// Gets the <see cref="int"/> generated from this <see cref="ADInstanceFlags"/>.
        /// </summary>
        /// <returns>An <see cref="int"/> that represents the flags to set in this struct.</returns>
        public int ToInt32()
        {
            return adFlagsValue;
        }

        #endregion
    }
}
