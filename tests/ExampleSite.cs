/*
 * Runs the example site as a child process for tests, and each instance gets its own temporary
 * HOME and two loopback ports. The constructor optionally writes an evaluation date into that home
 * before launching the start script. It then blocks until the page answers. Dispose stops the
 * script and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace CalvoTia.WebTeh.Tests
{
    // The example site, started by example/start on free loopback ports with HOME at a fresh
    // folder: Mono keeps the registry, and with it the evaluation clock, under $HOME/.mono.
    public sealed class ExampleSite : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps each site's registry and other state apart.
        /// </summary>
        readonly string home = Path.Combine(Path.GetTempPath(), "webteh-" + Guid.NewGuid().ToString("N"));
        readonly Process start;
        public readonly string PageUrl;

        public ExampleSite() : this(null)
        {
        }

        internal ExampleSite(DateTime? evalDate)
        {
            Directory.CreateDirectory(home);
            if (evalDate != null)
            {
                // Mono's registry file for HKCU\Software\CalvoTia\Teh24\Eval
                string eval = Path.Combine(home, ".mono/registry/CurrentUser/software/calvotia/teh24/eval");
                Directory.CreateDirectory(eval);
                // The date is stored as its tick count in a string value.
                File.WriteAllText(Path.Combine(eval, "values.xml"),
                    "<values><value name=\"Date\" type=\"string\">" + evalDate.Value.Ticks + "</value></values>");
            }
            // FreePort binds port 0, reads the port the system picked, and releases it for the
            // script to use.
            int port = FreePort(), fcgiPort = FreePort();
            PageUrl = "http://127.0.0.1:" + port + "/Default.aspx";

            var info = new ProcessStartInfo("bash", Path.Combine(TopFolder(), "example/start")) { UseShellExecute = false };
            string ownHome = Environment.GetEnvironmentVariable("HOME");
            // HOME is replaced below, so the package cache and CLI home are pinned to the caller's
            // settings, or to defaults under the caller's real home.
            info.EnvironmentVariables["NUGET_PACKAGES"] = Environment.GetEnvironmentVariable("NUGET_PACKAGES") ?? Path.Combine(ownHome, ".nuget/packages");
            info.EnvironmentVariables["DOTNET_CLI_HOME"] = Environment.GetEnvironmentVariable("DOTNET_CLI_HOME") ?? ownHome;
            info.EnvironmentVariables["HOME"] = home;
            info.EnvironmentVariables["PORT"] = port.ToString();
            info.EnvironmentVariables["FCGI_PORT"] = fcgiPort.ToString();
            start = Process.Start(info);

            // The page is polled every 500 ms. The filter stops catching once 240 retries are used
            // or the script has exited, and the WebException then leaves the constructor.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    Get();
                    return;
                }
                catch (WebException) when (tries < 240 && !start.HasExited)
                {
                    Thread.Sleep(500);
                }
            }
        }

        public string Get()
        {
            using (var web = new WebClient())
                return web.DownloadString(PageUrl);
        }

        public void Dispose()
        {
            // Sends kill to the script's process id, then waits up to 10 seconds for it to end
            // before removing the folder.
            Process.Start("kill", start.Id.ToString()).WaitForExit();
            start.WaitForExit(10000);
            Directory.Delete(home, true);
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Walks up from the test binaries' folder, one parent at a time, until a folder holding
        /// example/start is found.
        /// </summary>
        static string TopFolder()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "example/start")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }
}
