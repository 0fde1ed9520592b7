namespace KL_EXPORT_SP.Utility
{
    /// <summary>
    /// The values of one request file, as Program reads them.
    /// </summary>
    class RequestXML
    {
        public string Action = "";
        public string ErrorFile = "";
        public string OutputFile = "";
        public string Url = "";
        public string LibraryID = "";
        public string ContentTypeID = "";
        public string Folder = "";
        public string LogFile = "";
        public int LogLevel = 0;
        public string ExportFile = "";
        // The keep-alive file, which receives the console output.
        public string StdOutFile = "";
    }
}
