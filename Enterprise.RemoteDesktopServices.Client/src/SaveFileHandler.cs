/*
 * Writes server-sent bytes to a client path, creating the parent folder first.
 */
using System;
using System.IO;
using TalmeRo.Common;
using Enterprise.RemoteDesktopServices.MessageElements;

namespace Enterprise.RemoteDesktopServices.Client
{
    internal class SaveFileHandler : XmlMessageHandlerWithReturn<SaveFileMessage, bool>
    {
        protected override bool DoHandle(IEnterpriseChannel channel, SaveFileMessage message)
        {
            // A bare name such as "a.txt" gives an empty directory, which CreateDirectory rejects,
            // so the call returns false. Errors from the write itself are not caught, and an
            // existing file is overwritten.
            string directory = Path.GetDirectoryName(message.fileName);

            try
            {
                Directory.CreateDirectory(directory);
            }
            catch (Exception e) when (!e.IsCriticalException())
            {
                return false;
            }

            File.WriteAllBytes(message.fileName, message.data);

            return true;
        }
    }
}
