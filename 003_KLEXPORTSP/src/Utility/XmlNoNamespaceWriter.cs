using System.IO;
using System.Xml;

namespace KL_EXPORT_SP.Utility
{
    /// <summary>
    /// An XmlTextWriter that writes every element and attribute without its namespace prefix and
    /// drops the xmlns attributes, so the output carries no namespace.
    /// </summary>
    class XmlNoNamespaceWriter : XmlTextWriter
    {
        private bool skipAttribute = false;

        public XmlNoNamespaceWriter(TextWriter writer)
            : base(writer)
        {
        }

        public override void WriteStartElement(string prefix, string localName, string ns)
        {
            base.WriteStartElement(null, localName, null);
        }

        public override void WriteStartAttribute(string prefix, string localName, string ns)
        {
            // xmlns and xmlns:prefix declarations are skipped together with their values.
            if (prefix == "xmlns" || localName == "xmlns")
            {
                skipAttribute = true;
                return;
            }
            base.WriteStartAttribute(null, localName, null);
        }

        public override void WriteString(string text)
        {
            if (!skipAttribute)
                base.WriteString(text);
        }

        public override void WriteEndAttribute()
        {
            if (!skipAttribute)
                base.WriteEndAttribute();
            skipAttribute = false;
        }
    }
}
