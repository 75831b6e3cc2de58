/*
 * Downloads the files named by an XML manifest into a new directory and writes a copy of the
 * manifest that points at the local files. Execute runs LoadXml, DownDocFile, DownImageFile and
 * GenerateXml in that order. All four work on the one _document that LoadXml fills, so the later
 * steps cannot run first. _completeUrls is shared by the document and image steps so that a URL
 * seen once is not fetched again. Down does every transfer, and each stage and failure reaches
 * callers through the events rather than through return values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Net;
using System.Configuration;

namespace WinMsg
{
    public class Download
    {
        private string _xmlUrl = string.Empty;
        private string _downloadDirectory = string.Empty;
        private XmlDocument _document = new XmlDocument();
        /// <summary>
        /// Used as a set: keys are source URLs already passed to Down and the values are always
        /// empty. DownDocFile and DownImageFile check it before downloading.
        /// </summary>
        private Dictionary<string, string> _completeUrls = new Dictionary<string, string>();
        private string _docFileXPath = "doc/doc_file";
        private string _docXPath = "doc";
        /// <summary>
        /// Not an XPath: GenerateXml and DownImageFile take every direct child of the doc element
        /// whose name contains this text, so image_file1 and image_file2 both match.
        /// </summary>
        private string _imageFile = "image_file";
        private string _actionXPath = "doc/action";

        /// <summary>
        /// Backing delegates for the public events below. Each stays null until a handler is added,
        /// which is why every On method checks for null before invoking.
        /// </summary>
        private XmlLoadedHandler _xmlLoaded;
        private XmlLoadingHandler _xmlLoading;

        private DocFileLoadedHandler _docLoaded;
        private DocFileLoadingHandler _docLoading;

        private ImageFileLoadedHandler _imgLoaded;
        private ImageFileLoadingHandler _imgLoading;

        private ExceptionOccurHandler _exceptionOccur;
        private BeginDownloadHandler _beginDown;
        private EndDownloadHandler _endDown;
        private DownloadProgressChangedEventHandler _downloadProgress;
        private CompletedHandler _completed;

        public event XmlLoadedHandler XmlLoaded
        {
            add { _xmlLoaded += value; }
            remove { _xmlLoaded -= value; }
        }

        public event XmlLoadingHandler XmlLoading
        {
            add { _xmlLoading += value; }
            remove { _xmlLoading -= value; }
        }

        public event DocFileLoadedHandler DocFileLoaded
        {
            add { _docLoaded += value; }
            remove { _docLoaded -= value; }
        }

        public event DocFileLoadingHandler DocFileLoading
        {
            add { _docLoading += value; }
            remove { _docLoading -= value; }
        }

        public event ImageFileLoadedHandler ImageFileLoaded
        {
            add { _imgLoaded += value; }
            remove { _imgLoaded -= value; }
        }

        public event ImageFileLoadingHandler ImageFileLoading
        {
            add { _imgLoading += value; }
            remove { _imgLoading -= value; }
        }

        public event ExceptionOccurHandler ExceptionOccur
        {
            add { _exceptionOccur += value; }
            remove { _exceptionOccur -= value; }
        }

        public event BeginDownloadHandler BeginDownload
        {
            add { _beginDown += value; }
            remove { _beginDown -= value; }
        }

        public event EndDownloadHandler EndDownload
        {
            add { _endDown += value; }
            remove { _endDown -= value; }
        }

        public event DownloadProgressChangedEventHandler DownloadProgressChanged
        {
            add { _downloadProgress += value; }
            remove { _downloadProgress -= value; }
        }

        public event CompletedHandler Completed
        {
            add { _completed += value; }
            remove { _completed -= value; }
        }

        public Download(string xmlUrl)
        {
            _xmlUrl = xmlUrl;
            // The directory is the appSettings value downlaodDirectory with each $ replaced by the
            // application base directory minus its trailing backslash, or the base directory
            // itself when the setting is empty. A 32-digit GUID is then appended with no
            // separator. For example, a setting of $\files\ and a base of C:\app\ gives
            // C:\app\files\ followed by the GUID, so every Download instance writes into its own
            // new folder.
            _downloadDirectory = (string.IsNullOrEmpty(ConfigurationManager.AppSettings["downlaodDirectory"]) ? AppDomain.CurrentDomain.BaseDirectory : ConfigurationManager.AppSettings["downlaodDirectory"].Replace("$", AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\'))) + Guid.NewGuid().ToString("N");
            CheckDirectory();
        }

        /// <summary>
        /// Final step: points each remote URL in the manifest at its local copy, saves the result
        /// as download.xml, then raises Completed with that path. The local path keeps only the
        /// URL's file name, so a URL ending in /a/pic.jpg becomes pic.jpg inside the download
        /// directory.
        /// </summary>
        private void GenerateXml()
        {
            // When the action was download, GenerateXml2 has already rewritten this node. Taking
            // the file name of that local path and combining it with the directory again gives the
            // same path back.
            XmlNode nd = _document.SelectSingleNode(_docFileXPath);
            string url = nd.InnerText;
            string fileName = Path.Combine(_downloadDirectory, Path.GetFileName(url));
            nd.InnerText = fileName;

            XmlNodeList list = _document.SelectSingleNode(_docXPath).ChildNodes;
            foreach (XmlNode node in list)
            {
                if (node.Name.Contains(_imageFile))
                {
                    url = node.InnerText;
                    fileName = Path.Combine(_downloadDirectory, Path.GetFileName(url));
                    node.InnerText = fileName;
                }
            }

            string savePath = Path.Combine(_downloadDirectory, "download.xml");
            _document.Save(savePath);
            OnCompleted(new CompletedEventArgs { XmlPath = savePath });
        }

        /// <summary>
        /// Called from DownDocFile before any image is downloaded. It rewrites only doc_file to its
        /// local path and saves download2.xml, so the image nodes in that file still hold their
        /// remote URLs. The change stays in _document for the later steps.
        /// </summary>
        private string GenerateXml2()
        {
            XmlNode nd = _document.SelectSingleNode(_docFileXPath);
            string url = nd.InnerText;
            string fileName = Path.Combine(_downloadDirectory, Path.GetFileName(url));
            nd.InnerText = fileName;

            string savePath = Path.Combine(_downloadDirectory, "download2.xml");
            _document.Save(savePath);
            return savePath;
        }

        private void CheckDirectory()
        {
            if (!Directory.Exists(_downloadDirectory))
            {
                Directory.CreateDirectory(_downloadDirectory);
            }
        }

        private void LoadXml()
        {
            XmlLoadingEventArgs args = new XmlLoadingEventArgs();
            args.XmlUrl = _xmlUrl;
            // XmlLoading is raised before the empty check, so listeners see the URL even when it
            // is then rejected.
            OnXmlLoading(args);

            if (string.IsNullOrEmpty(_xmlUrl))
            {
                throw new Exception("Xml文档地址不能为空！");
            }

            // A load that fails throws; Execute reports it once and skips the steps that need the
            // manifest.
            XmlReaderSettings settings = new XmlReaderSettings();
            // DTDs are refused and no resolver is set, so the load never fetches external entities
            // or DTDs. XmlReader.Create accepts either a URI or a local file path here.
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            _document.XmlResolver = null;
            using (XmlReader reader = XmlReader.Create(_xmlUrl, settings))
            {
                _document.Load(reader);
            }

            XmlLoadedEventArgs args2 = new XmlLoadedEventArgs();
            args2.XmlUrl = _xmlUrl;
            OnXmlLoaded(args2);
        }

        private void DownDocFile()
        {
            string url = _document.SelectSingleNode(_docFileXPath).InnerText;
            // A URL already downloaded is skipped without raising DocFileLoading or DocFileLoaded.
            if (_completeUrls.ContainsKey(url))
            {
                return;
            }

            if (string.IsNullOrEmpty(url))
            {
                OnExceptionOccur(new Exception("Doc文档下载地址不能为空"));
            }

            string fileName = Path.GetFileName(url);
            string fileSavePath = Path.Combine(_downloadDirectory, fileName);
            DocLoadingEventArgs args = new DocLoadingEventArgs();
            args.DocUrl = url;
            OnDocFileLoading(args);
            Down(url, fileSavePath);
            _completeUrls[url] = string.Empty;

            bool sendMessage = false;
            string xml2Path = string.Empty;
            // The action text is compared case-insensitively, so Download and DOWNLOAD also match.
            // Only then is download2.xml written and its path passed to DocFileLoaded with
            // SendMessage set.
            if (_document.SelectSingleNode(_actionXPath).InnerText.ToLower() == "download")
            {
                sendMessage = true;
                xml2Path = GenerateXml2();
            }

            DocLoadedEventArgs args2 = new DocLoadedEventArgs();
            args2.DocUrl = url;
            args2.SendMessage = sendMessage;
            args2.Xml2Path = xml2Path;
            OnDocFileLoaded(args2);
        }

        /// <summary>
        /// Downloads every image node under doc in document order, raising ImageFileLoading before
        /// each transfer and ImageFileLoaded after it.
        /// </summary>
        private void DownImageFile()
        {
            XmlNodeList list = _document.SelectSingleNode(_docXPath).ChildNodes;
            int count = 0;
            foreach (XmlNode node in list)
            {
                if (node.Name.Contains(_imageFile))
                {
                    // count rises before the skip check, so ImgIndex is the 1-based position among
                    // all image nodes. With three image nodes and the second already downloaded,
                    // events are raised for indexes 1 and 3 only.
                    count++;
                    if (_completeUrls.ContainsKey(node.InnerText))
                    {
                        continue;
                    }

                    string fileName = Path.GetFileName(node.InnerText);
                    string fileSavePath = Path.Combine(_downloadDirectory, fileName);
                    ImageLoadingEventArgs args = new ImageLoadingEventArgs();
                    args.ImgIndex = count;
                    args.ImgUrl = node.InnerText;
                    OnImageLoading(args);
                    Down(node.InnerText, fileSavePath);
                    _completeUrls[node.InnerText] = string.Empty;

                    ImageLoadedEventArgs args2 = new ImageLoadedEventArgs();
                    args2.ImgIndex = count;
                    args2.ImgUrl = node.InnerText;
                    OnImageLoaded(args2);
                }
            }
        }

        private void OnCompleted(CompletedEventArgs args)
        {
            if (_completed != null)
            {
                _completed(this, args);
            }
        }

        private void OnExceptionOccur(Exception ex)
        {
            // A null exception is dropped without notifying anyone.
            if (ex != null)
            {
                if (_exceptionOccur != null)
                {
                    _exceptionOccur(this, ex);
                }
            }
        }

        private void OnXmlLoaded(XmlLoadedEventArgs args)
        {
            if (_xmlLoaded != null)
            {
                _xmlLoaded(this, args);
            }
        }

        private void OnXmlLoading(XmlLoadingEventArgs args)
        {
            if (_xmlLoading != null)
            {
                _xmlLoading(this, args);
            }
        }

        private void OnBeginDownload(BeginDownloadEventArgs args)
        {
            if (_beginDown != null)
            {
                _beginDown(this, args);
            }
        }

        private void OnEndDownload(EndDownloadEventArgs args)
        {
            if (_endDown != null)
            {
                _endDown(this, args);
            }
        }

        private void OnDocFileLoaded(DocLoadedEventArgs args)
        {
            if (_docLoaded != null)
            {
                _docLoaded(this, args);
            }
        }

        private void OnDocFileLoading(DocLoadingEventArgs args)
        {
            if (_docLoading != null)
            {
                _docLoading(this, args);
            }
        }

        private void OnImageLoaded(ImageLoadedEventArgs args)
        {
            if (_imgLoaded != null)
            {
                _imgLoaded(this, args);
            }
        }

        private void OnImageLoading(ImageLoadingEventArgs args)
        {
            if (_imgLoading != null)
            {
                _imgLoading(this, args);
            }
        }

        private void OnDownloadProgressChanged(DownloadProgressChangedEventArgs args)
        {
            if (_downloadProgress != null)
            {
                _downloadProgress(this, args);
            }
        }

        /// <summary>
        /// Streams one URL to desPath in 10 KB chunks, raising BeginDownload, then
        /// DownloadProgressChanged per chunk, then EndDownload. Failures from GetResponse, the
        /// response stream or the copy are reported through ExceptionOccur, and the method returns
        /// without raising EndDownload.
        /// </summary>
        private void Down(string url, string desPath)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            HttpWebResponse response;
            try
            {
                response = request.GetResponse() as HttpWebResponse;
            }
            catch (Exception ex)
            {
                // Without a response no file is created and BeginDownload is not raised.
                OnExceptionOccur(ex);
                return;
            }

            // ContentLength is -1 when the server sends no Content-Length header; it is passed on
            // to the events as received.
            long totalBytes = response.ContentLength;
            string fileName = Path.GetFileName(url);
            BeginDownloadEventArgs args = new BeginDownloadEventArgs();
            args.FileName = fileName;
            args.ContentLength = totalBytes;
            OnBeginDownload(args);

            Stream stream;
            try
            {
                stream = response.GetResponseStream();
            }
            catch (Exception ex)
            {
                response.Close();
                OnExceptionOccur(ex);
                return;
            }

            byte[] bytes = new byte[10 * 1024];
            long currentRead = 0;

            try
            {
                // The first chunk is read before the file is opened. The file is created even when
                // that read returns 0, so an empty body leaves an empty file.
                int byteRead = stream.Read(bytes, 0, bytes.Length);
                using (FileStream fileStream = new FileStream(desPath, FileMode.Create, FileAccess.Write))
                {
                    while (byteRead > 0)
                    {
                        fileStream.Write(bytes, 0, byteRead);
                        currentRead += byteRead;
                        DownloadProgressChangedEventArgs args2 = new DownloadProgressChangedEventArgs();
                        args2.FileName = fileName;
                        args2.ContentLength = totalBytes;
                        args2.CurrentPosition = currentRead;
                        // Percent truncates the running share of the total: after two full reads
                        // of a 51200-byte file, 20480 / 51200 * 100 gives 40. Read may return
                        // fewer bytes than the buffer holds, so only byteRead bytes are written
                        // and counted.
                        args2.Percent = (int)((double)currentRead / totalBytes * 100);
                        OnDownloadProgressChanged(args2);
                        byteRead = stream.Read(bytes, 0, bytes.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                OnExceptionOccur(ex);
                return;
            }
            finally
            {
                // Closing the response closes its stream and frees the connection, on success and
                // on failure alike.
                response.Close();
            }

            // Reached only when every chunk was written, since each failure path above returns
            // first.
            EndDownloadEventArgs args3 = new EndDownloadEventArgs();
            args3.FileName = fileName;
            args3.ContentLength = totalBytes;
            OnEndDownload(args3);
        }

        /// <summary>
        /// Runs the four steps in order on the calling thread. An exception from any step stops the
        /// rest and is raised as ExceptionOccur, so Completed is raised only when all steps return
        /// normally.
        /// </summary>
        public void Execute()
        {
            try
            {
                LoadXml();
                DownDocFile();
                DownImageFile();
                GenerateXml();
            }
            catch (Exception ex)
            {
                OnExceptionOccur(ex);
            }
        }
    }

    public class BeginDownloadEventArgs : EventArgs
    {
        public string FileName { get; set; }

        public long ContentLength { get; set; }

        public string FileUrl { get; set; }
    }

    public class EndDownloadEventArgs : EventArgs
    {
        public string FileName { get; set; }

        public long ContentLength { get; set; }

        public string FileUrl { get; set; }
    }

    public class DownloadProgressChangedEventArgs : EventArgs
    {
        public string FileName { get; set; }

        public long ContentLength { get; set; }

        public long CurrentPosition { get; set; }

        public int Percent { get; set; }
    }

    public class CompletedEventArgs : EventArgs
    {
        public string XmlPath { get; set; }
    }

    public class XmlLoadedEventArgs : EventArgs
    {
        public string XmlUrl { get; set; }
    }

    public class XmlLoadingEventArgs : EventArgs
    {
        public string XmlUrl { get; set; }
    }

    public class DocLoadingEventArgs : EventArgs
    {
        public string DocUrl { get; set; }
    }

    /// <summary>
    /// Xml2Path is the saved download2.xml path when SendMessage is true and empty otherwise.
    /// </summary>
    public class DocLoadedEventArgs : EventArgs
    {
        public string DocUrl { get; set; }

        public bool SendMessage { get; set; }

        public string Xml2Path { get; set; }
    }

    /// <summary>
    /// ImgIndex counts from 1 over all image nodes, including ones skipped as already downloaded.
    /// </summary>
    public class ImageLoadingEventArgs : EventArgs
    {
        public string ImgUrl { get; set; }

        public int ImgIndex { get; set; }
    }

    public class ImageLoadedEventArgs : EventArgs
    {
        public string ImgUrl { get; set; }

        public int ImgIndex { get; set; }
    }
}
