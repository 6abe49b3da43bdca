/*
 * Stand-in for the remote-desktop client that loads the plug-in. It does the client's part only:
 * creates the plug-in's registered class, initializes it with its own channel manager, opens the
 * plug-in's channel and passes frames between the plug-in and standard input and output, which
 * play the server application. One line in is one frame to the plug-in, one frame out is one line
 * (FrameLine). Lines starting with '#' are skipped; an empty line, and the end of input, wait until
 * the plug-in has been quiet for a second. At the end the channel is closed and the client ends.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Enterprise.RemoteDesktopServices;
using Enterprise.RemoteDesktopServices.Client;
using Win32.WtsApi32;

namespace RdpClientHost
{
    public static class Program
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static long lastActivity;

        public static int Main()
        {
            var plugin = (IWTSPlugin)new RdsWtsPlugin();
            var manager = new HostChannelManager();
            plugin.Initialize(manager);
            plugin.Connected();

            var output = Console.Out;
            HostChannel channel = manager.Open(EnterpriseChannelInfo.ChannelName, frame =>
            {
                lock (output)
                {
                    output.WriteLine(FrameLine.Format(frame));
                    output.Flush();
                }
                Interlocked.Exchange(ref lastActivity, clock.ElapsedMilliseconds);
            });
            if (channel == null)
            {
                Console.Error.WriteLine("No plug-in listens on " + EnterpriseChannelInfo.ChannelName);
                return 1;
            }

            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Length == 0)
                {
                    WaitUntilQuiet();
                }
                else if (!line.StartsWith("#"))
                {
                    Interlocked.Exchange(ref lastActivity, clock.ElapsedMilliseconds);
                    channel.Receive(FrameLine.Parse(line));
                }
            }

            WaitUntilQuiet();
            channel.Close();
            plugin.Disconnected(0);
            plugin.Terminated();
            Console.Out.Flush();
            Environment.Exit(0);
            return 0;
        }

        static void WaitUntilQuiet()
        {
            while (clock.ElapsedMilliseconds - Interlocked.Read(ref lastActivity) < 1000)
            {
                Thread.Sleep(100);
            }
        }
    }
}
