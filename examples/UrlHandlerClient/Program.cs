/*
 * Example for 015: hands an edient: URL to EnterpriseUrlHandlerClient as the edient: protocol
 * handler would (the URL is the first argument). The client forwards it to the running instance
 * recorded for its LicenceCode, else to any running instance in this session, else starts one for
 * its Domain and Instance; what it would show the user in a message box is written to the console.
 */
using System;
using Enterprise.URLHandler;

namespace UrlHandlerClientExample
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string url = args.Length > 0 ? args[0] : "edient:?LicenceCode=EXAMPLE&Domain=example.zone&Instance=TEST&Branch=SYD";
            new ConsoleUrlHandlerClient().ExecuteUrlOnRunningEnterpriseProcessOrSpawnNew(url);
            Console.WriteLine("Handled " + url);
        }

        sealed class ConsoleUrlHandlerClient : EnterpriseUrlHandlerClient
        {
            protected override void ShowMessage(string text)
            {
                Console.WriteLine("Message to the user: " + text);
            }
        }
    }
}
