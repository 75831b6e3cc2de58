/*
 * Sends notifications to another top-level window through WM_COPYDATA. The target window's class
 * and title come from the appSettings keys winClass and winTitle, with built-in fallbacks, read
 * once in the static constructor. Each public Notify method tags its payload with a message type
 * flag. Strings are UTF-16 encoded and passed to the byte overload, which packs the flag, size and
 * bytes into a fixed 2052-byte ShWinMessage, marshals it and a COPYDATASTRUCT pointing to it into
 * unmanaged memory, sends it and frees both. Delegate types for download and loading events are
 * declared alongside.
 */
using System;
using System.Configuration;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Forms;

namespace WinMsg
{
    public class WinMsg
    {
        private static string _winClass;
        private static string _winTitle;

        #region API Functions

        [DllImport("User32.dll")]
        public static extern IntPtr FindWindowEx(IntPtr parent, IntPtr child, string strclass, string strname);

        [DllImport("user32.dll")]
        private static extern int SendMessage(IntPtr hwnd, int wMsg, int wParam, IntPtr lParam);

        #endregion

        #region Constants
        private static readonly int WM_COPYDATA = 0x4A;
        #endregion

        /// <summary>
        /// Runs once, before the class is first used. A missing or empty setting falls back to the
        /// default, so no config entry is required.
        /// </summary>
        static WinMsg()
        {
            _winClass = string.IsNullOrEmpty(ConfigurationManager.AppSettings["winClass"]) ? "LaunchUnrealUWindowsClient" : ConfigurationManager.AppSettings["winClass"];
            _winTitle = string.IsNullOrEmpty(ConfigurationManager.AppSettings["winTitle"]) ? "Sample Client Beta Rev" : ConfigurationManager.AppSettings["winTitle"];
        }

        public static void NotifyCompleted(string msgToSend)
        {
            Notify((int)MsgTypeFlag.MSG_DOWNLOAD_COMPLETED, msgToSend);
        }

        public static void NotifyDownloadXml(string xmlUrl)
        {
            Notify((int)MsgTypeFlag.MSG_DOWNLOAD_XML_END, xmlUrl);
        }

        public static void NotifyDownloadHomeFile(string homeFileUrl)
        {
            Notify((int)MsgTypeFlag.MSG_DOWNLOAD_HOMEFILE_END, homeFileUrl);
        }

        public static void NotifyDownloadPic1(string imgUrl)
        {
            Notify((int)MsgTypeFlag.MSG_DOWNLOAD_PIC1_END, imgUrl);
        }

        public static void NotifyDownloadPic2(string imgUrl)
        {
            Notify((int)MsgTypeFlag.MSG_DOWNLOAD_PIC2_END, imgUrl);
        }

        public static void NotifyDownloadPic3(string imgUrl)
        {
            Notify((int)MsgTypeFlag.MSG_DOWNLOAD_PIC3_END, imgUrl);
        }

        public static void NotifyHomeFileLoaded(string xmlPath)
        {
            Notify((int)MsgTypeFlag.MSG_HOMEFILE_LOADED, xmlPath);
        }

        public static void NotifyProcessId(int processId)
        {
            // The four bytes of the id go through the byte[] overload as they are.
            byte[] byteProcId = BitConverter.GetBytes(processId);
            // MsgSize for this message becomes 4 + 4 = 8.
            Notify((int)MsgTypeFlag.MSG_PROCESS_ID, byteProcId);
        }

        private static void Notify(int msgTypeFlag, string msgToSend)
        {
            // Encoding.Unicode is UTF-16LE, two bytes per character, so "abc" becomes 6 bytes.
            byte[] strBytes = Encoding.Unicode.GetBytes(msgToSend);
            Notify(msgTypeFlag, strBytes);
        }

