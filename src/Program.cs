/*
 * Entry point of a single-instance downloader that takes a manifest URL as its first argument.
 * Main rewrites the URL from settings and hands it to Download. It wires handlers that log each
 * stage through LogHelper and forward progress through WinMsg calls, then runs Execute on the main
 * thread. Afterwards it waits for the queued log writes, since the process would otherwise end
 * before the pool threads finish them.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Configuration;
using System.Net.Sockets;

namespace WinMsg
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (args == null || args.Length < 1)
            {
                // Logged synchronously with Log rather than BeginLog, so the entry is written
                // before Main returns.
                LogHelper.Log("参数传入有误", new Exception("url传入有误"));
                return;
            }

            // A second copy of the same executable shows a message and exits without downloading.
            // The message comes from the onlyOnePrompt setting when that is set.
            if (Program.RunningInstance() != null)
            {
                string msg = string.IsNullOrEmpty(ConfigurationManager.AppSettings["onlyOnePrompt"]) ? "已经有下载任务在进行.." : ConfigurationManager.AppSettings["onlyOnePrompt"];
                MessageBox.Show(msg, "消息");
                return;
            }

            int processId = Process.GetCurrentProcess().Id;
            WinMsg.NotifyProcessId(processId);
            Download dl = new Download(UrlRewrite(args[0]));
            dl.XmlLoaded += new XmlLoadedHandler(download_XmlLoaded);
            dl.ExceptionOccur += new ExceptionOccurHandler(download_ExceptionOccur);
            dl.Completed += new CompletedHandler(download_Completed);
            dl.BeginDownload += new BeginDownloadHandler(download_BeginDownload);
            dl.DocFileLoaded += new DocFileLoadedHandler(download_DocFileLoaded);
            dl.ImageFileLoaded += new ImageFileLoadedHandler(download_ImageFileLoaded);
            dl.EndDownload += new EndDownloadHandler(download_EndDownload);
            dl.DocFileLoading += new DocFileLoadingHandler(download_DocFileLoading);
            dl.XmlLoading += new XmlLoadingHandler(download_XmlLoading);
            dl.ImageFileLoading += new ImageFileLoadingHandler(download_ImageFileLoading);
            try
            {
                dl.Execute();
            }
            catch (Exception ex)
            {
                // Download.Execute already turns failures of its steps into ExceptionOccur, so
                // this only catches what escapes from there, such as an exception thrown by an
                // ExceptionOccur handler.
                LogHelper.BeginLog("异常发生", ex);
            }
            LogHelper.WaitForPendingLogs();
        }

        /// <summary>
        /// Finds another running process with the same name whose main module path equals this
        /// assembly's location, returning the first match or null.
        /// </summary>
        public static Process RunningInstance()
        {
            Process current = Process.GetCurrentProcess();
            Process[] processes = Process.GetProcessesByName(current.ProcessName);
            foreach (Process process in processes)
            {
                if (process.Id != current.Id &&
                    System.Reflection.Assembly.GetExecutingAssembly().Location.
                     Replace("/ ", "\\ ") == process.MainModule.FileName)
                {
                    return process;
                }
            }
            return null;
        }

        static void download_ImageFileLoading(object sender, ImageLoadingEventArgs args)
        {
            LogHelper.BeginLog(string.Format("开始下载图片:{0}", args.ImgUrl));
            // Only the first three images have a WinMsg notification; a fourth or later image is
            // logged but not forwarded.
            switch (args.ImgIndex)
            {
                case 1: WinMsg.NotifyDownloadPic1(args.ImgUrl); break;
                case 2: WinMsg.NotifyDownloadPic2(args.ImgUrl); break;
                case 3: WinMsg.NotifyDownloadPic3(args.ImgUrl); break;
            }
        }
        static void download_XmlLoading(object sender, XmlLoadingEventArgs args)
        {
            LogHelper.BeginLog(string.Format("开始下载Xml文档:{0}", args.XmlUrl));
            WinMsg.NotifyDownloadXml(args.XmlUrl);
        }
        static void download_DocFileLoading(object sender, DocLoadingEventArgs args)
        {
            LogHelper.BeginLog(string.Format("开始下载Home文档:{0}", args.DocUrl));
            WinMsg.NotifyDownloadHomeFile(args.DocUrl);
        }

        static void download_EndDownload(object sender, EndDownloadEventArgs args)
        {
            LogHelper.BeginLog(string.Format("下载完成:{0}\r\n文件长度:{1}", args.FileName, args.ContentLength));
        }

        static void download_ImageFileLoaded(object sender, ImageLoadedEventArgs args)
        {
            LogHelper.BeginLog(string.Format("图片{0}下载完成", args.ImgUrl));
        }

        static void download_DocFileLoaded(object sender, DocLoadedEventArgs args)
        {
            LogHelper.BeginLog(string.Format("文档{0}下载完成", args.DocUrl));
            // NotifyHomeFileLoaded gets the download2.xml path only when the manifest action was
            // download.
            if (args.SendMessage)
            {
                WinMsg.NotifyHomeFileLoaded(args.Xml2Path);
            }
        }

        static void download_BeginDownload(object sender, BeginDownloadEventArgs args)
        {
            LogHelper.BeginLog(string.Format("开始下载:{0}\r\n文件长度:{1}", args.FileName, args.ContentLength));

        }

        /// <summary>
        /// Replaces every occurrence of urlRewriteOld with urlRewriteNew anywhere in the string,
        /// not just in the host. With srv1 and srv2, srv1/srv1.xml becomes srv2/srv2.xml. If either
        /// setting is empty, the input is returned unchanged.
        /// </summary>
        static string UrlRewrite(string input)
        {
            string oldHost = ConfigurationManager.AppSettings["urlRewriteOld"];
            string newHost = ConfigurationManager.AppSettings["urlRewriteNew"];
            if (!string.IsNullOrEmpty(oldHost) && !string.IsNullOrEmpty(newHost))
            {
                return input.Replace(oldHost, newHost);
            }
            return input;
        }

        static void download_XmlLoaded(object sender, XmlLoadedEventArgs args)
        {
            LogHelper.BeginLog(string.Format("Xml文件{0}下载完成", args.XmlUrl));
        }

        static void download_ExceptionOccur(object sender, Exception ex)
        {
            LogHelper.BeginLog("异常发生", ex);
            // The entry is queued through BeginLog, which Main's call to WaitForPendingLogs
            // covers.
            Application.Exit();
        }

        static void download_Completed(object sender, CompletedEventArgs args)
        {
            LogHelper.BeginLog("消息发送:" + args.XmlPath);
            // Receives the download.xml path that GenerateXml saved.
            WinMsg.NotifyCompleted(args.XmlPath);
        }

    }
}
