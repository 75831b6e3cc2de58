namespace WinMsg
{
    /// <summary>
    /// The kind of each WM_COPYDATA notice sent to the client's window, in the order the notices
    /// are sent.
    /// </summary>
    public enum MsgTypeFlag
    {
        MSG_PROCESS_ID,
        MSG_DOWNLOAD_XML_END,
        MSG_DOWNLOAD_HOMEFILE_END,
        MSG_HOMEFILE_LOADED,
        MSG_DOWNLOAD_PIC1_END,
        MSG_DOWNLOAD_PIC2_END,
        MSG_DOWNLOAD_PIC3_END,
        MSG_DOWNLOAD_COMPLETED
    }
}