        private static void Notify(int msgTypeFlag, byte[] msgToSend)
        {
            //1. 构造钩子窗体的Handle
            IntPtr hwnd = FindWindowEx(IntPtr.Zero, IntPtr.Zero, _winClass, _winTitle);

            //3. 构造需要传递的结构COPYDATASTRUCT 结构体
            COPYDATASTRUCT mycds = new COPYDATASTRUCT();
            mycds.dwData = IntPtr.Zero;
            // 2052 is 4 (MsgSize) + 4 (MsgTypeFlag) + 2044 (MessageBuffer), the marshaled size of
            // ShWinMessage. The receiver gets the whole fixed block whatever the payload length.
            mycds.cbData = 2052;

            ShWinMessage shMessage = new ShWinMessage();
            shMessage.MsgTypeFlag = msgTypeFlag;
            shMessage.MessageBuffer = new byte[2044];
            // A payload over 2044 bytes runs past the buffer and throws before anything is
            // allocated or sent. That limit is 1022 UTF-16 characters.
            for (int i = 0; i < msgToSend.Length; ++i)
            {
                shMessage.MessageBuffer[i] = msgToSend[i];
            }

            // MsgSize starts at zero, so it ends as payload length plus 4. For "abc" that is 6 + 4
            // = 10. Buffer bytes past the payload stay zero.
            shMessage.MsgSize += msgToSend.Length + sizeof(int);

            // WM_COPYDATA makes the system copy cbData bytes from lpData into the receiving
            // process, so the block must sit in unmanaged memory.
            mycds.lpData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ShWinMessage)));
            Marshal.StructureToPtr(shMessage, mycds.lpData, false);

            //4. 分配需要发送的结构的内存
            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(mycds));

            //5. 复制结构到内存
            Marshal.StructureToPtr(mycds, ptr, true);

            //6. 发送
            SendMessage(hwnd, WM_COPYDATA, 0, ptr);

            // Freeing only after SendMessage returns matters. SendMessage blocks until the
            // receiver has handled WM_COPYDATA, so both buffers must stay valid until then.
            Marshal.FreeHGlobal(ptr);
            Marshal.FreeHGlobal(mycds.lpData);
        }
    }


    /// <summary>
    /// Field order and sizes match the Win32 COPYDATASTRUCT that WM_COPYDATA's lParam points to.
    /// </summary>
    public struct COPYDATASTRUCT
    {
        public IntPtr dwData;  //ULONG_PTR 
        public int cbData;   // DWORD
        public IntPtr lpData;  // PVOID
    }


    //Declare a structure with a fixed size array of bytes to hold data to be sent.
    public struct ShWinMessage
    {
        /// <summary>
        /// Payload byte count plus 4, as set by Notify.
        /// </summary>
        public int MsgSize;
        public int MsgTypeFlag;

        //Declare an array of bytes to hold data. The array is initialized to the proper
        //length. 
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2044)]
        public byte[] MessageBuffer;
    }

    #region Event Handlers and Event Args Declaration

    /// <summary>
    /// Each handler takes the sender and an argument object for its event. ExceptionOccurHandler
    /// passes the Exception itself instead.
    /// </summary>
    public delegate void BeginDownloadHandler(object sender, BeginDownloadEventArgs args);

    public delegate void CompletedHandler(object sender, CompletedEventArgs args);

    public delegate void DownloadProgressChangedEventHandler(object sender, DownloadProgressChangedEventArgs args);

    public delegate void DocFileLoadedHandler(object sender, DocLoadedEventArgs args);

    public delegate void DocFileLoadingHandler(object sender, DocLoadingEventArgs args);

    public delegate void EndDownloadHandler(object sender, EndDownloadEventArgs args);

    public delegate void ExceptionOccurHandler(object sender, Exception ex);

    public delegate void ImageFileLoadedHandler(object sender, ImageLoadedEventArgs args);

    public delegate void ImageFileLoadingHandler(object sender, ImageLoadingEventArgs args);

    public delegate void XmlLoadedHandler(object sender, XmlLoadedEventArgs args);

    public delegate void XmlLoadingHandler(object sender, XmlLoadingEventArgs args);

    #endregion
}
