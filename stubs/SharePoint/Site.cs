// Stand-in SharePoint site data (see Program.cs): the lists and content types of the site
// definition XML, and every item of the site (ID, FileRef, FSObjType, ContentType, Modified and
// field values) in items.xml of the store folder, rewritten after each change. Uploaded files and
// folders are kept in the store folder under their server-relative paths.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace SharePointStandIn
{
    class Site
    {
        public const string SharePointNamespace = "http://schemas.microsoft.com/sharepoint/soap/";
        const string RowsetNamespace = "urn:schemas-microsoft-com:rowset";
        const string RowNamespace = "#RowsetSchema";

        // The site's server-relative path without its trailing slash, e.g. "/sites/demo".
        public readonly string SitePath;
        readonly XmlDocument definition = new XmlDocument();
        readonly XmlDocument items = new XmlDocument();
        readonly string store;

        public Site(string sitePath, string definitionFile, string storeFolder)
        {
            SitePath = sitePath;
            store = storeFolder;
            definition.Load(definitionFile);
            Directory.CreateDirectory(store);
            if (File.Exists(ItemsFile))
                items.Load(ItemsFile);
            else
                items.LoadXml("<Items/>");
        }

        string ItemsFile
        {
            get { return Path.Combine(store, "items.xml"); }
        }

        public void Call(string method, XmlDocument request, XmlWriter writer)
        {
            writer.WriteStartElement(method.Substring(method.IndexOf('.') + 1) + "Result", SharePointNamespace);
            switch (method)
            {
                case "Lists.GetListCollection":
                    writer.WriteStartElement("Lists", SharePointNamespace);
                    foreach (XmlElement list in definition.SelectNodes("/Site/List"))
                        WriteList(writer, list);
                    writer.WriteEndElement();
                    break;
                case "Lists.GetList":
                    // Only the attributes of the definition's List element are written, with
                    // RootFolder made server-relative. SharePoint's GetList also returns the
                    // list's field schema.
                    WriteList(writer, List(Param(request, "listName")));
                    break;
                case "Lists.GetListContentTypes":
                    writer.WriteStartElement("ContentTypes", SharePointNamespace);
                    foreach (XmlElement contentType in List(Param(request, "listName")).SelectNodes("ContentType"))
                    {
                        writer.WriteStartElement("ContentType", SharePointNamespace);
                        writer.WriteAttributeString("ID", contentType.GetAttribute("ID"));
                        writer.WriteAttributeString("Name", contentType.GetAttribute("Name"));
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                    break;
                case "Lists.GetListContentType":
                    WriteElement(writer, ContentType(List(Param(request, "listName")), Param(request, "contentTypeId")));
                    break;
                case "Lists.GetListItems":
                    WriteItems(writer, request);
                    break;
                case "Lists.UpdateListItems":
                    Update(writer, request);
                    break;
                case "Lists.CheckInFile":
                    // Only checks that the file item exists and leaves it unchanged. SharePoint
                    // checks the file in, using the comment and check-in type sent with the
                    // request.
                    if (Item(Relative(Param(request, "pageUrl")), "0") == null)
                        throw new ArgumentException("File '" + Param(request, "pageUrl") + "' does not exist.");
                    writer.WriteString("true");
                    break;
                case "SiteData.EnumerateFolder":
                    EnumerateFolder(writer, Relative(Param(request, "strFolderUrl")));
                    break;
                default:
                    throw new ArgumentException("Unknown method '" + method + "'.");
            }
            writer.WriteEndElement();
        }

        static string Param(XmlDocument request, string name)
        {
            XmlNode node = request.SelectSingleNode("//*[local-name()='" + name + "']");
            return node == null ? "" : node.InnerText;
        }

        XmlElement List(string listName)
        {
            foreach (XmlElement list in definition.SelectNodes("/Site/List"))
            {
                if (string.Equals(list.GetAttribute("ID").Trim('{', '}'), listName.Trim('{', '}'), StringComparison.OrdinalIgnoreCase)
                    || list.GetAttribute("Title") == listName)
                    return list;
            }
            throw new ArgumentException("List '" + listName + "' does not exist.");
        }

        XmlElement ContentType(XmlElement list, string contentTypeId)
        {
            XmlElement contentType = list.SelectNodes("ContentType").Cast<XmlElement>().FirstOrDefault(c => c.GetAttribute("ID") == contentTypeId);
            if (contentType == null)
                throw new ArgumentException("Content type '" + contentTypeId + "' does not exist in list '" + list.GetAttribute("Title") + "'.");
            return contentType;
        }

        // The list's root folder, server-relative without a leading slash, as all paths here are.
        string RootFolder(XmlElement list)
        {
            return (SitePath + "/" + list.GetAttribute("RootFolder")).TrimStart('/');
        }

        // A URL or server-relative path as a server-relative path without a leading slash.
        static string Relative(string url)
        {
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.Scheme.StartsWith("http"))
                url = Uri.UnescapeDataString(uri.AbsolutePath);
            return url.Trim('/');
        }

        static string Parent(string path)
        {
            return path.Substring(0, Math.Max(path.LastIndexOf('/'), 0));
        }

        // The list whose root folder holds the path, or null.
        XmlElement ListOf(string path)
        {
            return definition.SelectNodes("/Site/List").Cast<XmlElement>()
                .FirstOrDefault(l => path == RootFolder(l) || path.StartsWith(RootFolder(l) + "/"));
        }

        IEnumerable<XmlElement> ItemsOf(XmlElement list)
        {
            return items.DocumentElement.ChildNodes.Cast<XmlElement>().Where(i => i.GetAttribute("List") == list.GetAttribute("ID"));
        }

        // The item at the path, of the given FSObjType ("0" file, "1" folder), or null.
        XmlElement Item(string path, string objectType)
        {
            return items.DocumentElement.ChildNodes.Cast<XmlElement>()
                .FirstOrDefault(i => i.GetAttribute("FileRef") == path && i.GetAttribute("FSObjType") == objectType);
        }

        bool FolderExists(string path)
        {
            XmlElement list = ListOf(path);
            return list != null && (path == RootFolder(list) || Item(path, "1") != null);
        }

        void WriteList(XmlWriter writer, XmlElement list)
        {
            writer.WriteStartElement("List", SharePointNamespace);
            foreach (XmlAttribute attribute in list.Attributes)
                writer.WriteAttributeString(attribute.Name, attribute.Name == "RootFolder" ? "/" + RootFolder(list) : attribute.Value);
            writer.WriteEndElement();
        }

        static void WriteElement(XmlWriter writer, XmlElement element)
        {
            writer.WriteStartElement(element.LocalName, SharePointNamespace);
            foreach (XmlAttribute attribute in element.Attributes)
                writer.WriteAttributeString(attribute.Name, attribute.Value);
            foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>())
                WriteElement(writer, child);
            writer.WriteEndElement();
        }

        /// <summary>
        /// GetListItems: the items below the list root, or below QueryOptions' Folder (relative to
        /// the root), that meet the query's Where condition. Scope RecursiveAll gives files and
        /// folders at any depth, Recursive files only, and no scope the folder's direct children.
        /// </summary>
        void WriteItems(XmlWriter writer, XmlDocument request)
        {
            XmlElement list = List(Param(request, "listName"));
            string folder = RootFolder(list);
            XmlNode folderOption = request.SelectSingleNode("//*[local-name()='QueryOptions']/*[local-name()='Folder']");
            if (folderOption != null && folderOption.InnerText.Trim('/') != "")
                folder += "/" + folderOption.InnerText.Trim('/');
            XmlElement view = (XmlElement)request.SelectSingleNode("//*[local-name()='QueryOptions']/*[local-name()='ViewAttributes']");
            string scope = view == null ? "" : view.GetAttribute("Scope");
            XmlElement where = (XmlElement)request.SelectSingleNode("//*[local-name()='Where']");
            Func<XmlElement, bool> condition = where == null ? (i => true) : Condition(where);

            // The rowLimit, viewFields and paging parameters are never read, so every matching
            // item is returned with all its stored attributes. SharePoint limits rows and columns
            // by those parameters.
            List<XmlElement> rows = ItemsOf(list).Where(i =>
                (scope == "" ? Parent(i.GetAttribute("FileRef")) == folder : i.GetAttribute("FileRef").StartsWith(folder + "/"))
                && (scope != "Recursive" || i.GetAttribute("FSObjType") == "0") && condition(i)).ToList();

            writer.WriteStartElement("listitems", SharePointNamespace);
            writer.WriteAttributeString("xmlns", "rs", null, RowsetNamespace);
            writer.WriteAttributeString("xmlns", "z", null, RowNamespace);
            writer.WriteStartElement("rs", "data", RowsetNamespace);
            writer.WriteAttributeString("ItemCount", rows.Count.ToString());
            foreach (XmlElement row in rows)
            {
                writer.WriteStartElement("z", "row", RowNamespace);
                foreach (XmlAttribute attribute in row.Attributes)
                {
                    if (attribute.Name != "List")
                        writer.WriteAttributeString("ows_" + attribute.Name, attribute.Value);
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// A CAML condition as a test of an item: Where holds one condition, And two, and Eq
        /// compares a field with a value. Any other shape is refused as an invalid query.
        /// </summary>
        static Func<XmlElement, bool> Condition(XmlElement element)
        {
            List<XmlElement> children = element.ChildNodes.OfType<XmlElement>().ToList();
            // Only Where, And and Eq are understood, and Eq compares the stored text exactly.
            // SharePoint's CAML also has Or, Neq, Lt, Gt, Contains and others, and compares values
            // by the type given on Value.
            if (element.LocalName == "Eq")
            {
                string name = ((XmlElement)element.SelectSingleNode("*[local-name()='FieldRef']")).GetAttribute("Name");
                string value = element.SelectSingleNode("*[local-name()='Value']").InnerText;
                return i => i.GetAttribute(name) == value;
            }
            if (element.LocalName == "Where" && children.Count == 1)
                return Condition(children[0]);
            if (element.LocalName == "And" && children.Count == 2)
            {
                Func<XmlElement, bool> first = Condition(children[0]), second = Condition(children[1]);
                return i => first(i) && second(i);
            }
            throw new ArgumentException("Invalid query: " + element.LocalName + " holds " + children.Count + " conditions.");
        }

        /// <summary>
        /// UpdateListItems: each Update method of the batch names its item by the ID field and sets
        /// the other fields; a method whose item or a field name is unknown changes nothing and
        /// gets an error code.
        /// </summary>
        void Update(XmlWriter writer, XmlDocument request)
        {
            XmlElement list = List(Param(request, "listName"));
            HashSet<string> fieldNames = new HashSet<string>(list.SelectNodes("ContentType/Fields/Field/@Name").Cast<XmlNode>().Select(n => n.Value));
            writer.WriteStartElement("Results", SharePointNamespace);
            // The Batch's OnError attribute is not read, so every method in the batch runs.
            // SharePoint stops at the first failing method when OnError is Return.
            foreach (XmlElement method in request.SelectNodes("//*[local-name()='Batch']/*[local-name()='Method']"))
            {
                List<XmlElement> fields = method.SelectNodes("*[local-name()='Field']").Cast<XmlElement>().ToList();
                XmlElement idField = fields.FirstOrDefault(f => f.GetAttribute("Name") == "ID");
                XmlElement item = ItemsOf(list).FirstOrDefault(i => idField != null && i.GetAttribute("ID") == idField.InnerText);
                XmlElement unknown = fields.FirstOrDefault(f => f.GetAttribute("Name") != "ID" && f.GetAttribute("Name") != "FileRef" && !fieldNames.Contains(f.GetAttribute("Name")));
                string error = null;
                // Only the Update command is carried out. SharePoint's UpdateListItems also
                // accepts New and Delete.
                if (method.GetAttribute("Cmd") != "Update")
                    error = "0x80070057 Command '" + method.GetAttribute("Cmd") + "' is not supported.";
                else if (item == null)
                    error = "0x81020016 Item does not exist. It may have been deleted by another user.";
                else if (unknown != null)
                    error = "0x80070057 Field '" + unknown.GetAttribute("Name") + "' does not exist in the list.";
                else
                {
                    foreach (XmlElement field in fields.Where(f => f.GetAttribute("Name") != "ID" && f.GetAttribute("Name") != "FileRef"))
                        item.SetAttribute(field.GetAttribute("Name"), field.InnerText);
                    item.SetAttribute("Modified", Now());
                }
                // A Result holds only the ID, ErrorCode and, on failure, ErrorText. SharePoint
                // also returns the changed item as a z:row.
                writer.WriteStartElement("Result", SharePointNamespace);
                writer.WriteAttributeString("ID", method.GetAttribute("ID") + "," + method.GetAttribute("Cmd"));
                writer.WriteElementString("ErrorCode", SharePointNamespace, error == null ? "0x00000000" : error.Substring(0, 10));
                if (error != null)
                    writer.WriteElementString("ErrorText", SharePointNamespace, error.Substring(11));
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            items.Save(ItemsFile);
        }

        /// <summary>
        /// EnumerateFolder: the folder's direct sub folders and files, with site-relative URLs.
        /// </summary>
        void EnumerateFolder(XmlWriter writer, string folder)
        {
            if (!FolderExists(folder))
                throw new ArgumentException("Folder '" + folder + "' does not exist.");
            // The result is 0; the vUrls out parameter follows it, and Call closes that element.
            writer.WriteString("0");
            writer.WriteEndElement();
            writer.WriteStartElement("vUrls", SharePointNamespace);
            foreach (XmlElement item in ItemsOf(ListOf(folder)).Where(i => Parent(i.GetAttribute("FileRef")) == folder))
            {
                writer.WriteStartElement("_sFPUrl", SharePointNamespace);
                writer.WriteElementString("Url", SharePointNamespace, item.GetAttribute("FileRef").Substring(SitePath.TrimStart('/').Length).TrimStart('/'));
                writer.WriteElementString("LastModified", SharePointNamespace, item.GetAttribute("Modified"));
                writer.WriteElementString("IsFolder", SharePointNamespace, item.GetAttribute("FSObjType") == "1" ? "true" : "false");
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// PUT of a file: 409 when its folder doesn't exist; otherwise the file is stored and its
        /// item made with the next ID and the list's first content type (or kept, if it exists).
        /// </summary>
        public int Put(string path, Stream content)
        {
            string fileRef = path.Trim('/');
            if (!FolderExists(Parent(fileRef)) || Item(fileRef, "1") != null)
                return 409;
            XmlElement item = Item(fileRef, "0") ?? NewItem(fileRef, "0", ((XmlElement)ListOf(fileRef).SelectSingleNode("ContentType")).GetAttribute("Name"));
            using (FileStream file = File.Create(Path.Combine(store, fileRef)))
                content.CopyTo(file);
            item.SetAttribute("Modified", Now());
            items.Save(ItemsFile);
            return 201;
        }

        /// <summary>
        /// MKCOL: 409 when the parent folder doesn't exist, 405 when the path is taken.
        /// </summary>
        public int MakeFolder(string path)
        {
            string folder = path.Trim('/');
            if (!FolderExists(Parent(folder)))
                return 409;
            if (FolderExists(folder) || Item(folder, "0") != null)
                return 405;
            NewItem(folder, "1", "Folder");
            Directory.CreateDirectory(Path.Combine(store, folder));
            items.Save(ItemsFile);
            return 201;
        }

        XmlElement NewItem(string fileRef, string objectType, string contentType)
        {
            XmlElement list = ListOf(fileRef);
            Directory.CreateDirectory(Path.Combine(store, RootFolder(list)));
            XmlElement item = items.CreateElement("Item");
            item.SetAttribute("List", list.GetAttribute("ID"));
            item.SetAttribute("ID", (ItemsOf(list).Select(i => int.Parse(i.GetAttribute("ID"))).DefaultIfEmpty(0).Max() + 1).ToString());
            item.SetAttribute("FileRef", fileRef);
            item.SetAttribute("FSObjType", objectType);
            item.SetAttribute("ContentType", contentType);
            item.SetAttribute("Modified", Now());
            items.DocumentElement.AppendChild(item);
            return item;
        }

        static string Now()
        {
            return XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc);
        }
    }
}
