/*
 * Runs the kl_export_the program against a per-test store folder whose path Run hands over through
 * an environment variable. The constructor seeds that folder with the repository's categories.xml,
 * and exports land as numbered folders under store/documents, each with an index.xml and the
 * archived files. Export builds a document-structure file naming two PDFs plus the given fields
 * and returns the request elements that point at it. For this program exit code 0 means success, 1
 * a missing request file, 3 a missing keep-alive file and 5 a failed action.
 */
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace Tests
{
    public class KlExportTheTests
    {
        const string Exe = "002_klexportthe/bin/Debug/net48/kl_export_the.exe";
        readonly string dir = ProgramRunner.NewFolder();
        readonly string store;

        public KlExportTheTests()
        {
            store = Path.Combine(dir, "store");
            Directory.CreateDirectory(store);
            // Copying the categories makes every test start with the same categories and no
            // documents folder.
            File.Copy(Path.Combine(ProgramRunner.Root, "stubs/Therefore.API/store/categories.xml"), Path.Combine(store, "categories.xml"));
        }

        int Run(string elements, bool keepAlive = true)
        {
            string request = Path.Combine(dir, "request.xml");
            // Here the error and keep-alive elements come before the given elements, the reverse
            // of the KL_EXPORT_SP tests.
            File.WriteAllText(request, "<Request><ErrorFile>" + dir + "/errors.xml</ErrorFile>"
                + (keepAlive ? "<KeepAliveFile>" + dir + "/alive.txt</KeepAliveFile>" : "") + elements + "</Request>");
            return ProgramRunner.Run(Exe, request, "THEREFORE_STORE", store);
        }

        /// <summary>
        /// Returns "" when the error file has no Error element, so tests can assert that a run
        /// reported nothing.
        /// </summary>
        string Error()
        {
            XmlDocument errors = new XmlDocument();
            errors.Load(Path.Combine(dir, "errors.xml"));
            XmlElement error = (XmlElement)errors.SelectSingleNode("/Errors/Error");
            return error == null ? "" : error.GetAttribute("Description");
        }

        XmlDocument Load(string path)
        {
            XmlDocument xml = new XmlDocument();
            xml.Load(Path.Combine(dir, path));
            return xml;
        }

        /// <summary>
        /// Writes files whose contents are "first" and "second" so tests can tell which one was
        /// archived where.
        /// </summary>
        string Export(bool oneDocPerFile, string fields)
        {
            File.WriteAllText(Path.Combine(dir, "inv-001.pdf"), "first");
            File.WriteAllText(Path.Combine(dir, "inv-002.pdf"), "second");
            File.WriteAllText(Path.Combine(dir, "structure.xml"), "<Document><File path=\"" + dir + "/inv-001.pdf\"/><File path=\""
                + dir + "/inv-002.pdf\"/>" + fields + "</Document>");
            return "<Action>Export</Action><CategoryID>1</CategoryID><DocTitleFieldID>1</DocTitleFieldID><DocStructure>" + dir
                + "/structure.xml</DocStructure><OneDocPerFile>" + oneDocPerFile + "</OneDocPerFile>";
        }

        /// <summary>
        /// Gives fields 2 to 5 but not field 1, the DocTitleFieldID, whose value then comes from
        /// each file name, as the export test shows with "inv-001".
        /// </summary>
        const string AllFields = "<Field ID=\"2\">42</Field><Field ID=\"3\">2024-01-31</Field><Field ID=\"4\">12.5</Field><Field ID=\"5\">true</Field>";

        string Index(int document, int field)
        {
            // Reads the text of the Field whose No attribute equals the field number in document
            // folder N, for example Index(2, 1) reads store/documents/2/index.xml.
            return Load("store/documents/" + document + "/index.xml").SelectSingleNode("/Document/Field[@No='" + field + "']").InnerText;
        }

        [Fact]
        public void GetCategoriesWritesEveryCategory()
        {
            Assert.Equal(0, Run("<Action>GetCategories</Action><OutputFile>" + dir + "/out.xml</OutputFile>"));
            Assert.Equal("", Error());
            Assert.Equal(new[] { "1:Invoices", "2:Contracts" }, Load("out.xml").SelectNodes("/Categories/Category").Cast<XmlElement>()
                .Select(c => c.GetAttribute("ID") + ":" + c.GetAttribute("Name")));
        }

        [Fact]
        public void GetFieldsLeavesOutListItems()
        {
            Assert.Equal(0, Run("<Action>GetFields</Action><CategoryID>1</CategoryID><OutputFile>" + dir + "/out.xml</OutputFile>"));
            Assert.Equal(new[] { "1:Title:False:ThereText", "2:Invoice number:True:ThereInteger", "3:Invoice date:False:ThereTimestamp",
                "4:Amount:False:ThereDecimal", "5:Paid:False:ThereBoolean" }, Load("out.xml").SelectNodes("/Fields/Field").Cast<XmlElement>()
                .Select(f => f.GetAttribute("ID") + ":" + f.GetAttribute("Name") + ":" + f.GetAttribute("Required") + ":" + f.GetAttribute("Type")));
        }

        [Fact]
        public void ExportArchivesOneDocumentPerFile()
        {
            Assert.Equal(0, Run(Export(true, AllFields)));
            Assert.Equal("", Error());
            Assert.Equal(2, Directory.GetDirectories(Path.Combine(store, "documents")).Length);
            Assert.Equal("second", File.ReadAllText(Path.Combine(store, "documents/2/inv-002.pdf")));
            // Traced through the index: the title is the file name without extension, the date
            // gains a midnight time part, and "true" is stored as "1".
            Assert.Equal(new[] { "inv-001", "42", "2024-01-31T00:00:00", "12.5", "1" }, Enumerable.Range(1, 5).Select(f => Index(1, f)));
            Assert.Equal("inv-002", Index(2, 1));
        }

        [Fact]
        public void ExportArchivesAllFilesInOneDocument()
        {
            // Field 1 is given explicitly here, so the single document's title is that text
            // instead of a file name.
            Assert.Equal(0, Run(Export(false, AllFields + "<Field ID=\"1\">Invoices of May</Field>")));
            Assert.Single(Directory.GetDirectories(Path.Combine(store, "documents")));
            Assert.Equal(new[] { "inv-001.pdf", "inv-002.pdf" }, Load("store/documents/1/index.xml").SelectNodes("/Document/Stream/@Name")
                .Cast<XmlNode>().Select(n => n.Value));
            Assert.Equal("Invoices of May", Index(1, 1));
        }

        [Fact]
        public void MissingRequestFileEndsWithCode1()
        {
            // The request path does not exist, so the run ends with 1 before any error file is
            // written.
            Assert.Equal(1, ProgramRunner.Run(Exe, dir + "/none.xml", "THEREFORE_STORE", store));
        }

        [Fact]
        public void MissingKeepAliveFileEndsWithCode3()
        {
            Assert.Equal(3, Run("<Action>GetCategories</Action><OutputFile>" + dir + "/out.xml</OutputFile>", false));
            Assert.Equal("Could not open the Keep Alive file !", Error());
        }

        [Theory]
        [InlineData("<Action>Archive</Action>", "Unknown action requested.")]
        [InlineData("<Action>GetFields</Action><CategoryID>one</CategoryID>", "Invalid category ID (one).")]
        [InlineData("<Action>GetFields</Action><CategoryID>9</CategoryID>", "Unable to load Therefore category (9).")]
        public void FailedActionEndsWithCode5AndReason(string elements, string reason)
        {
            Assert.Equal(5, Run(elements));
            Assert.Contains(reason, Error());
        }

        [Theory]
        [InlineData(true, "<Field ID=\"2\">forty-two</Field>", "2/2 file(s) could not be exported - Unable to format index value for : Invoice number.")]
        [InlineData(false, "<Field ID=\"4\">12.5</Field>", "The mandatory field 'Invoice number' has no value.")]
        public void FailedExportEndsWithCode5AndReason(bool oneDocPerFile, string fields, string reason)
        {
            Assert.Equal(5, Run(Export(oneDocPerFile, fields)));
            Assert.Contains(reason, Error());
            // Passes when the documents folder is absent or empty, so a failed export leaves no
            // archived document behind.
            Assert.False(Directory.Exists(Path.Combine(store, "documents")) && Directory.GetDirectories(Path.Combine(store, "documents")).Any());
        }
    }
}
