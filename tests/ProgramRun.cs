using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace WinMsg.Tests
{
    /// <summary>
    /// WinMsg.exe in a folder of its own with its own WinMsg.exe.config, run by mono as its users
    /// run it, against an HttpListener on 127.0.0.1 that serves Files, with the user32 stand-in
    /// (found on LD_LIBRARY_PATH) showing a client window under WinClass and WinTitle.
    /// </summary>
    sealed class ProgramRun : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "winmsg-" + Guid.NewGuid().ToString("N"));
        public readonly string Prefix = "http://127.0.0.1:" + FreePort() + "/";
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly List<string> Requests = new List<string>();
        public string WinClass = "LaunchUnrealUWindowsClient";
        public string WinTitle = "Sample Client Beta Rev";
        private readonly HttpListener _listener = new HttpListener();

        public ProgramRun()
        {
            Directory.CreateDirectory(Dir);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WinMsg.exe"), Path.Combine(Dir, "WinMsg.exe"));
            Settings();
            _listener.Prefixes.Add(Prefix);
            _listener.Start();
            _listener.BeginGetContext(Serve, null);
        }

        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Writes WinMsg.exe.config with the given key and value pairs.</summary>
        public void Settings(params string[] pairs)
        {
            StringBuilder config = new StringBuilder("<configuration><appSettings>");
            for (int i = 0; i < pairs.Length; i += 2)
            {
                config.AppendFormat("<add key=\"{0}\" value=\"{1}\" />", pairs[i], pairs[i + 1]);
            }
            File.WriteAllText(Path.Combine(Dir, "WinMsg.exe.config"), config + "</appSettings></configuration>");
        }

        /// <summary>Serves manifest.xml naming home.xml and the images, and each of those files.</summary>
        public string Manifest(string action, params string[] images)
        {
            StringBuilder xml = new StringBuilder("<doc><doc_file>" + Prefix + "home.xml</doc_file><action>" + action + "</action>");
            for (int i = 0; i < images.Length; i++)
            {
                xml.AppendFormat("<image_file{0}>{1}{2}</image_file{0}>", i + 1, Prefix, images[i]);
                Files[images[i]] = Encoding.UTF8.GetBytes("image " + images[i]);
            }
            Files["home.xml"] = Encoding.UTF8.GetBytes("<home />");
            Files["manifest.xml"] = Encoding.UTF8.GetBytes(xml + "</doc>");
            return Prefix + "manifest.xml";
        }

        private void Serve(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
                _listener.BeginGetContext(Serve, null);
            }
            catch (Exception)
            {
                return;
            }
            string name = context.Request.Url.AbsolutePath.TrimStart('/');
            byte[] body;
            lock (Requests)
            {
                Requests.Add(name);
                Files.TryGetValue(name, out body);
            }
            if (body == null)
            {
                context.Response.StatusCode = 404;
            }
            else
            {
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            context.Response.Close();
        }

        /// <summary>Runs mono WinMsg.exe with the given command line and returns its process id.</summary>
        public int Run(string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "WinMsg.exe " + arguments);
            start.WorkingDirectory = Dir;
            start.UseShellExecute = false;
            start.EnvironmentVariables["USER32_STUB_CLASS"] = WinClass;
            start.EnvironmentVariables["USER32_STUB_TITLE"] = WinTitle;
            start.EnvironmentVariables["USER32_STUB_OUT"] = Path.Combine(Dir, "client.txt");
            using (Process process = Process.Start(start))
            {
                // Mono 6.8 sometimes misses waking a parked thread-pool worker when a program ends,
                // and the process then lingers for up to a minute after Main has returned.
                if (!process.WaitForExit(90000))
                {
                    process.Kill();
                    throw new TimeoutException("WinMsg.exe did not end within 90 seconds");
                }
                return process.Id;
            }
        }

        /// <summary>The lines the stand-in client window received.</summary>
        public string[] Messages
        {
            get
            {
                string path = Path.Combine(Dir, "client.txt");
                return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
            }
        }

        /// <summary>A line as the stand-in writes it for a text notice.</summary>
        public static string Message(MsgTypeFlag flag, string text)
        {
            return string.Format("{0} {1} {2}", (int)flag, Encoding.Unicode.GetByteCount(text) + 4, text);
        }

        public string Log
        {
            get
            {
                string path = Path.Combine(Dir, "log", DateTime.Now.ToString("yyyyMMdd") + ".txt");
                return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
            }
        }

        /// <summary>The folders named by a GUID under the given folder, or the program's.</summary>
        public string[] DownloadFolders(string under = null)
        {
            return Directory.GetDirectories(under ?? Dir).Where(d => Regex.IsMatch(Path.GetFileName(d), "^[0-9a-f]{32}$")).ToArray();
        }

        public void Dispose()
        {
            _listener.Close();
            Directory.Delete(Dir, true);
        }
    }
}
