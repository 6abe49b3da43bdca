/*
 * Opens a new mail compose window on the client from a mailto text sent by the server, filling in
 * the recipients and the subject. Handle splits the UTF-8 message into a leading id text, the
 * recipient list and the subject. It then asks the nested OutlookApplication for a mail item; that
 * class reuses one cached COM application object and logs on to MAPI when the first access to a
 * new item fails with a specific HRESULT. COM, cast and missing-file failures are rethrown as
 * ApplicationException.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Enterprise.RemoteDesktopServices.MessageElements;
using Microsoft.Office.Interop.Outlook;

namespace Enterprise.RemoteDesktopServices.Client
{
    internal class OutlookEmailSenderHandler : IMessageHandler
    {
        private const string ErrorMessage = "There was a problem loading Microsoft Outlook. It is likely that Outlook has not been installed properly. Try re-installing Outlook.";

        public void Handle(IEnterpriseChannel channel, Stream messageData)
        {
            string fullMessage = new StreamReader(messageData, Encoding.UTF8).ReadToEnd();

            int mailToStart = fullMessage.IndexOf("mailto:");
            string mailtoString = fullMessage.Substring(mailToStart);
            string manualLaunchGuid = fullMessage.Substring(0, mailToStart);

            // The expected layout is the id text, then "mailto:", the recipients, "?subject=" and
            // the subject. For "G1mailto:a;b?subject=Hi", mailToStart is 2 and subjectStart is 12,
            // giving the id "G1", to "a;b" and subject "Hi". The numbers 7 and 9 are the lengths
            // of the two markers.
            int subjectStart = fullMessage.IndexOf("?subject=");
            string to = fullMessage.Substring(mailToStart + 7, subjectStart - mailToStart - 7);
            string subject = subjectStart + 9 >= fullMessage.Length ? "" : fullMessage.Substring(subjectStart + 9);

            var outlook = new OutlookApplication();
            if (outlook != null)
            {
                try
                {
                    var mailItem = outlook.CreateMailItem();
                    if (mailItem != null)
                    {
                        // Each semicolon-separated part is added as one recipient exactly as
                        // written, with no trimming.
                        foreach (string recipient in to.Split(';'))
                        {
                            mailItem.Recipients.Add(recipient);
                        }

                        mailItem.Subject = subject;

                        var sentMessage = new OutlookEmailSentMessage(channel, manualLaunchGuid,
                            mailItem);
                        // Display(false) shows the compose window without waiting for the user to
                        // close it.
                        mailItem.Display(false);
                    }
                }
                catch (COMException e)
                {
                    throw new ApplicationException(e.Message);
                }
                catch (InvalidCastException)
                {
                    throw new ApplicationException(ErrorMessage);
                }
                catch (FileNotFoundException e)
                {
                    throw new ApplicationException(ErrorMessage + " (" + e.Message + ")");
                }
                catch (DirectoryNotFoundException e)
                {
                    throw new ApplicationException(e.Message, e);
                }
            }
            else
            {
                new WebUrlHandler().Handle(mailtoString);
            }
        }

        public class OutlookApplication
        {
            /// <summary>
            /// Created on first use and reused for every later mail item from the same
            /// OutlookApplication instance.
            /// </summary>
            private Application fCachedOutlookApp;

            public virtual MailItem CreateMailItem()
            {
                var mailItem = (MailItem) GetComOutlookApplication().CreateItem(OlItemType.olMailItem);

                try
                {
                    // Reading the recipient count forces any session failure to surface on the new
                    // item now; the value itself is not used.
                    var check = mailItem.Recipients.Count;
                }
                catch (COMException e)
                {
                    if (e.ErrorCode == -2147467260) //HRESULT error code because Outlook requires a valid MAPI Session. (MAPI Logon fix)
                    {
                        // Logs on with the profile name "Outlook", without a dialog or a new
                        // session. The same item is returned afterward, not a newly created one.
                        fCachedOutlookApp.GetNamespace("MAPI").Logon("Outlook", "", false, false);
                    }
                    else
                    {
                        throw new ApplicationException(e.Message);
                    }
                }

                return mailItem;
            }

            protected virtual Application GetComOutlookApplication()
            {
                if (fCachedOutlookApp == null)
                {
                    fCachedOutlookApp = new ApplicationClass();
                }

                return fCachedOutlookApp;
            }
        }
    }
}
