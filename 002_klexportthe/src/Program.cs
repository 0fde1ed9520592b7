/*
 * Runs one request described in an XML file named by the -RequestFile argument, and reports back
 * through exit codes and files. Main reads the action, file paths and IDs from the request and
 * sends console output to the keep-alive file. It then writes an empty error file and asks the
 * connector for categories, for a category's fields, or for a document export. Category and field
 * lists go to the output file as XML, and any failure is written to the error file as a
 * description. Exit codes run from 0 for success to 5, one per failing stage.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using KL_COMMON_SHARP_VERSION;
using kl_export_the.Utility;

namespace kl_export_the
{	
	internal class Program
	{
		[STAThread]
		static int Main(string[] args)
		{
			// retrieve arguments
			string sRequestFile = "";
			string sAction = "";
			string sErrorFile = "";
			string sDocStructure = "";
			string sOutputFile = "";
			string sCategoryID = "";
			string sDocTitleFieldID = "";
			bool bOneDocPerFile = true;
			string sKeepAliveFile = "";

			// Holds the context reported if an action fails; each action sets it before the call
			// it guards, so the catch below can name what was being attempted.
			string sExceptionReason = "Generic error";

			StreamWriter swNewStdOut = null;
			TextWriter bkpStdOut = null;

			Arguments arguments = new Arguments(args);

			// The dictionary looks up argument names case-insensitively; if the argument is absent
			// the value is null, File.Exists returns false and the run ends with code 1.
			sRequestFile = arguments["RequestFile"];

			if (!File.Exists(sRequestFile))
			{
				Console.WriteLine("Request file not found: '" + sRequestFile + "'");
				return 1;
			}

			// parse request file
			try
			{
				XmlTextReader reader = new XmlTextReader(sRequestFile);
				reader.WhitespaceHandling = WhitespaceHandling.None;
				// With no resolver, external DTDs and entities referenced by the request are not
				// fetched.
				reader.XmlResolver = null;
				XmlDocument xmlDoc = new XmlDocument();

				xmlDoc.Load(reader);
				// Missing elements come back as empty strings, so every later setting is a
				// non-null string even when the request omits it.
				sAction = GetNodeValue(xmlDoc, "/Request/Action");
				sErrorFile = GetNodeValue(xmlDoc, "/Request/ErrorFile");
				sDocStructure = GetNodeValue(xmlDoc, "/Request/DocStructure");
				sOutputFile = GetNodeValue(xmlDoc, "/Request/OutputFile");
				sKeepAliveFile = GetNodeValue(xmlDoc, "/Request/KeepAliveFile");
				sCategoryID = GetNodeValue(xmlDoc, "/Request/CategoryID");
				sDocTitleFieldID = GetNodeValue(xmlDoc, "/Request/DocTitleFieldID");
				GetNodeValue(xmlDoc, "/Request/DocumentID");
				// true is passed as the fallback, so a missing or unreadable OneDocPerFile keeps
				// one document per file.
				bOneDocPerFile = Conversion.ToBoolean(GetNodeValue(xmlDoc, "/Request/OneDocPerFile"), true);
				reader.Close();
			}
			catch
			{
				// request file not valid
				if (sErrorFile != string.Empty)
				{
					// ErrorFile is only known if it was read before the failure; an error while
					// writing the error file is swallowed so that exit code 2 still reaches the
					// caller.
					try 
					{
						CreateErrorFile(sErrorFile, "Could not parse the request file.");
					}
					catch 
					{
					}
				}
				Console.WriteLine("Could not parse the request file !");
				return 2;
			}

			// open keep alive file
			try
			{
				// An empty or unwritable KeepAlive path makes the constructor throw and ends the
				// run with code 3; AutoFlush pushes each write to disk at once rather than on
				// close.
				swNewStdOut = new StreamWriter(sKeepAliveFile);
				swNewStdOut.AutoFlush = true;
			}
			catch
			{
				// unable to open keep alive file
				if (sErrorFile != string.Empty)
				{
					try 
					{
						CreateErrorFile(sErrorFile, "Could not open the Keep Alive file !");
					}
					catch 
					{
					}
				}
				Console.WriteLine("Could not open the Keep Alive file !");
				return 3;
			}
			// The original writer is kept so RestoreStdOut can put it back, and from here on
			// Console output lands in the keep-alive file; the empty error file written next is
			// the success form, and any later failure replaces it because CreateErrorFile deletes
			// the file first.
			bkpStdOut = Console.Out;
			// redirect the console stdout
			Console.SetOut(swNewStdOut);

			// signe that we are alive !
			KeepAlive.Alive();

			// create output error file
			CreateErrorFile(sErrorFile, "");

			KeepAlive.Alive();

			// create our therefore connector
			ThereforeConnector tConnector = null;

			// If the connector cannot be created, console output is restored and the run ends with
			// code 4.
			try
			{
				tConnector = new ThereforeConnector();
			}
			catch
			{
				// unable to instantiate connector
				CreateErrorFile(sErrorFile, "Unable to instanciate Therefore API");
				RestoreStdOut(swNewStdOut, bkpStdOut);
				return 4;
			}

			KeepAlive.Alive();

			// run the requested action
			try
			{
				// The action is matched case-insensitively, so "GetFields" and "getfields" both
				// select the fields branch; an empty action falls to the default and exits with
				// code 5.
				switch (sAction.ToLower())
				{
					case "getcategories":
						sExceptionReason = "Unable to retrieve categories."; // for exception only
						CategoryCollection colCategories = tConnector.GetCategories();
						// An empty category list counts as a failure, just like a null one.
						if (colCategories == null || colCategories.Count == 0)
						{
							throw new Exception(sExceptionReason);
						}					
						if (!CreateOutputForCategories(sOutputFile, colCategories))
						{
							throw new Exception(sExceptionReason);
						}
						break;
					case "getfields":
						// -1 is both the fallback for text that does not parse and the rejection
						// marker, so a request that really gives -1 is refused too.
						int nCategoryID = Conversion.ToInt32(sCategoryID, -1);
						if (nCategoryID == -1)
						{
							sExceptionReason = "Invalid category ID (" + sCategoryID + ").";
							throw new Exception(sExceptionReason);
						}
						sExceptionReason = "Unable to retrieve category fields."; // for exception only
						FieldCollection colFields = tConnector.GetFields(nCategoryID);
						if (colFields == null || colFields.Count == 0)
						{
							throw new Exception(sExceptionReason);
						}					
						if (!CreateOutputForFields(sOutputFile, colFields))
						{
							throw new Exception(sExceptionReason);
						}
						break;
					case "export":
						int nID = Conversion.ToInt32(sCategoryID, -1);
						if (nID == -1)
						{
							sExceptionReason = "Invalid category ID (" + sCategoryID + ").";
							throw new Exception(sExceptionReason);
						}
						int nTitleFieldID = Conversion.ToInt32(sDocTitleFieldID, -1);
						if (nTitleFieldID == -1)
						{
							sExceptionReason = "Invalid document title field ID (" + sDocTitleFieldID + ").";
							throw new Exception(sExceptionReason);
						}
						// Main only checks that the structure file exists on disk and hands its
						// path to the export.
						if (sDocStructure == string.Empty || !File.Exists(sDocStructure))
						{
							sExceptionReason = "Unable to find the document structure file.";
							throw new Exception(sExceptionReason);
						}
						sExceptionReason = "Unable to export document."; // for exception only
						if (!tConnector.ExportDocument(nID, nTitleFieldID, bOneDocPerFile, sDocStructure))
						{
							throw new Exception(sExceptionReason);
						}
						break;
					default:
						sExceptionReason = "Unknown action requested.";
						throw new Exception(sExceptionReason);
				}
				KeepAlive.Alive();
			}
			catch (Exception excep)
			{
				// A message from the connector wins; otherwise the context is reported, with the
				// exception text appended only when it differs, e.g. "Unable to retrieve
				// categories. Reason: Access denied" versus just "Unable to retrieve categories."
				// when the throw came from the checks above.
				if (tConnector.LastError != string.Empty)
				{
					CreateErrorFile(sErrorFile, tConnector.LastError);
				}
				else
				{
					if (excep.Message == sExceptionReason)
					{
						CreateErrorFile(sErrorFile, sExceptionReason);
					}
					else
					{
						CreateErrorFile(sErrorFile, sExceptionReason + " Reason: " + excep.Message);
					}
				}
				KeepAlive.Alive();
				// On this path too the connection is closed and console output restored before
				// returning 5.
				tConnector.DisconnectFromServer();

				RestoreStdOut(swNewStdOut, bkpStdOut);	

				return 5;
			}
			KeepAlive.Alive();
			tConnector.DisconnectFromServer();
			KeepAlive.Alive();

			RestoreStdOut(swNewStdOut, bkpStdOut);

			return 0;
		}		

		/// <summary>
		/// SelectSingleNode yields null when nothing matches, so the resulting
		/// NullReferenceException, like an invalid XPath, is caught and turned into an empty
		/// string.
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
		/// Deletes any existing file, then writes an Errors root holding one Error element whose
		/// Description attribute carries the message, or no child when the message is empty;
		/// returns false if writing fails.
		/// </summary>
		private static bool CreateErrorFile(string sFilePath, string sError)
		{
			DeleteFileIfExists(sFilePath);
			KeepAlive.Alive();
			//
			// Create an XML error file
			//
			try
			{
				XmlTextWriter writer = new XmlTextWriter(sFilePath, System.Text.Encoding.UTF8);
				writer.Formatting = Formatting.Indented;

				// write the xml header
				writer.WriteProcessingInstruction("xml", "version='1.0' encoding='UTF-8'");

				writer.WriteStartElement("Errors");
				if (sError != string.Empty)
				{
					writer.WriteStartElement("Error");
					writer.WriteAttributeString("Description", sError);
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			
				writer.Flush();
				writer.Close();
			}
			catch
			{
				return false;
			}
			KeepAlive.Alive();
			return true;
		}

		/// <summary>
		/// Writes a Categories root with one Category element per entry, carrying its ID and Name
		/// as attributes; returns false if any write fails.
		/// </summary>
		private static bool CreateOutputForCategories(string sFilePath, CategoryCollection theCol)
		{
			DeleteFileIfExists(sFilePath);
			KeepAlive.Alive();

			try
			{
				XmlTextWriter writer = new XmlTextWriter(sFilePath, System.Text.Encoding.UTF8);
				writer.Formatting = Formatting.Indented;

				// write the xml header
				writer.WriteProcessingInstruction("xml", "version='1.0' encoding='UTF-8'");

				writer.WriteStartElement("Categories");
				
				foreach (Category c in theCol.Values)
				{
					KeepAlive.Alive();
					writer.WriteStartElement("Category");
					writer.WriteAttributeString("ID", Conversion.ToString(c.ID));
					writer.WriteAttributeString("Name", c.Name);
					writer.WriteEndElement();
				}
			
				writer.WriteEndElement();
			
				writer.Flush();
				writer.Close();
			}
			catch
			{
				return false;
			}
			KeepAlive.Alive();
			return true;
		}

		/// <summary>
		/// Uses the same layout as the category output under a Fields root, adding Required as
		/// "True" or "False" and the field's Type string.
		/// </summary>
		private static bool CreateOutputForFields(string sFilePath, FieldCollection theCol)
		{
			DeleteFileIfExists(sFilePath);
			KeepAlive.Alive();

			try
			{
				XmlTextWriter writer = new XmlTextWriter(sFilePath, System.Text.Encoding.UTF8);
				writer.Formatting = Formatting.Indented;

				// write the xml header
				writer.WriteProcessingInstruction("xml", "version='1.0' encoding='UTF-8'");

				writer.WriteStartElement("Fields");
				
				foreach (Field f in theCol.Values)
				{
					KeepAlive.Alive();
					writer.WriteStartElement("Field");
					writer.WriteAttributeString("ID", Conversion.ToString(f.ID));
					writer.WriteAttributeString("Name", f.Name);
					writer.WriteAttributeString("Required", f.IsRequired ? bool.TrueString : bool.FalseString);
					writer.WriteAttributeString("Type", f.Type);
					writer.WriteEndElement();
				}
			
				writer.WriteEndElement();
			
				writer.Flush();
				writer.Close();
			}
			catch
			{
				return false;
			}
			KeepAlive.Alive();
			return true;
		}

		/// <summary>
		/// Any failure to delete is ignored; when the path is unusable, the writer that follows
		/// fails and its caller returns false.
		/// </summary>
		private static void DeleteFileIfExists(string sFilePath) 
		{
			try
			{
				if (File.Exists(sFilePath))
				{
					File.Delete(sFilePath);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Puts the saved writer back on Console and closes the keep-alive writer; does nothing
		/// when no backup was taken.
		/// </summary>
		private static void RestoreStdOut(TextWriter swNewStdOut, TextWriter bkpStdOut)
		{
			// restore old stdout and close file
			if (bkpStdOut != null)
			{
				Console.SetOut(bkpStdOut);
				swNewStdOut.Close();
			}
		}		
	}
}
