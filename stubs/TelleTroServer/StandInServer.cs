// Stands in for the TelleTro server (the customer lookup service and a customer's desktop update
// endpoint), which can't be had here: a small HttpListener on 127.0.0.1 serving a data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TelleTroServer
{
    /// <summary>
    /// The data folder holds customers.txt ("&lt;Customer ID&gt; &lt;app folder&gt;" a line) and per app
    /// folder release.txt ("Key=value" lines: Version, Executable, optional LauncherVersion), files/
    /// (zipped on request) and optional launcher/TelleTro.exe.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly int port;
        private readonly string dataFolder;

        /// <summary>The X-TelleTro-Installation header of the last manifest request.</summary>
        public string LastInstallationId { get; private set; }

        public StandInServer(int port, string dataFolder)
        {
            this.port = port;
            this.dataFolder = dataFolder;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            string dataFolder = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data");
            using (var server = new StandInServer(port, dataFolder))
            {
                server.Start();
                Console.WriteLine("Stand-in TelleTro server on http://127.0.0.1:" + port + "/ serving " + dataFolder + "; Ctrl+C stops it.");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Start()
        {
            listener.Start();
            Task.Run(ServeAsync);
        }

        public void Dispose()
        {
            listener.Close();
        }

        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // Stopped.
                    return;
                }
                try
                {
                    byte[] body = Answer(context.Request);
                    context.Response.StatusCode = body == null ? 404 : 200;
                    if (body != null)
                    {
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                }
                catch (Exception ex)
                {
                    context.Response.StatusCode = 500;
                    Console.WriteLine(ex);
                }
                context.Response.Close();
            }
        }

        /// <summary>The response body, or null for 404.</summary>
        private byte[] Answer(HttpListenerRequest request)
        {
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            if (path.Length == 2 && path[0] == "customers")
            {
                foreach (string line in File.ReadAllLines(Path.Combine(dataFolder, "customers.txt")))
                {
                    string[] fields = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    if (fields.Length == 2 && string.Equals(fields[0], path[1], StringComparison.OrdinalIgnoreCase))
                    {
                        return Encoding.UTF8.GetBytes("http://127.0.0.1:" + port + "/" + fields[1] + "/");
                    }
                }
                return null;
            }
            string app = path.Length == 3 && path[1] == "desktop" ? Path.Combine(dataFolder, path[0]) : null;
            if (app == null || !File.Exists(Path.Combine(app, "release.txt")))
            {
                return null;
            }
            Dictionary<string, string> release = File.ReadAllLines(Path.Combine(app, "release.txt"))
                .Select(line => line.Split('=', 2, StringSplitOptions.TrimEntries))
                .Where(pair => pair.Length == 2)
                .ToDictionary(pair => pair[0], pair => pair[1]);
            string packageName = "TelleTro-" + release["Version"] + ".zip";
            string launcher = Path.Combine(app, "launcher", "TelleTro.exe");
            if (path[2] == "TelleTro.exe")
            {
                return File.Exists(launcher) ? File.ReadAllBytes(launcher) : null;
            }
            if (path[2] != packageName && path[2] != "manifest.json")
            {
                return null;
            }
            byte[] package = Zip(Path.Combine(app, "files"));
            if (path[2] == packageName)
            {
                return package;
            }
            LastInstallationId = request.Headers["X-TelleTro-Installation"];
            var manifest = new Dictionary<string, object>
            {
                ["Version"] = release["Version"],
                ["Executable"] = release["Executable"],
                ["Package"] = packageName,
                ["Size"] = package.Length,
                ["Sha256"] = Convert.ToHexString(SHA256.HashData(package)),
            };
            if (File.Exists(launcher))
            {
                manifest["Launcher"] = "TelleTro.exe";
                manifest["LauncherVersion"] = release.GetValueOrDefault("LauncherVersion");
                manifest["LauncherSha256"] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(launcher)));
            }
            return JsonSerializer.SerializeToUtf8Bytes(manifest);
        }

        /// <summary>Entries in name order with fixed times, so every request gets the same bytes.</summary>
        private static byte[] Zip(string folder)
        {
            using (var buffer = new MemoryStream())
            {
                using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
                {
                    foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(name => name, StringComparer.Ordinal))
                    {
                        var entry = zip.CreateEntry(Path.GetRelativePath(folder, file).Replace('\\', '/'));
                        entry.LastWriteTime = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
                        using (var target = entry.Open())
                        {
                            target.Write(File.ReadAllBytes(file));
                        }
                    }
                }
                return buffer.ToArray();
            }
        }
    }
}
