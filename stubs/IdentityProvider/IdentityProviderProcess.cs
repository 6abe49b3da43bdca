// Starts the identity-provider stand-in (stubs/IdentityProvider, built beside this file) as a process on free ports
// of 127.0.0.1, for tests. Linked into test projects; not part of the stand-in's own build.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace IdentityProvider
{
    public sealed class IdentityProviderProcess : IDisposable
    {
        private readonly Process process;

        public IdentityProviderProcess(params string[] arguments)
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Suite.sln"))) dir = dir.Parent;
            var dll = new DirectoryInfo(Path.Combine(dir.FullName, "stubs", "IdentityProvider", "bin"))
                .GetFiles("IdentityProvider.dll", SearchOption.AllDirectories).OrderByDescending(f => f.LastWriteTimeUtc).First();
            var startInfo = new ProcessStartInfo("dotnet", "\"" + dll.FullName + "\" " + string.Join(" ", arguments))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            process = Process.Start(startInfo);
            HttpAuthority = process.StandardOutput.ReadLine();
            HttpsAuthority = process.StandardOutput.ReadLine();
            if (HttpsAuthority == null) throw new InvalidOperationException("The identity provider stand-in did not start.");
        }

        /// <summary>http://127.0.0.1:port</summary>
        public string HttpAuthority { get; }

        /// <summary>https://127.0.0.1:port</summary>
        public string HttpsAuthority { get; }

        public void Dispose()
        {
            try { process.Kill(); } catch (InvalidOperationException) { }
            process.Dispose();
        }
    }
}
