namespace Enterprise.URLHandler
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO.Pipes;
    using System.Text;
    using Enterprise.RemoteDesktopServices;

    /// <summary>
    /// Provides access to a process running an <see cref="EnterpriseUrlHandlerClient"/> in the current session.
    /// </summary>
    public class NamedPipeEnterpriseUrlHandlerService : IEnterpriseUrlHandlerService
    {
        private readonly int processId;

        public NamedPipeEnterpriseUrlHandlerService(int processId)
        {
            this.processId = processId;
        }

        /// <summary>
        /// Gets the process ID.
        /// </summary>
        public int ProcessId
        {
            get { return this.processId; }
        }

        /// <summary>
        /// Gets the licence key.
        /// </summary>
        public string LicenceKeyIdentifier
        {
            get
            {
                return SendMessage("LicenceKeyIdentifier");
            }
        }

        /// <summary>
        /// Opens an Enterprise URL in the Enterprise process.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <param name="wait">If true, wait for the form to show.</param>
        /// <returns>
        /// <c>true</c> if the url was executed; otherwise, <c>false</c>.
        /// </returns>
        public bool ExecuteUrl(string url, bool wait)
        {
            return bool.TryParse(SendMessage(string.Format("{0}\t{1}\t{2}", "ExecuteUrl", url, wait)), out bool result) && result;
        }

        [SuppressMessage(
            "Microsoft.Reliability",
            "CA2000:DisposeObjectsBeforeLosingScope",
            Justification = "Reviewed.")]
        [SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            MessageId = "System.Exception",
            Justification = "Reviewed.")]
        [SuppressMessage("Microsoft.Usage","CA2201:DoNotRaiseReservedExceptionTypes",Justification="Reviewed.")]
        internal virtual string SendMessage(string message)
        {
            try
            {
                using (var pipeStream = new NamedPipeClientStream(URLHandlerServiceRegistration.GetNamedPipe(this.processId)))
                {
                    pipeStream.Connect(10);
                    var sendBytes = Encoding.UTF8.GetBytes(message);
                    pipeStream.Write(sendBytes, 0, sendBytes.Length);

                    var buffer = new byte[1024];
                    var length = pipeStream.Read(buffer, 0, buffer.Length);
                    var reply = Encoding.UTF8.GetString(buffer, 0, length);
                    if (reply.StartsWith("!"))
                    {
                        var parts = reply.Split('\t');
                        var exceptionType = parts[1];
                        switch (exceptionType)
                        {
                            case nameof(InvalidUrlCredentialsException):
                                throw new InvalidUrlCredentialsException(parts[2]);
                            case nameof(NotSupportedLicenceKeyException):
                                throw new NotSupportedLicenceKeyException(parts[2]);
                            case nameof(EnterpriseUrlHandlerException):
                                throw new EnterpriseUrlHandlerException(parts[2]);
                            case nameof(RDPRemoteException):
                                throw new RDPRemoteException(parts[3], parts[4]);
                            case nameof(MessageChannelException):
                                throw new MessageChannelException(parts[2]);
                            default:
                                throw new Exception(parts[2]);
                        }
                    }

                    return reply;
                }
            }
            catch (TimeoutException)
            {
                // This is here because we don't want a System.TimeoutException propogated to the calling
                // project as it would require that project has a reference to System.Workflow.Runtime and .Activities.
                throw new MessageChannelException();
            }
        }
    }
}
