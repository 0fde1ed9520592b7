/*
 * Keeps an XML error and status report in a file: the constructor starts it fresh with a Logs
 * root, and each method then loads, edits and saves the whole file. The path is the only state
 * kept, so every call sees whatever is on disk. AppendError adds a dated entry under the root,
 * while AddStatus nests an entry under the root's last child, which CreateStatus makes a new
 * Status element.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
namespace KL_EXPORT_SP.Utility
{
    class XMLError
    {
        private string pPath = "";
        /// <summary>
        /// Holds the element names used for entries; the string passed as the error type becomes
        /// the XML element name.
        /// </summary>
        public struct errorType
        {
            public const string Error = "Error";
             public const string Warning = "Warning";
        }

        /// <summary>
        /// The old file is deleted and a failure is ignored; a new file with an empty Logs root is
        /// written only if no file remains, so an undeletable file is kept and added to.
        /// </summary>
        public XMLError(string path)
        {
            pPath = path;

            XmlDocument xmlDoc = new XmlDocument();

            try
            {
                if (File.Exists(pPath))
                    File.Delete(pPath);
            }
            catch
            {

            }
            if (!File.Exists(pPath))
            {
                XmlTextWriter textWriter = new XmlTextWriter(pPath, System.Text.Encoding.UTF8);
                textWriter.Formatting = Formatting.Indented;
                textWriter.WriteProcessingInstruction("xml", "version='1.0' encoding='UTF-8'");
                textWriter.WriteStartElement("Logs");
                textWriter.Close();
            }

        }

        public void CreateStatus()
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(this.pPath);
            XmlElement statusElement = xmlDoc.CreateElement("Status");
            // Placed after the current last child, the new Status becomes the last child of the
            // root, and AddStatus writes into it.
            xmlDoc.DocumentElement.InsertAfter(statusElement, xmlDoc.DocumentElement.LastChild);
            xmlDoc.Save(pPath);
            xmlDoc = null;
        }

        public void AddStatus(string errorType, string ErrorDescription)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(this.pPath);
            XmlElement errorElement = xmlDoc.CreateElement(errorType.ToString());
            XmlAttribute DescriptionAtt = xmlDoc.CreateAttribute("Description");
            DescriptionAtt.Value = ErrorDescription;
            errorElement.Attributes.Append(DescriptionAtt);
            // Goes under whatever the root's last child is, so a preceding CreateStatus decides
            // which Status element receives the entry.
            xmlDoc.DocumentElement.LastChild.AppendChild(errorElement);
            xmlDoc.Save(this.pPath);
            xmlDoc = null;
        }

        public void AppendError(string errorType, string ErrorCode, string ErrorDescription)
        {
            XmlDocument xmlDoc = new XmlDocument();

            xmlDoc.Load(this.pPath);
            // Also echoed to Console, which Main has redirected to the keep-alive file by this
            // point.
            Console.WriteLine(errorType.ToString() + ":" + ErrorDescription);
            XmlElement errorElement = xmlDoc.CreateElement(errorType.ToString());
            XmlAttribute dateAtt = xmlDoc.CreateAttribute("date");
            // Timestamp in year-month-day, 24-hour form, in local time.
            dateAtt.Value = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            errorElement.Attributes.Append(dateAtt);
            XmlAttribute DescriptionAtt = xmlDoc.CreateAttribute("Description");
            DescriptionAtt.Value = ErrorDescription;
            errorElement.Attributes.Append(DescriptionAtt);
            xmlDoc.DocumentElement.InsertAfter(errorElement, xmlDoc.DocumentElement.LastChild);
            xmlDoc.Save(pPath);
            xmlDoc = null;

        }


    }
}
