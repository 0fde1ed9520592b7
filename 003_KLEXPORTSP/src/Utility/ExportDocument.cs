using System.Xml;

namespace KL_EXPORT_SP.Utility
{
    /// <summary>
    /// One Document element of the export file: where its local file goes, and the element itself
    /// with its Field children in xmlDoc.
    /// </summary>
    class ExportDocument
    {
        public string FolderURL = "";
        public string LocalFile = "";
        public string LibraryID = "";
        public string ContentTypeID = "";
        public string SiteURL = "";
        public XmlDocument xmlDoc = new XmlDocument();
    }
}
