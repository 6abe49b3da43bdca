/*
 * Opens files sent by the server on the client and then serves status, fetch and dispose requests
 * for them by id, all through FileService. Open stores the channel in a static field that the
 * change and process-exit callbacks use to notify the server. These notifications therefore go to
 * the channel of the most recent Open call. When FileService doesn't know an id, the lookup is
 * logged to a local error file and answered with an empty result instead of an exception.
 */
using System;
using System.IO;
using Enterprise.Remoting.ClientServices;
using Enterprise.RemoteDesktopServices.MessageElements;

namespace Enterprise.RemoteDesktopServices.Client
{
    internal class OpenFileWithReturnHandler : XmlMessageHandlerWithReturn<OpenFileMessage, bool>
    {
        /// <summary>
        /// Shared by every instance and overwritten on each Open; read by OnChanged and
        /// OnProcessExit.
        /// </summary>
        private static IEnterpriseChannel enterpriseChannel;

        protected override bool DoHandle(IEnterpriseChannel channel, OpenFileMessage message)
        {
            return Open(channel, message, new FileSessionInvoker());
        }

        public static bool Open(IEnterpriseChannel channel, OpenFileMessage message, IFileSessionInvoker fileSessionInvoker)
        {
            enterpriseChannel = channel;

            try
            {
                // The exit callback is passed only when the message asks for the execution result;
                // otherwise FileService gets null.
                FileService.Open(message.id, message.filename, message.filedata, message.readOnly, OnChanged,
                    fileSessionInvoker, message.sendingExecutionResult ? (Action<int>)OnProcessExit : null);
            }
            catch (OpenFileException exception)
            {
                UserNotification.ShowError("Exception raised when trying to open the file. " + exception.Exception.Message);
                return false;
            }

            return true;
        }

        public static OpenFileStatusMessage GetFileStatus(Guid id)
        {
            var message = new OpenFileStatusMessage();

            try
            { 
                // If any of the three calls throws FileNotFoundException, the values already read
                // are dropped and a fresh message is returned instead.
                message.isChanged = FileService.HasChanged(id);
                message.isOpen = FileService.IsOpen(id);
                message.isExist = FileService.Exists(id);
            }
            catch (FileNotFoundException)
            {
                WriteErrorMessageToRDPLog("Failed to check file status, file id is not registered, file never been opened (shown) on client)");
                return new OpenFileStatusMessage();
            }

            return message;
        }

        public static byte[] FetchFile(Guid id)
        {
            byte[] data;

            try
            {
                data = FileService.FetchData(id);
            }
            catch (FileNotFoundException)
            {
                WriteErrorMessageToRDPLog("Failed to fetch file data, file id is not registered, file never been opened (shown) on client)");
                return null;
            }
  
            return data;
        }

        private static void WriteErrorMessageToRDPLog(string errorMessage)
        {

            var commonApplicationDataFolder =
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            // Each error goes to its own new file, named by the current UTC tick count. The file
            // sits in a fixed subfolder ending in RDPErrors under the local application data
            // folder, and that subfolder is created if missing.
            var rdpLogOutputDirectory = Path.Combine(commonApplicationDataFolder, "CargoWise" + Path.DirectorySeparatorChar + "RDPErrors");
            Directory.CreateDirectory(rdpLogOutputDirectory);

            var logFileName = Path.Combine(rdpLogOutputDirectory, DateTime.UtcNow.Ticks + ".txt");
            File.WriteAllText(logFileName, errorMessage);
        }

        public static void DisposeFile(Guid id)
        {
            FileService.Dispose(id);
        }

        private static void OnProcessExit(int exitCode)
        {
            // The payload is the four bytes of the exit code in machine byte order; for example,
            // exit code 1 is 01 00 00 00 on a little-endian machine.
            var message = MessageChannel.ConstructMessage("OPER", BitConverter.GetBytes(exitCode));

            enterpriseChannel.Send(message);
        }

        private static void OnChanged(Guid id)
        {
            // The payload is the 16 bytes of the file id as returned by Guid.ToByteArray.
            var message = MessageChannel.ConstructMessage(
                "OPCH", id.ToByteArray());

            enterpriseChannel.Send(message);
        }
    }
}
