/*
 * Holds the four-character tags that name each message type for the enterprise channel code, one
 * string constant per message kind. Each value is exactly four uppercase ASCII letters, and no two
 * values are equal. A new tag should keep both properties so it stays distinct from the others.
 * These are C# const fields, so their values are compiled into every assembly that references
 * them. Changing a value therefore takes effect only after every such assembly is rebuilt.
 */
namespace Enterprise.RemoteDesktopServices
{
    public static class EnterpriseChannelMessageTypes
    {
        /// <summary>
        /// INIT and ININ differ only in their last letter, as do OPEN and OPER, so any code that
        /// matches tags must compare all four characters.
        /// </summary>
        public const string Initialization = "INIT";
        public const string InitializationNew = "ININ";
        public const string UrlAuthenticationRequired = "URLA";
        public const string RemoteAppSettings = "RDPA";
        public const string ReturnCallback = "RTRN";
        public const string StartDrop = "SDRP";
        public const string DragDrop = "DROP";
        public const string DragDropLite = "DRPL";
        public const string DragOver = "OVER";
        /// <summary>
        /// The open-file messages are spread over several tags. OFWR is the variant with a return,
        /// and the OP-prefixed tags cover support, status, change, fetch, dispose and execution
        /// result.
        /// </summary>
        public const string OpenFile = "OPEN";
        public const string OpenFileWithReturn = "OFWR";
        public const string OpenFileSupported = "OPSU";
        public const string OpenFileStatus = "OPST";
        public const string OpenFileChanged = "OPCH";
        public const string OpenFileFetch = "OPFE";
        public const string OpenFileDispose = "OPDI";
        public const string OpenFileExecutionResult = "OPER";
        public const string WebUrl = "WURL";
        public const string SaveFileDialog = "FDSV";
        public const string SaveFile = "SAVE";
        public const string SaveLargeFile = "SVLG";
        public const string OpenFileDialog = "FDOP";
        public const string ReadFile = "READ";
        public const string FolderBrowserDialog = "FDFB";
        public const string GetFolderPath = "EGFP";
        public const string EdiEntUrl = "EURL";
        public const string CreateDesktopShortcut = "DESK";
        public const string SendOutlookEmail = "SOEM";
        public const string SaveSentEmail = "SVSE";
        public const string DragStatus = "DRST";
        public const string RunProgram = "RUNP";
        public const string GetClientIPAddress = "CLIP";
        public const string SessionSwitch = "SESW";
        public const string ServerRDPVersion = "SRPV";
        public const string ServerMessageLoopReady = "SMLR";
        public const string CloseCitrixChannel = "CLCX";
        public const string CheckDriveMapping = "CKDM";
        public const string RequestKeepAlive = "KEEP";
        public const string ListDirectory = "LSTD";
        public const string GetFullyQualifiedMachineName = "FQMN";
        public const string CheckNetworkRoundLoopDelay = "CNRL";
        public const string UpLinkThroughputTest = "ULTT";
        public const string DragToLocal = "DRTL";
        public const string DragCallBack = "DRCB";
        public const string CheckFileExists = "CHFE";
        public const string CryptoApi = "CRPT";
        public const string OIDCLogin = "OIDC";
        public const string CancelOIDCLogin = "CANL";
        public const string WCAAuthentication = "WCAA";
        public const string CWCleanExit = "CWCE";
        public const string SystemToSystemTrustMessage = "STSM";
        public const string MicrosoftOffice365Message = "MSWO";
        public const string GetMicroSoftOffice365TokenMessage = "GMST";
        public const string WTSClientAddressMessage = "WTSC";
        public const string Test = "TEST";
    }
}
