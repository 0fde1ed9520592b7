/*
 * Wraps the SharePoint Lists and SiteData SOAP proxies to describe a site's document libraries,
 * content types, fields and folders as small XML documents, and to export one local file with its
 * metadata into a library. The constructor finds the web root by trimming path segments from the
 * given URL until a Lists call succeeds, and every later call uses that root and one shared proxy
 * and credential setup. Export runs these steps in order: resolve the library URL, read the
 * content type and its filtered fields, create missing folders, upload the file with HTTP PUT,
 * look up the new item's ID, send one batch update for the content type and fields, then check the
 * file in. Nearly every XPath goes through RunXPathQuery, which re-parses the node and registers
 * the namespace prefixes the queries use. UserCultureInfo is a separate en-US culture that builds
 * date, time and number patterns.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using KL_EXPORT_SP.WebServiceLists;
using KL_EXPORT_SP.WebServiceSiteData;

namespace KL_EXPORT_SP.Utility
{
    /// <summary>
    /// One instance is bound to a single discovered web, and its methods reuse the same Lists and
    /// SiteData proxy objects for each request.
    /// </summary>
    internal class ListUtils
    {
        /// <summary>
        /// These prefix and URI pairs are registered on each namespace manager, so the XPath
        /// strings below can only use these prefixes (plus "rs", which RunXPathQuery adds on its
        /// own).
        /// </summary>
        private const string SharePointNamespacePrefix = "sp";
        private const string SharePointNamespaceURI = "http://schemas.microsoft.com/sharepoint/soap/";
        private const string ListItemsNamespacePrefix = "z";
        private const string ListItemsNamespaceURI = "#RowsetSchema";
        private const string PictureLibrariesNamespacePrefix = "y";
        private const string PictureLibrariesNamespaceURI = "http://schemas.microsoft.com/sharepoint/soap/ois/";
        private const string WebPartsNamespacePrefix = "w";
        private const string WebPartsNamespaceURI = "http://schemas.microsoft.com/WebPart/v2";
        private const string DirectoryNamespacePrefix = "d";
        private const string DirectoryNamespaceURI = "http://schemas.microsoft.com/sharepoint/soap/directory/";
        private const string XpathListItem = "//sp:List";
        private const string XpathContentType = "//sp:ContentType";
        private const string XpathField = "//sp:Field";
        /// <summary>
        /// Selects the rs:data element of a GetListItems reply. isFolderPresent reads its ItemCount
        /// attribute, and Export appends "//z:row" to reach the returned rows.
        /// </summary>
        private const string XpathListData = "//sp:listitems//rs:data";

        /// <summary>
        /// The constructor logs through TraceLog before doing anything else, so a null log makes
        /// construction fail. XMLLog receives the per-document status entries from Export.
        /// </summary>
        public Log TraceLog;
        public XMLError XMLLog;

        /// <summary>
        /// Its Url is set only by DiscoverService, so it points at the discovered web's Lists.asmx
        /// once the constructor returns.
        /// </summary>
        private Lists wsList = new Lists();

        private SiteData wsSiteData = new SiteData();

        /// <summary>
        /// Built once from the proxy settings and shared by both SOAP proxies and by the raw
        /// WebRequests in CreateFolder and UploadFile.
        /// </summary>
        private WebProxy webProxy;

        /// <summary>
        /// Holds the discovered web URL without a trailing slash, because DiscoverService cuts at
        /// the last "/". GetListURL takes the scheme and host from it.
        /// </summary>
        private string SiteURL;

        /// <summary>
        /// The url must not be null. As an example, for an input ending in /sites/team/Docs the
        /// constructor tries /sites/team/Docs, then /sites/team, then /sites, each with
        /// /_vti_bin/Lists.asmx appended, and keeps the first that answers.
        /// </summary>
        public ListUtils(string url, ProxyConfig prxCfg, Log log, XMLError xmllog)
        {
            TraceLog = log;
            XMLLog = xmllog;
            String siteURL;
            siteURL = url;
            // The trailing slash means the first cut in DiscoverService removes only that slash,
            // so the full URL as given is tried before any parent.
            if (!siteURL.EndsWith("/"))
                siteURL += "/";
            TraceLog.WriteLog(LogLevel.Information, "Set Credential to current user");
            
            // The SOAP calls authenticate as the process user. A new GUID connection group keeps
            // the shared authenticated connections within this instance's group.
            wsList.Credentials = CredentialCache.DefaultNetworkCredentials;
            wsList.UnsafeAuthenticatedConnectionSharing = true;
            wsList.ConnectionGroupName = Guid.NewGuid().ToString();
            wsSiteData.Credentials = CredentialCache.DefaultNetworkCredentials;
            TraceLog.WriteLog(LogLevel.Information, "User is :" + CredentialCache.DefaultNetworkCredentials.UserName);
            webProxy = GetProxy(prxCfg);
            wsList.Proxy = webProxy;
            wsSiteData.Proxy = webProxy;
            TraceLog.WriteLog(LogLevel.Information, "Discover service url");
            // DiscoverService returns "Not found" only after it has run out of segments to trim,
            // so a constructed instance always holds a URL whose GetListCollection call succeeded.
            if (DiscoverService(ref siteURL, wsList) == "Not found")
            {
                TraceLog.WriteLog(LogLevel.Error, "could not connect to url:'" + url + "'");
                throw new Exception("could not connect to url:'" + url + "'");
            }
            this.SiteURL = siteURL;
            TraceLog.WriteLog(LogLevel.Information, "Discover url return :" + SiteURL);
            // SiteData is pointed at the same web as Lists, and its URL is built from the
            // discovered root rather than the input.
            wsSiteData.Url = siteURL + "/_vti_bin/SiteData.asmx";
        }

        //Get the root folder URL of a library
        public string GetListURL(string LibraryID)
        {
            XmlNode xmlNode;

            // The list schema's RootFolder attribute holds a server-relative path. A bad ID or a
            // missing attribute throws, and Export reports that as an unknown library.
            xmlNode = wsList.GetList(LibraryID);
            wsList.Dispose();
            string RootFolderURL = xmlNode.Attributes["RootFolder"].Value.ToString();
            Uri uri = new Uri(SiteURL);
            return uri.AbsoluteUri.Substring(0, uri.AbsoluteUri.Length - uri.AbsolutePath.Length) + RootFolderURL;
        }

        //Get all libraries
        public XmlDocument GetLibrarires()
        {
            XmlDocument xmlDoc = new XmlDocument();

            // The result has the form Libraries > Library, where each Library carries Title and ID
            // attributes copied from the service's List element.
            xmlDoc.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Libraries></Libraries>");
            XmlElement xmlElt;
            XmlAttribute xmlAttr;
            TraceLog.WriteLog(LogLevel.Information, "Invoke Soap GetListCollection");
            XmlNode xmlNode = wsList.GetListCollection();
            wsList.Dispose();
            TraceLog.WriteLog(LogLevel.Information, "Process returned XML");
            foreach (XmlNode node in RunXPathQuery(xmlNode, XpathListItem))
            {
                // Only lists whose ServerTemplate is exactly "101" and whose Hidden value is
                // anything other than "True" are kept. Every list is expected to carry both
                // attributes.
                if (node.Attributes["ServerTemplate"].InnerText == "101" && node.Attributes["Hidden"].Value != "True")
                {
                    TraceLog.WriteLog(LogLevel.Verbose, "Add Library:" + node.Attributes["Title"].Value);
                    xmlElt = xmlDoc.CreateElement("Library");
                    xmlAttr = xmlDoc.CreateAttribute("Title");
                    xmlAttr.Value = node.Attributes["Title"].Value;
                    XmlAttribute libID = xmlDoc.CreateAttribute("ID");
                    libID.Value = node.Attributes["ID"].Value;
                    xmlElt.Attributes.Append(xmlAttr);
                    xmlElt.Attributes.Append(libID);
                    // On the first pass LastChild is null, and InsertAfter with a null reference
                    // inserts at the start. Each later pass appends after the last entry, so the
                    // service's order is kept.
                    xmlDoc.DocumentElement.InsertAfter(xmlElt, xmlDoc.DocumentElement.LastChild);
                }
            }
            return xmlDoc;
        }

        //Get content type for a given library
        public XmlDocument GetContentTypes(string LibraryID)
        {
            XmlDocument xmlDoc = new XmlDocument();

            xmlDoc.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?><ContentTypes></ContentTypes>");
            TraceLog.WriteLog(LogLevel.Information, "Invoke Soap GetListContentTypes");
            XmlNode xmlNode = wsList.GetListContentTypes(LibraryID, String.Empty);
            wsList.Dispose();
            XmlElement xmlElt;
            XmlAttribute xmlAttr;
            foreach (XmlNode node in RunXPathQuery(xmlNode, XpathContentType))
            {
                // The comparison is exact and case-sensitive, so only the content type named
                // "Folder" is left out. Title is copied from the content type's Name.
                if (node.Attributes["Name"].InnerText != "Folder")
                {
                    TraceLog.WriteLog(LogLevel.Verbose, "Add content type:" + node.Attributes["Name"].Value);
                    xmlElt = xmlDoc.CreateElement("ContentType");
                    xmlAttr = xmlDoc.CreateAttribute("Title");
                    xmlAttr.Value = node.Attributes["Name"].Value;
                    XmlAttribute libID = xmlDoc.CreateAttribute("ID");
                    libID.Value = node.Attributes["ID"].Value;
                    xmlElt.Attributes.Append(xmlAttr);
                    xmlElt.Attributes.Append(libID);
                    xmlDoc.DocumentElement.InsertAfter(xmlElt, xmlDoc.DocumentElement.LastChild);
                }
            }
            return xmlDoc;
        }

        //Get Fields for a given content type and it's library
        public XmlDocument GetFields(string LibraryID, string ConttentTypeID)
        {
            XmlDocument xmlDoc = new XmlDocument();

            xmlDoc.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Fields></Fields>");
            TraceLog.WriteLog(LogLevel.Information, "Invoke Soap GetListContentType");
            XmlNode xmlNode = wsList.GetListContentType(LibraryID, ConttentTypeID);
            wsList.Dispose();
            // This is the root element that receives the filtered field definitions.
            XmlElement xmlDocElt = (XmlElement)xmlDoc.GetElementsByTagName("Fields")[0];
            foreach (XmlNode node in RunXPathQuery(xmlNode, XpathField))
            {
                bool add = true;
                // A field is dropped when ReadOnly is exactly "TRUE" or when it is the content
                // type ID field. A lower-case "true" passes this check.
                if (node.Attributes.GetNamedItem("ReadOnly") != null && node.Attributes["ReadOnly"].Value == "TRUE")
                    add = false;
                if (node.Attributes.GetNamedItem("PIAttribute") != null && node.Attributes["PIAttribute"].Value == "ContentTypeID")
                    add = false;
                // Enum.IsDefined on a string is case-sensitive, so the upper-cased Type must match
                // an AllowedElement member name letter for letter. Every field is expected to have
                // Type and DisplayName attributes.
                if (add && Enum.IsDefined(typeof(AllowedElement), node.Attributes["Type"].Value.ToString().ToUpper()))
                {
                    TraceLog.WriteLog(LogLevel.Information, "Add field:" + node.Attributes["DisplayName"].Value);
                    // Attributes are removed from the clone while the loop walks the original's
                    // collection. This avoids changing the collection being enumerated, and it
                    // leaves only the attributes that AllowedAttribute names.
                    XmlNode nodec = node.Clone();
                    foreach (XmlAttribute attr in node.Attributes)
                    {
                        if (!Enum.IsDefined(typeof(AllowedAttribute), attr.Name))
                        {
                            nodec.Attributes.Remove(nodec.Attributes[attr.Name]);
                        }
                    }
                    // The imported node keeps its SharePoint SOAP namespace. That is why Export
                    // queries this document with /Fields/sp:Field rather than an unprefixed path.
                    xmlDocElt.AppendChild(xmlDoc.ImportNode(nodec, true));
                }
            }
            return xmlDoc;
        }

        // Export
        public void Export(ExportDocument exDoc)
        {
            string Ctname = "";
            string ContentTypeAttribute = "";
            XmlDocument xmlContentTypeDoc = new XmlDocument();
            string libURL = "";
            try
            {
                // Any exception here, whether from the service or from the attribute lookup, is
                // reported as an unknown library ID.
                libURL = GetListURL(exDoc.LibraryID);

            }
            catch
            {
                TraceLog.WriteLog(LogLevel.Error, "Unknown Library id :" + exDoc.LibraryID);
                XMLLog.AddStatus("Error", "Unknown Library id :" + exDoc.LibraryID);
                return;
            }
            TraceLog.WriteLog(LogLevel.Verbose, "Get list content types for:" + exDoc.ContentTypeID);
            XmlNode xmlCtNode;

            try
            {
                // Ctname becomes the value written to the content type field. ContentTypeAttribute
                // is the internal Name of the field whose PIAttribute is ContentTypeID, and if no
                // such field exists, the [0] index throws and the catch reports an unknown content
                // type.
                xmlCtNode = wsList.GetListContentType(exDoc.LibraryID, exDoc.ContentTypeID);
                wsList.Dispose();
                Ctname = xmlCtNode.Attributes["Name"].Value;
                ContentTypeAttribute = (RunXPathQuery(xmlCtNode, "//sp:Field[@PIAttribute='ContentTypeID']")[0]).Attributes["Name"].Value;
            }
            catch
            {
                TraceLog.WriteLog(LogLevel.Error, "Document Aborted " + exDoc.LocalFile + "- Unknown  ContentType  :" + exDoc.ContentTypeID);
                XMLLog.AddStatus("Error", "Document Aborted " + exDoc.LocalFile + "- Unknown  ContentType  :" + exDoc.ContentTypeID);
                return;
            }

            TraceLog.WriteLog(LogLevel.Verbose, "Get Fields for content type" + exDoc.ContentTypeID + " in this list:" + exDoc.LibraryID);
            try
            {
                // The filtered field list is used later as an allow list for the metadata in
                // exDoc.xmlDoc.
                xmlContentTypeDoc = GetFields(exDoc.LibraryID, exDoc.ContentTypeID);
            }
            catch
            {
                TraceLog.WriteLog(LogLevel.Error, "Fields not found for library:" + exDoc.LibraryID + " and Content Type:" + exDoc.ContentTypeID);
                XMLLog.AddStatus("Error", "Fields not found for library:" + exDoc.LibraryID + " and Content Type:" + exDoc.ContentTypeID);
                return;
            }

            TraceLog.WriteLog(LogLevel.Verbose, "Create folder if needed:" + exDoc.FolderURL);
            // CreateFolder throws when a segment cannot be made, and that exception is not caught
            // here.
            if (!CreateFolder(exDoc.LibraryID, exDoc.FolderURL))
            {
                TraceLog.WriteLog(LogLevel.Error, "Folder can not be created:" + exDoc.FolderURL + " for file:" + exDoc.LocalFile);
                XMLLog.AddStatus("Error", "Folder can not be created:" + exDoc.FolderURL + " for file:" + exDoc.LocalFile);
            }
            string filename = Path.GetFileName(exDoc.LocalFile);
            string destURL = libURL + "/";
            if (exDoc.FolderURL != "")
                destURL = destURL + exDoc.FolderURL + "/";
            destURL = destURL + filename;
            Uri fulluri = new Uri(destURL);
            TraceLog.WriteLog(LogLevel.Verbose, "Uplad file to :" + destURL);
            // The result is "success" or the text of the exception that stopped the upload.
            string UploadResult = UploadFile(exDoc.LocalFile, destURL);
            TraceLog.WriteLog(LogLevel.Verbose, "UploadResult :" + UploadResult);
            if (UploadResult == "success")
            {
                //getting file id
                XmlNode xmlQuery = null;
                XmlDocument xmlQueryDoc = new XmlDocument();
                XmlElement xmlBatchQuery = xmlQueryDoc.CreateElement("Query");
                // FileRef is matched as a server-relative path without its leading slash. The
                // example above gives sites/team/Docs/A/B/r.pdf, and LocalPath has already turned
                // %20 back into spaces.
                xmlBatchQuery.InnerXml = "<Where><Eq><FieldRef Name=\"FileRef\" /><Value>" +
                                   SecurityElement.Escape(fulluri.LocalPath.Substring(1)) + "</Value></Eq></Where>";
                XmlNode xmlQueryOptions = xmlQueryDoc.CreateElement("QueryOptions");
                // At the library root the query runs with an empty Folder and RecursiveAll scope.
                // Otherwise it is limited to the given folder with Recursive scope.
                if (exDoc.FolderURL == "")
                {
                    xmlQueryOptions.InnerXml =
                       "<Folder></Folder>" +
                       "<ViewAttributes Scope=\"RecursiveAll\" />";
                }
                else
                {
                    xmlQueryOptions.InnerXml =
                       "<Folder>" + SecurityElement.Escape(exDoc.FolderURL) + "</Folder>" +
                       "<ViewAttributes Scope=\"Recursive\" />";
                }
                XmlNode xmlData = wsList.GetListItems(exDoc.LibraryID, String.Empty, xmlBatchQuery, xmlQuery, "", xmlQueryOptions, "");
                wsList.Dispose();
                string fID = "";
                try
                {
                    // The first returned row's ows_ID identifies the uploaded item. When there is
                    // no row, Item(0) is null, and the catch reports the file as not found.
                    fID = RunXPathQuery(xmlData, XpathListData + "//z:row").Item(0).Attributes["ows_ID"].Value;
                }
                catch
                {
                    TraceLog.WriteLog(LogLevel.Error, "Exported file cannot be found:" + fulluri.LocalPath);
                    XMLLog.AddStatus("Error", "Exported file cannot be found:" + fulluri.LocalPath);
                    return;
                }
                //start work in the fields
                XmlDocument xmlBatchDoc = new XmlDocument();
                XmlElement xmlBatchELT = xmlBatchDoc.CreateElement("Batch");
                // The Update method addresses the item by both FileRef and ID and sets the content
                // type field to the content type's name. Every value is XML-escaped before it is
                // placed into InnerXml.
                String strContentType = "<Method ID='1' Cmd='Update' PreCalc='TRUE'><Field Name='FileRef'>" + SecurityElement.Escape(destURL) + "</Field>" +
                    "<Field Name='ID'>" + SecurityElement.Escape(fID) + "</Field>" +
                    "<Field Name='" + SecurityElement.Escape(ContentTypeAttribute) + "'>" + SecurityElement.Escape(Ctname) + "</Field>";
                strContentType = strContentType + "</Method>";
                xmlBatchELT.InnerXml = strContentType;
                // OnError Return makes the service report a failure in its Results reply, which is
                // read below.
                xmlBatchELT.SetAttribute("OnError", "Return");

                //getting fields
                XmlNodeList fieldList = exDoc.xmlDoc.GetElementsByTagName("Field");
                // Each metadata Field is expected to carry a Name attribute. A Field that passes
                // is imported whole, with its attributes and text, into the single Method element.
                foreach (XmlNode newNode in fieldList)
                {
                    String FieldName = newNode.Attributes["Name"].Value;
                    // Only fields present in the filtered content type definition are sent, and
                    // the others produce a warning. The name is compared with each field's Name,
                    // not put into the XPath query.
                    if (RunXPathQuery(xmlContentTypeDoc, "/Fields/sp:Field/@Name").Cast<XmlNode>().Any(n => n.Value == FieldName))
                    {
                        // FirstChild is the Method element built above, so the fields become
                        // siblings of FileRef, ID and the content type field.
                        xmlBatchELT.FirstChild.AppendChild(xmlBatchDoc.ImportNode(newNode, true));
                    }
                    else
                    {
                        TraceLog.WriteLog(LogLevel.Information, "Field '" + FieldName + "' does not exist in content type:'" + Ctname + "'");
                        XMLLog.AddStatus("Warning", "Field '" + FieldName + "' does not exist in content type:'" + Ctname + "'");
                    }
                }
                TraceLog.WriteLog(LogLevel.Information, "Update all fields");
                XmlNode xmlUpdatedList = wsList.UpdateListItems(exDoc.LibraryID, xmlBatchELT);
                wsList.Dispose();
                XmlDocument queryDocument = new XmlDocument();
                // The reply is re-parsed with a manager that lacks "rs", which is enough because
                // only sp: paths are queried here.
                queryDocument.LoadXml(xmlUpdatedList.OuterXml);
                XmlNamespaceManager mgr = new XmlNamespaceManager(queryDocument.NameTable);
                mgr.AddNamespace(SharePointNamespacePrefix, SharePointNamespaceURI);
                mgr.AddNamespace(ListItemsNamespacePrefix, ListItemsNamespaceURI);
                mgr.AddNamespace(PictureLibrariesNamespacePrefix, PictureLibrariesNamespaceURI);
                mgr.AddNamespace(WebPartsNamespacePrefix, WebPartsNamespaceURI);
                mgr.AddNamespace(DirectoryNamespacePrefix, DirectoryNamespaceURI);
                XmlNode codeNode = queryDocument.SelectSingleNode("//sp:Results/sp:Result/sp:ErrorCode", mgr);
                string UpdateResult = codeNode.InnerText;
                // Only the exact string 0x00000000 in the first Result's ErrorCode counts as
                // success. Any other code logs the matching ErrorText and stops before check-in.
                if (UpdateResult != "0x00000000")
                {
                    TraceLog.WriteLog(LogLevel.Error, "Update return: " + UpdateResult + " --> "
                        + queryDocument.SelectSingleNode("//sp:Results/sp:Result/sp:ErrorText", mgr).InnerText);
                    XMLLog.AddStatus("Error", "Update return: " + UpdateResult + " --> "
                        + queryDocument.SelectSingleNode("//sp:Results/sp:Result/sp:ErrorText", mgr).InnerText);
                    return;
                }
                else
                {
                    TraceLog.WriteLog(LogLevel.Information, "Update attribute succesfully");
                    try
                    {
                        // Check-in runs only after a successful update, with a fixed comment and
                        // check-in type "1". A failure is logged but not rethrown.
                        wsList.CheckInFile(destURL, "Completed revision.", "1");
                    }
                    catch (Exception exs)
                    {
                        TraceLog.WriteLog(LogLevel.Error, "Update return: File cannot be checked out some required value or value specified are not valid: " + exs.Message + " " + exs.StackTrace.ToString());
                        XMLLog.AddStatus("Error", "Update return: File cannot be checked out some required value or value specified are not valid");
                    }
                }
            }
            else
            {
                // UploadResult here is the message of the exception that stopped the upload.
                TraceLog.WriteLog(LogLevel.Error, "File can not be uploaded to: " + destURL + " for:" + UploadResult);
                XMLLog.AddStatus("Error", "File can not be uploaded to: " + destURL + " for:" + UploadResult);
                return;
            }
        }

        //Create the missing folders of the given path in the library
        public bool CreateFolder(string LibraryID, string url)
        {
            // The library URL is fetched again here because this method is also public and can be
            // called on its own.
            string RootURL = GetListURL(LibraryID);
            TraceLog.WriteLog(LogLevel.Information, "Add Folders " + url);
            string URLfolder = RootURL;
            String[] folders = url.Split("/".ToCharArray());
            foreach (string folder in folders)
            { 
                if (folder != "")
                {
                    URLfolder = URLfolder + "/" + folder;
                    //start looking for folder
                    TraceLog.WriteLog(LogLevel.Information, "Add Folder " + URLfolder);
                    Uri fulluri = new Uri(URLfolder);
                    // The check uses the server-relative path without a leading slash, the same
                    // form as FileRef in isFolderPresent.
                    if (!isFolderPresent(fulluri.LocalPath.Substring(1), RootURL, LibraryID))
                    {
                        if (!CreateFolder(URLfolder))
                            throw new Exception("could not create url:'" + URLfolder + "'");
                        TraceLog.WriteLog(LogLevel.Information, "Folder added " + URLfolder);
                    }
                    else
                        TraceLog.WriteLog(LogLevel.Information, "Folder already exist " + URLfolder);
                }
            }
            return true;
        }

        //Create a single folder at the given URL
        private bool CreateFolder(string folderURL)
        {
            try
            {
                WebRequest req = WebRequest.Create(folderURL);
                req.Proxy = webProxy;
                req.Credentials = CredentialCache.DefaultCredentials;
                req.Method = "MKCOL";
                WebResponse resp = req.GetResponse();
                // Closing the response returns the connection to the pool.
                resp.Close();
                return true;
            }
            catch (WebException e)
            {
                e.ToString();
                return false;
            }
        }

        //Get folders in the given library
        public XmlDocument GetFolders(string DocLibFolderURL, string RootDocLibURL, string DocLibraryID)
        {
            TraceLog.WriteLog(LogLevel.Information, "Invoke Soap EnumerateFolder for:" + DocLibFolderURL);
            _sFPUrl[] url;
            wsSiteData.EnumerateFolder(DocLibFolderURL, out url);
            wsSiteData.Dispose();
            if (url != null)
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Folders></Folders>");
                foreach (_sFPUrl subFolder in url)
                {
                    if (subFolder.IsFolder)
                    {
                        //check if the folder exist
                        Uri fulluri = new Uri(DocLibFolderURL + "/" + subFolder.Url.Substring(subFolder.Url.LastIndexOf("/") + 1));
                        // Only entries that the library also reports as folder items are listed
                        // and recursed into.
                        if (isFolderPresent(fulluri.LocalPath.Substring(1), RootDocLibURL, DocLibraryID))
                        {
                            TraceLog.WriteLog(LogLevel.Information, "Add folder:" + subFolder.Url.Substring(subFolder.Url.LastIndexOf("/") + 1));
                            XmlElement xmlElt = xmlDoc.CreateElement("Folder");
                            XmlAttribute xmlAttr = xmlDoc.CreateAttribute("Label");
                            xmlAttr.Value = subFolder.Url.Substring(subFolder.Url.LastIndexOf("/") + 1);
                            xmlElt.Attributes.Append(xmlAttr);
                            TraceLog.WriteLog(LogLevel.Information, "Recurse into:" + DocLibFolderURL + "/" + xmlAttr.Value);
                            XmlDocument subXml = GetFolders(DocLibFolderURL + "/" + xmlAttr.Value, RootDocLibURL, DocLibraryID);
                            if (subXml != null)
                            {
                                xmlElt.AppendChild(xmlDoc.ImportNode(subXml.DocumentElement, true));
                            }
                            xmlDoc.DocumentElement.AppendChild(xmlElt);

                        }
                    }
                }
                return xmlDoc;
            }
            TraceLog.WriteLog(LogLevel.Information, "No subfolder found");
            return null;
        }

        private bool isFolderPresent(string folder, string RootURL, string DocLibraryID)
        {
            TraceLog.WriteLog(LogLevel.Information, "Start isFolderPresent");
            XmlNode query = null;

            XmlDocument xmlQueryDoc = new XmlDocument();
            XmlElement xmlBatchQuery = xmlQueryDoc.CreateElement("Query");
            xmlBatchQuery.InnerXml = "<Where><And><Eq><FieldRef Name=\"FileRef\" /><Value>" + SecurityElement.Escape(folder) + "</Value></Eq><Eq><FieldRef Name=\"FSObjType\" /><Value  Type=\"Integer\">1</Value></Eq></And></Where>";
            TraceLog.WriteLog(LogLevel.Verbose, "query:" + xmlBatchQuery.InnerXml);
            XmlNode xmlQueryOptions = xmlQueryDoc.CreateElement("QueryOptions");
            xmlQueryOptions.InnerXml = "<ViewAttributes Scope=\"RecursiveAll\" />";
            TraceLog.WriteLog(LogLevel.Verbose, "query option:" + xmlQueryOptions.InnerXml);

            // The empty view name and row limit are left for the service to decide.
            XmlNode xmlData = wsList.GetListItems(DocLibraryID, String.Empty, xmlBatchQuery, query, "", xmlQueryOptions, "");
            wsList.Dispose();
            TraceLog.WriteLog(LogLevel.Information, "End isFolderPresent");
            if (RunXPathQuery(xmlData, XpathListData).Item(0).Attributes["ItemCount"].Value.ToString() != "0")
                return true;
            return false;
        }

        #region Utilities function
        /// <summary>
        /// Each call cuts webURL at its last "/" and tries Lists.asmx there. Any failure, including
        /// authentication errors, moves on to the parent. When no "/" remains, Substring(0, -1)
        /// throws, the outer catch sets webURL to null, and the method returns "Not found".
        /// </summary>
        private string DiscoverService(ref string webURL, Lists wsList)
        {
            try
            {
                // Because webURL is passed by reference, each recursive level shortens the
                // caller's variable, so on success the caller holds the URL that worked.
                webURL = webURL.Substring(0, webURL.LastIndexOf("/"));
                try
                {
                    wsList.Url = webURL + "/_vti_bin/Lists.asmx";
                    wsList.GetListCollection();
                    return webURL;
                }
                catch
                {
                    return DiscoverService(ref webURL, wsList);
                }
            }
            catch
            {
                webURL = null;
                return "Not found";
            }
        }

        private XmlNodeList RunXPathQuery(XmlNode XmlNodeToQuery, string XPathQuery)
        {
            var queryDocument = new XmlDocument();
            queryDocument.LoadXml(XmlNodeToQuery.OuterXml);
            var mgr = new XmlNamespaceManager(queryDocument.NameTable);
            mgr.AddNamespace(SharePointNamespacePrefix, SharePointNamespaceURI);
            mgr.AddNamespace(ListItemsNamespacePrefix, ListItemsNamespaceURI);
            mgr.AddNamespace(PictureLibrariesNamespacePrefix, PictureLibrariesNamespaceURI);
            mgr.AddNamespace(WebPartsNamespacePrefix, WebPartsNamespaceURI);
            mgr.AddNamespace(DirectoryNamespacePrefix, DirectoryNamespaceURI);
            // The "rs" prefix is registered only here, so XpathListData works through this method
            // but not with the manager built inside Export.
            mgr.AddNamespace("rs", "urn:schemas-microsoft-com:rowset");
            return queryDocument.SelectNodes(XPathQuery, mgr);
        }

        private string UploadFile(string sourcePath, string destUrl)
        {
            Stream streamIn = null;
            try
            {
                Uri uri = new Uri(destUrl);

                streamIn = File.OpenRead(sourcePath);
                TraceLog.WriteLog(LogLevel.Verbose, "Open web request");
                WebRequest webRequest = WebRequest.Create(uri);
                TraceLog.WriteLog(LogLevel.Verbose, "PUT");
                webRequest.Method = "PUT";
                webRequest.Proxy = webProxy;
                webRequest.Timeout = Timeout.Infinite;
                webRequest.Credentials = CredentialCache.DefaultCredentials;

                Stream outStream = webRequest.GetRequestStream();
                string status = CopyStream(streamIn, outStream);
                // If the copy fails, the request is aborted so that a partial body is not sent as
                // a complete file.
                if (status != "success")
                {
                    TraceLog.WriteLog(LogLevel.Verbose, "Status" + status);
                    webRequest.Abort();
                    return status;
                }
                else
                {
                    outStream.Close();
                    // GetResponse throws a WebException for an HTTP error status, so a rejected
                    // PUT is returned as its message.
                    webRequest.GetResponse().Close();
                }
                return "success";
            }
            catch (WebException e)
            {
                return e.Message;
            }
            catch (Exception exp)
            {
                return exp.Message;
            }
            finally
            {
                // CopyStream has usually closed this stream already, and closing a FileStream a
                // second time has no effect.
                if (streamIn != null)
                    streamIn.Close();
            }
        }

        private string UploadFile2(string sourcePath, string destUrl)
        {
            try
            {
                Uri uri = new Uri(destUrl);
                Stream streamIn = File.OpenRead(sourcePath);
                var webRequest = (HttpWebRequest)WebRequest.Create(uri);
                webRequest.Method = "PUT";
                webRequest.Proxy = webProxy;
                webRequest.Timeout = Timeout.Infinite;
                webRequest.Credentials = CredentialCache.DefaultCredentials;
                webRequest.ProtocolVersion = HttpVersion.Version10;
                webRequest.KeepAlive = false;

                Stream outStream = webRequest.GetRequestStream();
                string status = CopyStream(streamIn, outStream);
                if (status != "success")
                    return status;
                else
                {
                    outStream.Close();
                    webRequest.GetResponse();
                }
                return "success";
            }
            catch (WebException e)
            {
                return e.Message;
            }
            catch (Exception exp)
            {
                return exp.Message;
            }
        }

        private string CopyStream(Stream inStream, Stream outStream)
        {
            try
            {
                byte[] buffer = new byte[1024];
                while (true)
                {
                    int bytesRead = inStream.Read(buffer, 0, buffer.Length);

                    if (bytesRead > 0)
                    {
                        outStream.Write(buffer, 0, bytesRead);
                    }
                    else
                    {
                        break;
                    }
                }
                inStream.Close();

                return "success";
            }
            catch (Exception exp)
            {
                return exp.Message;
            }
        }

        private WebProxy GetProxy(ProxyConfig prxCFG)
        {
            var prx = new WebProxy();
            if (prxCFG.ProxyAddressAndPort != "")
            {
                prx = new WebProxy(prxCFG.ProxyAddressAndPort, true);
                if (prxCFG.ProxyUseDefaultCredentials)
                    prx.UseDefaultCredentials = true;
                else
                {
                    if (prxCFG.ProxyDomainName != "")
                    {
                        prx.Credentials = new NetworkCredential(prxCFG.ProxyUserName, prxCFG.ProxyPassword, prxCFG.ProxyDomainName);
                    }
                    else
                        prx.Credentials = new NetworkCredential(prxCFG.ProxyUserName, prxCFG.ProxyPassword);
                }

                // This overrides the bypassOnLocal value passed to the constructor above, so local
                // addresses also go through the proxy.
                prx.BypassProxyOnLocal = false;
            }
            return prx;
        }
        #endregion
    }

    /// <summary>
    /// The culture is fixed to en-US when constructed, and the methods below read its
    /// DateTimeFormat and NumberFormat.
    /// </summary>
    public class UserCultureInfo : CultureInfo
    {
        /// <summary>
        /// Constructor for the UserCultureInfo class, based on the en-US culture.
        /// </summary>
        public UserCultureInfo()
            :
                base("en-US")
        {
        }

        /// <summary>
        /// Gets the short date and time pattern of the culture. If the short time pattern
        /// is empty and the time is forced, " HH:mm" is appended to the short date pattern.
        /// </summary>
        /// <param name="IsTimeForced">Boolean value used to force show time pattern</param>
        /// <returns>date and time pattern based on culture info.</returns>
        public string GetEditFormatDatePattern(bool IsTimeForced)
        {
            // Trim removes the joining space when a pattern is empty. For date pattern d/M/yyyy
            // and an empty time pattern without forcing, the result is just d/M/yyyy.
            if (IsTimeForced && this.DateTimeFormat.ShortTimePattern == String.Empty)
                return this.DateTimeFormat.ShortDatePattern + " HH:mm";
            else
                return (this.DateTimeFormat.ShortDatePattern + " " + this.DateTimeFormat.ShortTimePattern).Trim();
        }

        /// <summary>
        /// Gets the long date and time pattern of the culture. If the long time pattern
        /// is empty and the time is forced, " HH:mm" is appended to the long date pattern.
        /// </summary>
        /// <param name="IsTimeForced">Boolean value used to force show time pattern</param>
        /// <returns>date and time pattern based on culture info.</returns>
        public string GetUserFormatDatePattern(bool IsTimeForced)
        {
            if (IsTimeForced && this.DateTimeFormat.LongTimePattern == String.Empty)
                return this.DateTimeFormat.LongDatePattern + " HH:mm";
            else
                return (this.DateTimeFormat.LongDatePattern + " " + this.DateTimeFormat.LongTimePattern).Trim();
        }

        /// <summary>
        /// Gets the short time pattern of the culture, or "HH:mm" if it is empty.
        /// </summary>
        /// <returns>time pattern based on culture info.</returns>
        public string GetEditFormatTimePattern()
        {
            // An empty short time pattern falls back to a 24-hour hours:minutes pattern.
            if (this.DateTimeFormat.ShortTimePattern == String.Empty)
                return "HH:mm";
            else
                return this.DateTimeFormat.ShortTimePattern;
        }

        /// <summary>
        /// Gets the long time pattern of the culture, or "HH:mm" if it is empty.
        /// </summary>
        /// <returns>time pattern based on culture info.</returns>
        public string GetUserFormatTimePattern()
        {
            // An empty long time pattern falls back to the same 24-hour default as the short form.
            if (this.DateTimeFormat.LongTimePattern == String.Empty)
                return "HH:mm";
            else
                return this.DateTimeFormat.LongTimePattern;
        }

        /// <summary>
        /// Gets a money pattern built from the culture's currency decimal separator
        /// and currency decimal digits.
        /// </summary>
        /// <returns>regular expression.</returns>
        public string GetEditFormatMoneyPattern()
        {
            // With separator "." and 2 digits this gives "\d+(\.\d{1,2})?". The separator is
            // escaped.
            return "\\d+(" + Regex.Escape(this.NumberFormat.CurrencyDecimalSeparator) +
                                "\\d{1," + this.NumberFormat.CurrencyDecimalDigits.ToString()
                   + "})?";
        }

        /// <summary>
        /// Gets a Number pattern of digits only.
        /// </summary>
        /// <returns>regular expression.</returns>
        public string GetEditFormatNumericPattern()
        {
            // The pattern is not anchored, so a search in "a12" still matches "12" unless the
            // caller adds anchors, and the same holds for the money pattern.
            return "\\d+";
        }
    }
}
