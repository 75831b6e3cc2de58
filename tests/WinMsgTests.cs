/*
 * Exercises the downloader end to end through the ProgramRun harness, which serves a file table
 * under a URL prefix, records the requested names, and captures the log text and the window
 * messages the run sends. Each test builds a manifest, runs the program on its URL, then checks
 * the one download folder created, the download.xml and download2.xml files written, the exact
 * message sequence and the log lines. Every test uses its own disposable run, except the last,
 * which calls NotifyProcessId directly against a user32 stub set up through environment variables.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace WinMsg.Tests
{
    public class WinMsgTests
    {
        /// <summary>
        /// Returns the text of every child of the root except action elements, in document order,
        /// so tests can compare the path lists written to download.xml and download2.xml.
        /// </summary>
        private static string[] Values(string xmlPath)
        {
            return XDocument.Load(xmlPath).Root.Elements().Where(e => e.Name != "action").Select(e => e.Value).ToArray();
        }

        [Fact]
        public void DownloadsTheManifestsFilesIntoANewFolder()
        {
            using (ProgramRun run = new ProgramRun())
            {
                // a.png is listed twice, and the single-match assert below expects it to be
                // fetched only once, while both output lists keep the duplicate in manifest order.
                run.Run(run.Manifest("DownLoad", "a.png", "b.png", "a.png"));

                string folder = Assert.Single(run.DownloadFolders());
                foreach (string name in new[] { "home.xml", "a.png", "b.png" })
                {
                    Assert.Equal(run.Files[name], File.ReadAllBytes(Path.Combine(folder, name)));
                }
                Assert.Single(run.Requests, "a.png");
                Func<string, string> local = name => Path.Combine(folder, name);
                // download.xml maps every entry, home.xml first, to its saved local path;
                // download2.xml keeps home.xml local but lists the images by their remote URLs.
                Assert.Equal(new[] { local("home.xml"), local("a.png"), local("b.png"), local("a.png") }, Values(local("download.xml")));
                Assert.Equal(new[] { local("home.xml"), run.Prefix + "a.png", run.Prefix + "b.png", run.Prefix + "a.png" }, Values(local("download2.xml")));
            }
        }

        [Fact]
        public void TellsTheClientWindowAboutEachStep()
        {
            using (ProgramRun run = new ProgramRun())
            {
                string manifest = run.Manifest("download", "a.png", "b.png");
                int processId = run.Run(manifest);

                string folder = Assert.Single(run.DownloadFolders());
                // The first message has the same form that SendsTheProcessIdAsItsFourBytes checks.
                // After it come the manifest, home file, home-loaded, per-image and completed
                // notices, each built by ProgramRun.Message from a flag and a URL or path.
                Assert.Equal(new[]
                {
                    "0 8 " + processId,
                    ProgramRun.Message(MsgTypeFlag.MSG_DOWNLOAD_XML_END, manifest),
                    ProgramRun.Message(MsgTypeFlag.MSG_DOWNLOAD_HOMEFILE_END, run.Prefix + "home.xml"),
                    ProgramRun.Message(MsgTypeFlag.MSG_HOMEFILE_LOADED, Path.Combine(folder, "download2.xml")),
                    ProgramRun.Message(MsgTypeFlag.MSG_DOWNLOAD_PIC1_END, run.Prefix + "a.png"),
                    ProgramRun.Message(MsgTypeFlag.MSG_DOWNLOAD_PIC2_END, run.Prefix + "b.png"),
                    ProgramRun.Message(MsgTypeFlag.MSG_DOWNLOAD_COMPLETED, Path.Combine(folder, "download.xml")),
                }, run.Messages);
            }
        }

        [Fact]
        public void LogsEveryStep()
        {
            using (ProgramRun run = new ProgramRun())
            {
                string manifest = run.Manifest("download", "a.png");
                run.Run(manifest);

                string folder = Assert.Single(run.DownloadFolders());
                // Splitting on both CRLF and LF lets each expected entry match a whole line
                // whatever line ending the log uses.
                string[] lines = run.Log.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                foreach (string entry in new[]
                {
                    "开始下载Xml文档:" + manifest, "Xml文件" + manifest + "下载完成",
                    "开始下载Home文档:" + run.Prefix + "home.xml", "开始下载:home.xml", "下载完成:home.xml", "文档" + run.Prefix + "home.xml下载完成",
                    "开始下载图片:" + run.Prefix + "a.png", "开始下载:a.png", "下载完成:a.png", "图片" + run.Prefix + "a.png下载完成",
                    "消息发送:" + Path.Combine(folder, "download.xml"),
                })
                {
                    Assert.Contains(entry, lines);
                }
            }
            using (ProgramRun run = new ProgramRun())
            {
                // A plain file takes the log folder's place, so the log cannot be written there,
                // yet the run must still finish and send the completed notice.
                File.WriteAllText(Path.Combine(run.Dir, "log"), "a file where the log folder goes");
                run.Run(run.Manifest("download", "a.png"));

                string folder = Assert.Single(run.DownloadFolders());
                Assert.Equal(ProgramRun.Message(MsgTypeFlag.MSG_DOWNLOAD_COMPLETED, Path.Combine(folder, "download.xml")), run.Messages.Last());
            }
        }

        [Fact]
        public void ReportsAFileThatFailsAndGoesOn()
        {
            using (ProgramRun run = new ProgramRun())
            {
                // The manifest URL is rebuilt from Prefix below because Manifest's return value is
                // ignored here; removing a.png from the table makes its request answer 404.
                run.Manifest("download", "a.png", "b.png");
                run.Files.Remove("a.png");
                run.Run(run.Prefix + "manifest.xml");

                // A failed file logs an exception header line followed by the error text, and the
                // run goes on to b.png and still writes download.xml.
                Assert.Contains("异常发生\r\nThe remote server returned an error: (404)", run.Log);
                string folder = Assert.Single(run.DownloadFolders());
                Assert.True(File.Exists(Path.Combine(folder, "b.png")));
                Assert.True(File.Exists(Path.Combine(folder, "download.xml")));
            }
            using (ProgramRun run = new ProgramRun())
            {
                // A URL ending in "/" is saved as the download folder itself, which cannot be written.
                run.Run(run.Manifest("download", "x/", "y/", "b.png"));

                string folder = Assert.Single(run.DownloadFolders());
                Assert.True(File.Exists(Path.Combine(folder, "b.png")));
                Assert.True(File.Exists(Path.Combine(folder, "download.xml")));
            }
        }

        [Fact]
        public void ReportsAManifestThatCannotBeLoaded()
        {
            using (ProgramRun run = new ProgramRun())
            {
                // A manifest that cannot be fetched still leaves one download folder, but no
                // download.xml is written into it.
                run.Run(run.Prefix + "missing.xml");
                Assert.Contains("异常发生\r\nThe remote server returned an error: (404)", run.Log);
                Assert.False(File.Exists(Path.Combine(Assert.Single(run.DownloadFolders()), "download.xml")));
            }
            using (ProgramRun run = new ProgramRun())
            {
                // The quoted empty string reaches the program as one empty argument, which is
                // logged with the empty-address error rather than treated as a missing argument.
                run.Run("\"\"");
                Assert.Contains("异常发生\r\nXml文档地址不能为空！", run.Log);
            }
        }

        [Fact]
        public void RefusesARunWithNoArgument()
        {
            using (ProgramRun run = new ProgramRun())
            {
                // No argument at all is refused before any folder is made or any message is sent.
                run.Run(string.Empty);

                Assert.Contains("参数传入有误\r\nurl传入有误", run.Log);
                Assert.Empty(run.DownloadFolders());
                Assert.Empty(run.Messages);
            }
        }

        [Fact]
        public void HonoursItsSettings()
        {
            using (ProgramRun run = new ProgramRun())
            {
                run.Manifest("download");
                run.WinClass = "TestClient";
                run.WinTitle = "Test Window";
                // Keys are given as they stand. The old host is rewritten to Prefix, the $ folder
                // setting puts downloads under Dir, and the window class and title are the ones
                // the stub answers to.
                run.Settings("urlRewriteOld", "http://old.invalid/", "urlRewriteNew", run.Prefix,
                    "downlaodDirectory", "$/downloads/", "winClass", run.WinClass, "winTitle", run.WinTitle);
                run.Run("http://old.invalid/manifest.xml");

                string folder = Assert.Single(run.DownloadFolders(Path.Combine(run.Dir, "downloads")));
                Assert.True(File.Exists(Path.Combine(folder, "download.xml")));
                // Messages[1] carries the rewritten URL, not the one passed on the command line.
                Assert.Equal(ProgramRun.Message(MsgTypeFlag.MSG_DOWNLOAD_XML_END, run.Prefix + "manifest.xml"), run.Messages[1]);
            }
        }

        [Fact]
        public void AnActionOtherThanDownloadWritesNoDownload2()
        {
            using (ProgramRun run = new ProgramRun())
            {
                // With an action other than download, download2.xml is never written and no
                // home-loaded message is sent.
                run.Run(run.Manifest("view", "a.png"));

                string folder = Assert.Single(run.DownloadFolders());
                Assert.True(File.Exists(Path.Combine(folder, "download.xml")));
                Assert.False(File.Exists(Path.Combine(folder, "download2.xml")));
                // Each captured message begins with the flag's integer value and a space, so this
                // prefix matches any home-loaded message whatever its text.
                Assert.DoesNotContain(run.Messages, m => m.StartsWith((int)MsgTypeFlag.MSG_HOMEFILE_LOADED + " "));
            }
        }

        [Fact]
        public void DownloadsEveryImageButNotifiesOnlyTheFirstThree()
        {
            using (ProgramRun run = new ProgramRun())
            {
                string[] images = { "a.png", "b.png", "c.png", "d.png", "e.png" };
                // Five images: all are saved, but only the first three get a per-image notice.
                run.Run(run.Manifest("download", images));

                string folder = Assert.Single(run.DownloadFolders());
                Assert.All(images, name => Assert.True(File.Exists(Path.Combine(folder, name))));
                Assert.Equal(new[]
                {
                    ProgramRun.Message(MsgTypeFlag.MSG_DOWNLOAD_PIC1_END, run.Prefix + "a.png"),
                    ProgramRun.Message(MsgTypeFlag.MSG_DOWNLOAD_PIC2_END, run.Prefix + "b.png"),
                    ProgramRun.Message(MsgTypeFlag.MSG_DOWNLOAD_PIC3_END, run.Prefix + "c.png"),
                    ProgramRun.Message(MsgTypeFlag.MSG_DOWNLOAD_COMPLETED, Path.Combine(folder, "download.xml")),
                }, run.Messages.Skip(4));
            }
        }

        [Fact]
        public void SendsTheProcessIdAsItsFourBytes()
        {
            string output = Path.GetTempFileName();
            // The stub reads these process-wide variables to pick the window class and title it
            // answers to and the file it records messages in.
            Environment.SetEnvironmentVariable("USER32_STUB_CLASS", "LaunchUnrealUWindowsClient");
            Environment.SetEnvironmentVariable("USER32_STUB_TITLE", "Sample Client Beta Rev");
            Environment.SetEnvironmentVariable("USER32_STUB_OUT", output);

            // global:: is needed because inside WinMsg.Tests the bare name WinMsg resolves to the
            // class WinMsg.WinMsg, not to the namespace.
            global::WinMsg.WinMsg.NotifyProcessId(55296);

            Assert.Equal(new[] { "0 8 55296" }, File.ReadAllLines(output));
            File.Delete(output);
        }
    }
}
