// Stand-in for a SharePoint site, so that KL_EXPORT_SP can run here: an HttpListener serving one
// site's Lists.asmx and SiteData.asmx methods that ListUtils calls (SOAP 1.1), and HTTP PUT and
// MKCOL. Every answer is computed from the site definition XML and the items kept in the store
// folder (see Site.cs).
// Usage: SharePointStandIn.exe <site URL on 127.0.0.1> <site definition XML> <store folder>
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;

namespace SharePointStandIn
{
    class Program
    {
        const string SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";

        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("Usage: SharePointStandIn.exe <site URL> <site definition XML> <store folder>");
                return 2;
            }
            Uri siteUrl = new Uri(args[0]);
            Site site = new Site(siteUrl.AbsolutePath.TrimEnd('/'), args[1], args[2]);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(siteUrl.GetLeftPart(UriPartial.Authority) + "/");
            listener.Start();
            Console.WriteLine("Listening on " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Handle(site, context);
                context.Response.Close();
            }
        }

        static void Handle(Site site, HttpListenerContext context)
        {
            string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
            switch (context.Request.HttpMethod)
            {
                case "POST":
                    // Lists.asmx asked below or above the site answers 404, so that a client walks
                    // up from a longer URL to the site.
                    if (path == site.SitePath + "/_vti_bin/Lists.asmx")
                        Soap(site, "Lists", context);
                    else if (path == site.SitePath + "/_vti_bin/SiteData.asmx")
                        Soap(site, "SiteData", context);
                    else
                        context.Response.StatusCode = 404;
                    break;
                case "PUT":
                    context.Response.StatusCode = site.Put(path, context.Request.InputStream);
                    break;
                case "MKCOL":
                    context.Response.StatusCode = site.MakeFolder(path);
                    break;
                default:
                    context.Response.StatusCode = 405;
                    break;
            }
        }

        /// <summary>
        /// Answers one SOAP call with its Response element, or with a SOAP fault and status 500 when
        /// the method, a list or a content type is unknown.
        /// </summary>
        static void Soap(Site site, string service, HttpListenerContext context)
        {
            string action = (context.Request.Headers["SOAPAction"] ?? "").Trim('"');
            string method = action.Substring(action.LastIndexOf('/') + 1);
            string body;
            try
            {
                XmlDocument request = new XmlDocument();
                request.Load(context.Request.InputStream);
                StringBuilder response = new StringBuilder();
                using (XmlWriter writer = XmlWriter.Create(response, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    writer.WriteStartElement(method + "Response", Site.SharePointNamespace);
                    site.Call(service + "." + method, request, writer);
                    writer.WriteEndElement();
                }
                body = response.ToString();
            }
            catch (Exception e)
            {
                context.Response.StatusCode = 500;
                body = "<soap:Fault><faultcode>soap:Server</faultcode><faultstring>" + SecurityElement.Escape(e.Message) + "</faultstring></soap:Fault>";
            }
            byte[] bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" + SoapNamespace
                + "\"><soap:Body>" + body + "</soap:Body></soap:Envelope>");
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
