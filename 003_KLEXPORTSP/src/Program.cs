/*
 * Runs one export request read from an XML file named by the RequestFile command-line argument,
 * and returns 1 on success or 0 on any failure. It reads each field of the request, opens a log,
 * points Console output at the KeepAliveFile, and creates a fresh error file through XMLError. It
 * then branches on Action: four actions query a site through ListUtils and write the resulting XML
 * to OutputFile, CREATEFOLDER calls ListUtils.CreateFolder, and EXPORTFILE sends every Document
 * element of ExportFile through ListUtils.Export. Every exit after the redirection goes through
 * RestoreStdOut, so Console output returns to its original writer and the keep-alive writer is
 * closed.
 */
using System;
using KL_EXPORT_SP.Utility;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using KL_EXPORT_SP.Properties;
using kl_export_the.Utility;

namespace KL_EXPORT_SP
{
    /// <summary>
    /// Entry point class; all of its state lives in locals of Main, which the two helpers below
    /// receive as arguments.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Returns 0 on every early exit, every validation failure and every caught top-level
        /// exception, and returns 1 only when the chosen action ends normally.
        /// </summary>
        static int Main(string[] args)
        {
            StreamWriter op_KeepAlive;
            // Stays null until Console.Out is saved just before redirection, so a RestoreStdOut
            // call made earlier would leave the console untouched.
            TextWriter oldStdOut=null;
            Arguments CommandLine = new Arguments(args);
            // Written before any redirection, so this value still goes to the process's original
            // console.
            Console.WriteLine(CommandLine["RequestFile"]);
            KeepAlive.Alive();
            string RequestFile = CommandLine["RequestFile"];
            // The error file path is only known from inside the request, so a missing request file
            // is reported on the console alone and no error XML is written.
            if (!File.Exists(RequestFile))
            {
                Console.WriteLine("Request file not found: '" + RequestFile + "'");
                return 0;
            }
            // Proxy values come from application settings, and each is converted with a fallback:
            // an empty string for text and false for default credentials.
            ProxyConfig pc = new ProxyConfig();
            pc.ProxyAddressAndPort = Conversion.ToString(Settings.Default.WebProxyAddressAndPort, "");
            pc.ProxyUseDefaultCredentials = Conversion.ToBoolean(Settings.Default.WebProxyUseDefaultCredentials, false);
            pc.ProxyUserName = Conversion.ToString(Settings.Default.WebProxyUserName, "");
            pc.ProxyPassword = Conversion.ToString(Settings.Default.WebProxyPassword, "");
            pc.ProxyDomainName = Conversion.ToString(Settings.Default.WebProxyDomainName, "");
            RequestXML request = new RequestXML();
            // No resolver is set, so the reader does not fetch external resources named in the
            // request file; whitespace-only nodes are dropped while loading.
            XmlTextReader xmlReader = new XmlTextReader(RequestFile);
            xmlReader.WhitespaceHandling = WhitespaceHandling.None;
            xmlReader.XmlResolver = null;
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(xmlReader);
            xmlReader.Close();
            // Each field falls back to an empty string when its element is absent (see
            // GetNodeValue), which is why the checks below compare against "".
            request.Action = Program.GetNodeValue(xmlDoc, "/Request/Action");
            request.ErrorFile = Program.GetNodeValue(xmlDoc, "/Request/ErrorFile");
            request.OutputFile = Program.GetNodeValue(xmlDoc, "/Request/OutputFile");
            request.Url = Program.GetNodeValue(xmlDoc, "/Request/Url");
            request.LibraryID = Program.GetNodeValue(xmlDoc, "/Request/LibraryID");
            request.ContentTypeID = Program.GetNodeValue(xmlDoc, "/Request/ContentTypeID");
            request.Folder = Program.GetNodeValue(xmlDoc, "/Request/Folder");
            request.LogFile = Program.GetNodeValue(xmlDoc, "/Request/LogFile");
            // The text is converted to an int with 0 as the fallback, and that number is then cast
            // to the LogLevel enum.
            request.LogLevel = Conversion.ToInt32(Program.GetNodeValue(xmlDoc, "/Request/LogLevel"), 0);
            request.ExportFile = Program.GetNodeValue(xmlDoc, "/Request/ExportFile");
            // The redirected console file comes from the KeepAliveFile element, even though the
            // property is named StdOutFile.
            request.StdOutFile = Program.GetNodeValue(xmlDoc, "/Request/KeepAliveFile");

            Log log = new Log(request.LogFile, (LogLevel)request.LogLevel);
            // Purge runs before anything else is logged for this run.
            log.Purge();

            try
            {
                // AutoFlush pushes each Console write through to the file at once rather than
                // holding it until the writer closes.
                op_KeepAlive = new StreamWriter(request.StdOutFile);
                op_KeepAlive.AutoFlush = true;
            }
            catch
            {
                Console.WriteLine("Could not open the Keep Alive file !");
                log.WriteLog(LogLevel.Error, "Could not open the Keep Alive file !");
                return 0;
            }
            // The original writer must be saved before SetOut so RestoreStdOut can put it back;
            // from here on, Console.WriteLine calls, including the one inside
            // XMLError.AppendError, go to the keep-alive file.
            oldStdOut = Console.Out;

            Console.SetOut(op_KeepAlive);
            KeepAlive.Alive();

            log.StartChrono();

            string URL = request.Url;
            if (!URL.EndsWith("/"))
                URL += "/";
            request.Url = URL;

            log.WriteLog(LogLevel.Information, "URL is: " + request.Url);
            log.WriteLog(LogLevel.Information, "Set error file to:" + request.ErrorFile);
            log.WriteLog(LogLevel.Information, "Set output file to:" + request.OutputFile);
            // The constructor deletes and recreates the error file, so it has to run before any
            // AppendError or AddStatus call of this run.
            XMLError errors = new XMLError(request.ErrorFile);

            // Action, Url and ErrorFile are needed by every action; the other parameters are
            // checked per action inside the switch.
            if ((request.Action == "") || (request.Url == "/") || (request.ErrorFile == ""))
            {
                errors.AppendError(XMLError.errorType.Error, "0", "Required parameters are missing");
                log.StopChrono();
                RestoreStdOut(op_KeepAlive, oldStdOut);
                return 0;
            }

            log.WriteLog(LogLevel.Information, "Start action=" + request.Action);
            // Comparison is case-insensitive because the action is upper-cased; any value not
            // matched falls to the default branch and fails.
            switch (request.Action.ToUpper())
            {
                case "GETLIBRARIES":

                    if (request.OutputFile == "")
                    {
                        log.WriteLog(LogLevel.Error, "Parameter OutputFile is missing");
                        errors.AppendError(XMLError.errorType.Error, "0", "Parameter OutputFile is missing");
                        RestoreStdOut(op_KeepAlive, oldStdOut);
                        return 0;
                    }

                    try
                    {
                        // URL and request.Url hold the same normalised string at this point, so
                        // branches that pass either one pass the same value.
                        ListUtils lu = new ListUtils(URL, pc, log,errors);
                        KeepAlive.Alive();
                        log.WriteLog(LogLevel.Verbose, "Start GetLibrarires");
                        XmlDocument xmlOut = lu.GetLibrarires();
                        log.WriteLog(LogLevel.Verbose, "End GetLibrarires");
                        log.WriteLog(LogLevel.Verbose, "Delete old output file");
                        // File.Delete does not throw when the file does not exist, so the first
                        // run with a new OutputFile works the same way.
                        File.Delete(request.OutputFile);
                        log.WriteLog(LogLevel.Verbose, "Save to output file");
                        xmlOut.Save(request.OutputFile);

                    }
                    catch (Exception ex)
                    {
                        log.WriteLog(LogLevel.Error, ex.Message);
                        errors.AppendError(XMLError.errorType.Error, "0", ex.Message);
                        log.StopChrono();
                        RestoreStdOut(op_KeepAlive, oldStdOut);
                        return 0;
                    }

                    break;
                case "GETCONTENTTYPES":
                    if (request.OutputFile == "")
                    {
                        log.WriteLog(LogLevel.Error, "Parameter OutputFile is missing");
                        errors.AppendError(XMLError.errorType.Error, "0", "Parameter OutputFile is missing");
                        log.StopChrono();
                        RestoreStdOut(op_KeepAlive, oldStdOut);
                        return 0;
                    }

                    if (request.LibraryID == "")
                    {
                        log.WriteLog(LogLevel.Error, "Parameter LibraryID is missing");
                        errors.AppendError(XMLError.errorType.Error, "0", "Parameter LibraryID is missing");
                        log.StopChrono();
                        RestoreStdOut(op_KeepAlive, oldStdOut);
                        return 0;
                    }

                    try
                    {
                        // GETCONTENTTYPES needs both OutputFile and LibraryID, and they are
                        // checked before any request is sent.
                        ListUtils lu = new ListUtils(request.Url, pc, log,errors);
                        KeepAlive.Alive();
                        log.WriteLog(LogLevel.Verbose, "Get contenttype for library:" + request.LibraryID);
                        XmlDocument xmlOut = lu.GetContentTypes(request.LibraryID);
                        log.WriteLog(LogLevel.Verbose, "Delete old output file");
                        File.Delete(request.OutputFile);
                        log.WriteLog(LogLevel.Verbose, "Create output file");
                        xmlOut.Save(request.OutputFile);

                    }
                    catch (Exception ex)
                    {
                        log.WriteLog(LogLevel.Error, ex.Message);
                        errors.AppendError(XMLError.errorType.Error, "0", ex.Message);
                        RestoreStdOut(op_KeepAlive, oldStdOut);
                        return 0;
                    }

                    break;

                case "GETFIELDS":
                    if (request.OutputFile == "")
                    {
                        log.WriteLog(LogLevel.Error, "Parameter OutputFile is missing");
                        errors.AppendError(XMLError.errorType.Error, "0", "Parameter OutputFile is missing");
                        log.StopChrono();
                        RestoreStdOut(op_KeepAlive, oldStdOut);
                        return 0;
                    }

                    if (request.LibraryID == "")
                    {
                        log.WriteLog(LogLevel.Error, "Parameter LibraryID is missing");
                        errors.AppendError(XMLError.errorType.Error, "0", "Parameter LibraryID is missing");
                        log.StopChrono();
                        RestoreStdOut(op_KeepAlive, oldStdOut);
                        return 0;
                    }

                    if (request.ContentTypeID == "")
                    {
                        log.WriteLog(LogLevel.Error, "Parameter ContentTypeID is missing");
                        errors.AppendError(XMLError.errorType.Error, "0", "Parameter ContentTypeID is missing");
                        log.StopChrono();
                        RestoreStdOut(op_KeepAlive, oldStdOut);
                        return 0;
                    }

                    try
                    {
                        ListUtils lu = new ListUtils(request.Url, pc, log,errors);
                        KeepAlive.Alive();
                        log.WriteLog(LogLevel.Verbose, "Get fields for library " + request.LibraryID + " coentent type:" + request.ContentTypeID);
                        // GETFIELDS also needs ContentTypeID; the result is re-serialised below
                        // before it is saved.
                        XmlDocument xmlOut = lu.GetFields(request.LibraryID, request.ContentTypeID);
                        log.WriteLog(LogLevel.Verbose, "Delete old output file");
                        File.Delete(request.OutputFile);
                        log.WriteLog(LogLevel.Verbose, "Create output file");
                        // Serialises the XmlDocument into a StringWriter through
                        // XmlNoNamespaceWriter; a StringWriter is UTF-16, so the text carries a
                        // utf-16 declaration.
                        XmlSerializer ser = new XmlSerializer(xmlOut.GetType());
                        StringWriter sw = new StringWriter();
                        XmlNoNamespaceWriter textWriter = new XmlNoNamespaceWriter(sw);
                        ser.Serialize(textWriter, xmlOut);
                        textWriter.Flush();
                        // Replacing the declaration text before reloading makes the saved file
                        // declare UTF-8 instead of utf-16; the replacement only matches the exact
                        // form xml version="1.0" encoding="utf-16".
                        xmlOut.LoadXml(sw.ToString().Replace("xml version=\"1.0\" encoding=\"utf-16\"", "xml version=\"1.0\" encoding=\"UTF-8\""));
                        textWriter.Close();

                        xmlOut.Save(request.OutputFile);

                    }
                    catch (Exception ex)
                    {
                        log.WriteLog(LogLevel.Error, ex.Message);
                        errors.AppendError(XMLError.errorType.Error, "0", ex.Message);
                        RestoreStdOut(op_KeepAlive, oldStdOut);
                        return 0;
                    }

                    break;
                case "GETFOLDERS":

                    if (request.OutputFile == "")
                    {
                        log.WriteLog(LogLevel.Error, "Parameter OutputFile is missing");
                        errors.AppendError(XMLError.errorType.Error, "0", "Parameter OutputFile is missing");
                        log.StopChrono();
                        RestoreStdOut(op_KeepAlive, oldStdOut);
                        return 0;
                    }

                    if (request.LibraryID == "")
                    {
                        log.WriteLog(LogLevel.Error, "Parameter LibraryID is missing");
                        errors.AppendError(XMLError.errorType.Error, "0", "Parameter LibraryID is missing");
                        log.StopChrono();
                        RestoreStdOut(op_KeepAlive, oldStdOut);
                        return 0;
                    }

                    try
                    {
                        ListUtils lu = new ListUtils(URL, pc, log,errors);
                        KeepAlive.Alive();
                        log.WriteLog(LogLevel.Verbose, "Start GetListURL for library:" + request.LibraryID);
                        // The library ID is first resolved to a list URL, and that URL is passed
                        // twice to GetFolders together with the library ID.
                        string listURL = lu.GetListURL(request.LibraryID);
                        log.WriteLog(LogLevel.Verbose, "Start GetFolders for URL:" + listURL);
                        XmlDocument xmlOut = lu.GetFolders(listURL, listURL, request.LibraryID);
                        log.WriteLog(LogLevel.Verbose, "Delete old output file");
                        File.Delete(request.OutputFile);
                        log.WriteLog(LogLevel.Verbose, "Create output file");
                        xmlOut.Save(request.OutputFile);

                    }
                    catch (Exception ex)
                    {
                        log.WriteLog(LogLevel.Error, ex.Message);
                        errors.AppendError(XMLError.errorType.Error, "0", ex.Message);
                        log.StopChrono();
                        RestoreStdOut(op_KeepAlive, oldStdOut);
                        return 0;
                    }

                    break;

                case "CREATEFOLDER":

                    // CREATEFOLDER checks no parameters of its own, and LibraryID and Folder go to
                    // CreateFolder as read, possibly empty.
                    try
                    {
                        ListUtils lu = new ListUtils(URL, pc, log,errors);
                        KeepAlive.Alive();
                        log.WriteLog(LogLevel.Verbose, "Start CreateFolder " + URL + " for LibraryID:" + request.LibraryID);

                        lu.CreateFolder(request.LibraryID, request.Folder);

                    }
                    catch (Exception ex)
                    {
                        log.WriteLog(LogLevel.Error, ex.Message);
                        errors.AppendError(XMLError.errorType.Error, "0", ex.Message);
                        log.StopChrono();
                        RestoreStdOut(op_KeepAlive, oldStdOut);
                        return 0;
                    }

                    break;

                case "EXPORTFILE":
                    try
                    {
                        // These request-level values are required even though the loop below takes
                        // each document's library and content type from its own attributes.
                        if (request.ExportFile == "")
                        {
                            log.WriteLog(LogLevel.Error, "Parameter ExportFile is missing");
                            errors.AppendError(XMLError.errorType.Error, "0", "Parameter ExportFile is missing");
                            log.StopChrono();
                            RestoreStdOut(op_KeepAlive, oldStdOut);
                            return 0;
                        }

                        if (request.LibraryID == "")
                        {
                            log.WriteLog(LogLevel.Error, "Parameter LibraryID is missing");
                            errors.AppendError(XMLError.errorType.Error, "0", "Parameter LibraryID is missing");
                            log.StopChrono();
                            RestoreStdOut(op_KeepAlive, oldStdOut);
                            return 0;
                        }

                        if (request.ContentTypeID == "")
                        {
                            log.WriteLog(LogLevel.Error, "Parameter ContentTypeID is missing");
                            errors.AppendError(XMLError.errorType.Error, "0", "Parameter ContentTypeID is missing");
                            log.StopChrono();
                            RestoreStdOut(op_KeepAlive, oldStdOut);
                            return 0;
                        }
                        log.WriteLog(LogLevel.Information, "Start Read XML");
                        XmlDocument xmlDocs = new XmlDocument();
                        // Clearing the resolver keeps the export file from pulling in external
                        // resources while it loads.
                        xmlDocs.XmlResolver = null;
                        log.WriteLog(LogLevel.Verbose, "Export from:" + request.ExportFile);
                        xmlDocs.Load(request.ExportFile);
                        log.WriteLog(LogLevel.Verbose, request.ExportFile + " Loaded.");
                        // Matches Document elements at any depth below the root, and processes
                        // them in document order.
                        XmlNodeList Docs = xmlDocs.GetElementsByTagName("Document");
                        log.WriteLog(LogLevel.Verbose, "Process each documents");
                        foreach (XmlNode Doc in Docs)
                        {
                            // CreateStatus appends a new Status element to the error file, and
                            // every AddStatus call for this document then lands inside it; it has
                            // to come first for each document.
                            errors.CreateStatus();
                            KeepAlive.Alive();
                            ExportDocument Document = new ExportDocument();
                            if (Doc.Attributes["folder"] != null)
                                Document.FolderURL = Doc.Attributes["folder"].Value;
                            if (Doc.Attributes["file"] != null)
                                Document.LocalFile = Doc.Attributes["file"].Value;
                            if (Doc.Attributes["libraryID"] != null)
                                Document.LibraryID = Doc.Attributes["libraryID"].Value;
                            if (Doc.Attributes["contentTypeID"] != null)
                                Document.ContentTypeID = Doc.Attributes["contentTypeID"].Value;
                            if (Doc.Attributes["siteURL"] != null)
                                Document.SiteURL = Doc.Attributes["siteURL"].Value;
                            // The document's own element, with all its attributes and children,
                            // becomes a standalone XmlDocument that Export receives.
                            Document.xmlDoc.LoadXml(Doc.OuterXml);
                            log.WriteLog(LogLevel.Verbose, "Site=" + Document.SiteURL);
                            log.WriteLog(LogLevel.Verbose, "File to import=" + Document.LocalFile);
                            log.WriteLog(LogLevel.Verbose, "URL to import=" + Document.FolderURL);
                            log.WriteLog(LogLevel.Verbose, "LibraryID to import=" + Document.LibraryID);
                            log.WriteLog(LogLevel.Verbose, "ContentTypeID to import=" + Document.ContentTypeID);

                            // A document missing siteURL, file, libraryID or contentTypeID, or
                            // whose local file is absent, is logged, noted in its Status element
                            // and skipped; the loop carries on with the next one.
                            if (Document.SiteURL == "")
                            {
                                log.WriteLog(LogLevel.Error, "Site URL not Specified (Skip the document) into:" + Doc.OuterXml.ToString());
                                errors.AddStatus("Error", "Site URL not Specified(Skip the document) into:" + Doc.InnerText.ToString());
                                continue;
                            }

                            if (Document.LocalFile == "")
                            {
                                log.WriteLog(LogLevel.Error, "file attribute not found (Skip the document) into:" + Doc.OuterXml.ToString());
                                errors.AddStatus("Error", "file attribute not found (Skip the document) into:" + Doc.InnerText.ToString());
                                continue;
                            }
                            if (Document.LibraryID == "")
                            {
                                log.WriteLog(LogLevel.Error, "LibraryID attribute not found (Skip the document) into:" + Doc.OuterXml.ToString());
                                errors.AddStatus("Error", "LibraryID attribute not found (Skip the document) into:" + Doc.InnerText.ToString());
                                continue;
                            }
                            if (Document.ContentTypeID == "")
                            {
                                log.WriteLog(LogLevel.Error, "ContentTypeID attribute not found (Skip the document) into:" + Doc.OuterXml.ToString());
                                errors.AddStatus("Error", "ContentTypeID attribute not found (Skip the document) into:" + Doc.InnerText.ToString());
                                continue;
                            }
                            if (!File.Exists(Document.LocalFile))
                            {
                                log.WriteLog(LogLevel.Error, "File not found " + Document.LocalFile);
                                errors.AddStatus("Error", "File not found " + Document.LocalFile);
                                continue;
                            }


                            try
                            {
                                // Each document opens its own ListUtils against its own siteURL,
                                // not against the request Url.
                                ListUtils lu = new ListUtils(Document.SiteURL, pc, log,errors);
                                KeepAlive.Alive();
                                log.WriteLog(LogLevel.Information, "Start file" + Document.LocalFile);

                                KeepAlive.Alive();
                                lu.Export(Document);
                                log.WriteLog(LogLevel.Information, "End file" + Document.LocalFile);
                                log.WriteLog(LogLevel.Information, "--------------------------------");
                            }
                            catch (Exception ex)
                            {
                                // A failure on one document is logged with its stack trace and
                                // recorded in that document's Status, and the loop continues, so
                                // the run can still end with 1.
                                KeepAlive.Alive();
                                log.WriteLog(LogLevel.Error, ex.Message + " " + ex.StackTrace.ToString());
                                log.WriteLog(LogLevel.Information, "--------------------------------");
                                errors.AddStatus("Error", ex.Message);
                            }

                        }

                    }
                    catch (Exception ex)
                    {
                        // Reached for failures outside the per-document handler, such as
                        // ExportFile failing to load; this branch records an empty error code
                        // where the other branches use "0".
                        log.WriteLog(LogLevel.Error, ex.Message);
                        errors.AppendError(XMLError.errorType.Error, "", ex.Message);
                        log.StopChrono();
                        RestoreStdOut(op_KeepAlive, oldStdOut);
                        return 0;
                    }

                    break;

                default:
                    // An unrecognised action is written to both the log and the error file before
                    // returning 0.
                    log.WriteLog(LogLevel.Error, "Unknown action '" + request.Action + "' not found.");
                    errors.AppendError(XMLError.errorType.Error, "0", "Unknown action '" + request.Action + "' not found.");
                    log.StopChrono();
                    RestoreStdOut(op_KeepAlive, oldStdOut);
                    return 0;
            }


            // Only this path returns 1: the chosen action ran to completion, whether or not
            // individual EXPORTFILE documents were skipped or failed.
            log.WriteLog(LogLevel.Information, "End with success");
            log.StopChrono();
            RestoreStdOut(op_KeepAlive, oldStdOut);
            return 1;
        }

        /// <summary>
        /// Returns the text of the first node matching the path, or "" when no node matches,
        /// because SelectSingleNode then yields null and the resulting exception is caught; an
        /// invalid path is swallowed the same way.
        /// </summary>
        private static string GetNodeValue(XmlDocument xmlDoc, string xpath)
        {
            try
            {
                return xmlDoc.SelectSingleNode(xpath).InnerText;
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Puts the saved writer back before closing the keep-alive writer, so later Console writes
        /// never target a closed writer; with a null backup it does nothing and leaves the new
        /// writer open.
        /// </summary>
        private static void RestoreStdOut(TextWriter swNewStdOut, TextWriter bkpStdOut)
        {
            if (bkpStdOut != null)
            {
                Console.SetOut(bkpStdOut);
                swNewStdOut.Close();
            }
        }
    }
}
