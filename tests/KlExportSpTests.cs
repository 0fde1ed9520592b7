/*
 * Runs the KL_EXPORT_SP program end to end against a SharePointStandIn process that each test
 * starts in its constructor and kills in Dispose, so no test sees another test's items or files.
 * Each test writes a request through Run, which adds the site URL and the error, log, output and
 * keep-alive paths under the test's own folder. It then checks the exit code and reads back the
 * output file, the error file, the log, or the items.xml and uploaded files that the served site
 * keeps in the store folder. For this program an exit code of 1 means success and 0 means failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs KL_EXPORT_SP against the SharePoint stand-in, started for each test on a free loopback
    /// port with its own store folder.
    /// </summary>
    public class KlExportSpTests : IDisposable
    {
        const string Exe = "003_KLEXPORTSP/bin/Debug/net48/KL_EXPORT_SP.exe";
        /// <summary>
        /// A complete XML element, not a bare value, so tests can append it straight into a
        /// request.
        /// </summary>
        const string Library = "<LibraryID>{6A9B2C10-4D3E-4F5A-8B7C-1D2E3F4A5B6C}</LibraryID>";
        const string Document = "0x0101008A4C2B6E1D3F4A5B9C7E2D1F0A3B4C5D";
        /// <summary>
        /// A fresh random temp folder per test instance; xUnit builds a new instance for every
        /// test, so each test gets its own folder.
        /// </summary>
        readonly string dir = ProgramRunner.NewFolder();
        readonly string url;
        readonly Process standIn;

        public KlExportSpTests()
        {
            // Binding to port 0 makes the system pick a free port, which is read back and freed
            // again so the SharePointStandIn process can listen on it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/sites/demo/";
            listener.Stop();
            // Arguments are the site URL, the quoted site.xml path from the repository and the
            // store folder where items and uploaded files are written.
            standIn = ProgramRunner.Start("stubs/SharePoint/bin/Debug/net48/SharePointStandIn.exe", url + " \""
                + Path.Combine(ProgramRunner.Root, "stubs/SharePoint/site.xml") + "\" " + dir + "/store", null, null);
            // Blocks until the process writes its first output line, so no test request is sent
            // before that point.
            standIn.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            standIn.Kill();
        }

        /// <summary>
        /// Rewrites request.xml in the test folder on each call and returns the program's exit
        /// code, so several runs in one test each see their own request.
        /// </summary>
        int Run(string elements, string logLevel = "3", bool keepAlive = true)
        {
            string request = Path.Combine(dir, "request.xml");
            // The given elements come first, so that they win over the defaults after them.
            File.WriteAllText(request, "<Request>" + elements + "<Url>" + url + "</Url><ErrorFile>" + dir + "/errors.xml</ErrorFile><LogFile>"
                + dir + "/log.txt</LogFile><LogLevel>" + logLevel + "</LogLevel><OutputFile>" + dir + "/out.xml</OutputFile>"
                + (keepAlive ? "<KeepAliveFile>" + dir + "/alive.txt</KeepAliveFile>" : "") + "</Request>");
            return ProgramRunner.Run(Exe, request, null, null);
        }

        XmlDocument Load(string path)
        {
            XmlDocument xml = new XmlDocument();
            xml.Load(Path.Combine(dir, path));
            return xml;
        }

        string[] Values(string path, string xpath)
        {
            // Meant for XPaths that select attribute nodes, whose Value is the attribute text,
            // returned in document order.
            return Load(path).SelectNodes(xpath).Cast<XmlNode>().Select(n => n.Value).ToArray();
        }

        [Fact]
        public void GetLibrariesListsVisibleDocumentLibraries()
        {
            Assert.Equal(1, Run("<Action>GetLibraries</Action>"));
            Assert.Equal(new[] { "Documents" }, Values("out.xml", "/Libraries/Library/@Title"));
        }

        [Fact]
        public void GetContentTypesLeavesOutFolder()
        {
            Assert.Equal(1, Run("<Action>GetContentTypes</Action>" + Library));
            Assert.Equal(new[] { Document }, Values("out.xml", "/ContentTypes/ContentType/@ID"));
        }

        [Fact]
        public void GetFieldsKeepsWritableFieldsOfAllowedTypesWithoutNamespace()
        {
            Assert.Equal(1, Run("<Action>GetFields</Action>" + Library + "<ContentTypeID>" + Document + "</ContentTypeID>"));
            Assert.Equal(new[] { "Title", "Amount", "DocDate", "Approved", "Kind" }, Values("out.xml", "/Fields/Field/@Name"));
            // Checks the attribute names and their order on the first field only.
            Assert.Equal(new[] { "ID", "Name", "DisplayName", "Type", "Required" }, Load("out.xml").SelectSingleNode("/Fields/Field")
                .Attributes.Cast<XmlAttribute>().Select(a => a.Name));
            Assert.DoesNotContain("xmlns", File.ReadAllText(Path.Combine(dir, "out.xml")));
        }

        [Fact]
        public void CreateFolderMakesEachMissingFolderOnce()
        {
            Assert.Equal(1, Run("<Action>CreateFolder</Action>" + Library + "<Folder>a/b</Folder>"));
            // The second identical run must still succeed, and the store must still hold exactly
            // the two items from the first run, so existing folders are not created again.
            Assert.Equal(1, Run("<Action>CreateFolder</Action>" + Library + "<Folder>a/b</Folder>"));
            // Item FileRef values carry no leading slash and sit under the library's "Shared
            // Documents" folder.
            Assert.Equal(new[] { "sites/demo/Shared Documents/a", "sites/demo/Shared Documents/a/b" }, Values("store/items.xml", "/Items/Item/@FileRef"));
        }

        [Fact]
        public void GetFoldersGivesTheFolderTree()
        {
            Run("<Action>CreateFolder</Action>" + Library + "<Folder>a/b</Folder>");
            Run("<Action>CreateFolder</Action>" + Library + "<Folder>c</Folder>");
            Assert.Equal(1, Run("<Action>GetFolders</Action>" + Library));
            // Only top-level folders are listed here; "b" appears nested inside the Folders
            // element of "a".
            Assert.Equal(new[] { "a", "c" }, Values("out.xml", "/Folders/Folder/@Label"));
            Assert.Equal(new[] { "b" }, Values("out.xml", "/Folders/Folder[@Label='a']/Folders/Folder/@Label"));
        }

        [Fact]
        public void ExportFileUploadsEachDocumentAndRecordsItsStatus()
        {
            File.WriteAllText(Path.Combine(dir, "report.pdf"), "report");
            File.WriteAllText(Path.Combine(dir, "invoice.pdf"), "invoice");
            string attributes = " siteURL=\"" + url + "\" libraryID=\"{6A9B2C10-4D3E-4F5A-8B7C-1D2E3F4A5B6C}\" contentTypeID=\"" + Document + "\"";
            // Five documents: an unknown field Colour, one with no file, one whose file does not
            // exist, one at the library root and one in folder "c".
            File.WriteAllText(Path.Combine(dir, "export.xml"), "<Documents>"
                + "<Document" + attributes + " folder=\"c/d\" file=\"" + dir + "/report.pdf\"><Field Name=\"Title\">Report</Field><Field Name=\"Amount\">12.5</Field><Field Name=\"Colour\">red</Field></Document>"
                + "<Document" + attributes + " folder=\"c\"><Field Name=\"Title\">No file</Field></Document>"
                + "<Document" + attributes + " folder=\"c\" file=\"" + dir + "/missing.pdf\"/>"
                + "<Document" + attributes + " folder=\"\" file=\"" + dir + "/invoice.pdf\"><Field Name=\"Title\">Invoice</Field></Document>"
                // A third upload waits for a connection that an earlier one left open.
                + "<Document" + attributes + " folder=\"c\" file=\"" + dir + "/invoice.pdf\"><Field Name=\"Title\">Third</Field></Document></Documents>");

            Assert.Equal(1, Run("<Action>ExportFile</Action>" + Library + "<ContentTypeID>" + Document + "</ContentTypeID><ExportFile>" + dir + "/export.xml</ExportFile>"));

            XmlDocument errors = Load("errors.xml");
            // One Status per document in input order; a Status with no child element maps to "",
            // so the expected list reads Warning for Colour, Error for the missing and the
            // nonexistent file, and nothing for the two clean uploads.
            Assert.Equal(new[] { "Warning", "Error", "Error", "", "" }, errors.SelectNodes("/Logs/Status").Cast<XmlNode>().Select(s => s.FirstChild == null ? "" : s.FirstChild.Name));
            Assert.Equal("Field 'Colour' does not exist in content type:'Document'", errors.SelectSingleNode("/Logs/Status/Warning/@Description").Value);
            XmlElement report = (XmlElement)Load("store/items.xml").SelectSingleNode("/Items/Item[@FileRef='sites/demo/Shared Documents/c/d/report.pdf']");
            // Joining with "|" checks four attributes at once; the empty last part shows Colour
            // was dropped while Title and Amount were stored, giving "Document|Report|12.5|".
            Assert.Equal("Document|Report|12.5|", report.GetAttribute("ContentType") + "|" + report.GetAttribute("Title") + "|" + report.GetAttribute("Amount") + "|" + report.GetAttribute("Colour"));
            Assert.Equal("report", File.ReadAllText(Path.Combine(dir, "store/sites/demo/Shared Documents/c/d/report.pdf")));
            Assert.Equal(new[] { "Invoice" }, Values("store/items.xml", "/Items/Item[@FileRef='sites/demo/Shared Documents/invoice.pdf']/@Title"));
            // The same invoice.pdf uploaded to two folders yields two items, each with the title
            // from its own Document element.
            Assert.Equal(new[] { "Third" }, Values("store/items.xml", "/Items/Item[@FileRef='sites/demo/Shared Documents/c/invoice.pdf']/@Title"));
        }

        [Theory]
        [InlineData("<Action>GetLibraries</Action><OutputFile></OutputFile>", "Parameter OutputFile is missing")]
        [InlineData("<Action>GetFolders</Action>", "Parameter LibraryID is missing")]
        [InlineData("<Action>GetFields</Action>" + Library, "Parameter ContentTypeID is missing")]
        [InlineData("<Action>Nothing</Action>", "Unknown action 'Nothing' not found.")]
        [InlineData("<Action>GetLibraries</Action><Url>http://127.0.0.1:9/sites/none/</Url>", "could not connect to url:'http://127.0.0.1:9/sites/none/'")]
        public void FailedRequestEndsWith0AndReason(string elements, string reason)
        {
            Assert.Equal(0, Run(elements));
            Assert.Equal(reason, Load("errors.xml").SelectSingleNode("/Logs/Error/@Description").Value);
        }

        [Fact]
        public void MissingKeepAliveFileEndsWith0()
        {
            // Log level 1 and no keep-alive element; the reason is expected in the log file rather
            // than in the error file.
            Assert.Equal(0, Run("<Action>GetLibraries</Action>", "1", false));
            Assert.Contains("Error Could not open the Keep Alive file !", File.ReadAllText(Path.Combine(dir, "log.txt")));
        }

        [Fact]
        public void LogAtInformationLevelHasNoVerboseLine()
        {
            Assert.Equal(1, Run("<Action>GetLibraries</Action>", "2"));
            string[] lines = File.ReadAllLines(Path.Combine(dir, "log.txt"));
            // At level 2 Information lines are written but no line containing "Verbose".
            Assert.Contains(lines, l => l.Contains(" Information URL is: " + url));
            Assert.DoesNotContain(lines, l => l.Contains("Verbose"));
        }
    }
}
