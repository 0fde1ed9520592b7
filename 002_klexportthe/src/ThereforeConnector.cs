/*
 * Wraps one server connection to list categories, list a category's fields and archive files as
 * documents. Every public operation first calls ConnectToServer, which connects on demand and
 * reuses an open connection, and the finalizer disconnects. ExportDocument reads an XML structure
 * file for output file paths and field values. It then archives either one document per file
 * through SendOneOutputFile or one document holding every file through SendAllOutputFiles; both
 * fill index values through SetDocumentFields and GetFormattedValue. Failures come back as a null
 * or false result plus a message in LastError, and KeepAlive.Alive is called between steps to
 * write console output.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Xml;

using Therefore.API;

using kl_export_the.Utility;


namespace kl_export_the
{
	/// <summary>
	/// Description résumée de ThereforeConnector.
	/// </summary>
	class ThereforeConnector
	{
		/// <summary>
		/// Server object created in the constructor and shared by every call; ConnectToServer and
		/// DisconnectFromServer leave it alone while it is null.
		/// </summary>
		private TheServer _theServer;
		/// <summary>
		/// Message of the most recent failure. Each failure overwrites it and success never clears
		/// it, so it is meaningful only right after a call reports failure.
		/// </summary>
		private String _sLastError = "";


		public ThereforeConnector()
		{
			_theServer = new TheServerClass();
		}

		/// <summary>
		/// Runs on the finalizer thread when the object is collected, so the disconnect happens at
		/// an unpredictable time and a failure only updates LastError.
		/// </summary>
		~ThereforeConnector()
		{
			DisconnectFromServer();
			_theServer = null;
		}


		public string LastError
		{
		    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
			get {return _sLastError;}
		}


		public CategoryCollection GetCategories()
		{
			// Stays null when no connection can be made or the category list cannot be read, so
			// callers test for null and then read LastError.
			CategoryCollection retVal = null;

			if (ConnectToServer())
			{
				TheFolderItemList	collCategoryItems	= null;
				TheFolderList		collFolder			= null;

				KeepAlive.Alive();

				try
				{
					// Both lists come back through the ref arguments; only the item list is used
					// below.
					_theServer.GetCategories(TheCategoryListType.TheLoadCategoryTree, TheGetObjectFlags.TheGetWithPermissions, ref collCategoryItems, ref collFolder);
				}
				catch(Exception e)
				{
					KeepAlive.Alive();

					_sLastError = "Unable to retrieve Therefore categories. Reason: " + e.Message;
					return retVal;
				}

				KeepAlive.Alive();

				retVal = new CategoryCollection();

				// The collection keys items by ID, so two items with the same ID make
				// Dictionary.Add throw, and that exception is not caught here.
				foreach (TheFolderItem catFldrItem in collCategoryItems)
				{
					retVal.Add(new Category(catFldrItem.ID, catFldrItem.Name));
				}
			}

			KeepAlive.Alive();

			return retVal;
		}

		

		public FieldCollection GetFields(int iCategoryID)
		{
			// Null means no connection, a category load failure or a failure reading any single
			// field; one unreadable field discards the fields already read.
			FieldCollection retVal = null;

			if (ConnectToServer())
			{
				KeepAlive.Alive();

				TheCategory thCtgry = new TheCategoryClass();

				try
				{
					thCtgry.Load(iCategoryID, _theServer);
				}
				catch(Exception e)
				{
					KeepAlive.Alive();

					_sLastError = "Unable to load Therefore category (" + Conversion.ToString(iCategoryID) 
						+ "). Reason: " + e.Message;
					return retVal;
				}

				KeepAlive.Alive();

				retVal = new FieldCollection();

				TheCategoryField thCtgryField;

			 
				for(int x=0; x<thCtgry.FieldCount; x++)
				{
					try
					{
						thCtgryField = thCtgry.GetFieldByIndex(x);
					}
					catch(Exception e)
					{
						_sLastError = "Unable to retrieve category fields. Reason: " + e.Message;
						return null;
					}

					// Only the five types accepted by IsValidFieldType are listed, matching the
					// fields SetDocumentFields later fills; Type holds the enum member name as
					// text.
					if (IsValidFieldType(thCtgryField.FieldType))
					{
						retVal.Add(new Field(thCtgryField.FieldNo, thCtgryField.Caption, thCtgryField.Mandatory, thCtgryField.FieldType.ToString()));
					}
				}
			}

			KeepAlive.Alive();

			return retVal;
		}




		/// <summary>
		/// Returns false when no connection can be made, when the category or structure file cannot
		/// be loaded, when the file lists no File element, or when any document fails to archive;
		/// LastError then holds the reason.
		/// </summary>
		public bool ExportDocument(int iCategoryID, int iDocTitleFieldID, bool bCreateOneDocPerOutputFile, string sDocStructFile)
		{
			if (ConnectToServer())
			{
				KeepAlive.Alive();

				// Getting the category ------------------------------------

				TheCategory thCtgry = new TheCategoryClass();

				try
				{
					thCtgry.Load(iCategoryID, _theServer);
				}
				catch(Exception e)
				{
					KeepAlive.Alive();

					_sLastError = "Unable to load Therefore category (" + Conversion.ToString(iCategoryID) 
						+ "). Reason: " + e.Message;
					return false;
				}

				KeepAlive.Alive();


				// Opening the Doc structure xml file ----------------------

				XmlDocument dom = new XmlDocument();
				// With no resolver, external resources referenced by the structure file are not
				// fetched during loading.
				dom.XmlResolver = null;

				try
				{
					dom.Load(sDocStructFile);
				}
				catch(Exception e)
				{
					KeepAlive.Alive();

					_sLastError = "Could not load the document structure file. Reason: " + e.Message;
					return false;
				}

				KeepAlive.Alive();

				
				// Getting the output file list ----------------------------

				XmlNodeList	nodesFiles = dom.GetElementsByTagName("File");

				// File elements are found at any depth; without one there is nothing to archive.
				if (nodesFiles.Count == 0)
				{
					_sLastError = "No output file found in the document structure.";
					return false;
				}



				// Getting the field list ----------------------------------

				NameValueCollection colFields = new NameValueCollection();
			
				// Each Field element maps its ID attribute to its text. NameValueCollection keeps
				// repeated IDs by joining their values with commas, so a field listed twice with a
				// and b receives "a,b".
				XmlNodeList nodesFields = dom.GetElementsByTagName("Field");

				foreach (XmlNode nodeField in nodesFields)
				{
					colFields.Add(nodeField.Attributes["ID"].Value, nodeField.InnerText);
				}



				// adding output file(s) -----------------------------------
				
				KeepAlive.Alive();

				// Per-file mode keeps going after a failure, so every file is attempted, and only
				// the last failure's reason survives in LastError. Example: 2 failures out of 5
				// files give "2/5 file(s) could not be exported - " followed by that reason.
				if (bCreateOneDocPerOutputFile)
				{
					int nbError = 0;

					foreach (XmlNode nodeFile in nodesFiles)
					{
						string sOutputFilePath = nodeFile.Attributes["path"].Value;

						if (!SendOneOutputFile(iDocTitleFieldID, thCtgry, sOutputFilePath, colFields))
							nbError++;

						KeepAlive.Alive();
					}

					if (nbError > 0)
					{
						_sLastError = String.Format("{0}/{1} file(s) could not be exported - {2}.",
													nbError, nodesFiles.Count, _sLastError);
						
						return false;
					}
					else
					{
						return true;
					}
				}
				else
				{
					// Single-document mode succeeds or fails as a whole.
					return SendAllOutputFiles(iDocTitleFieldID, thCtgry, nodesFiles, colFields);
				}
			}

			return false;
		}





		/// <summary>
		/// Returns the server's Connected state after at most one connect attempt; if the connect
		/// call throws, LastError is set and the result is false.
		/// </summary>
		public bool ConnectToServer()
		{
			// supposed already instanciate
			bool retVal = false;

			if (_theServer != null)
			{
				if (!_theServer.Connected)
				{
					try
					{
						_theServer.Connect(TheClientType.TheApplicationClient);
					}
					catch(Exception e)
					{
						KeepAlive.Alive();

						_sLastError = "Unable to connect to Therefore server. Reason: " + e.Message;
					}
				}

				retVal = _theServer.Connected;
			}

			return retVal;
		}
		

		/// <summary>
		/// Returns true when there is no server object or it was not connected; otherwise returns
		/// true only if the server reports itself disconnected afterwards.
		/// </summary>
		public bool DisconnectFromServer()
		{
			bool retVal = true;
			
			if (_theServer != null)
			{
				// disconnecting
				if (_theServer.Connected)
				{
					try
					{
						_theServer.Disconnect();
					}
					catch(Exception e)
					{
						KeepAlive.Alive();

						_sLastError = "Unable to disconnect from Therefore server. Reason: " + e.Message;
					}

					retVal = !_theServer.Connected;
				}
			}

			return retVal;
		}










		/// <summary>
		/// The accepted types are exactly those GetFormattedValue can convert; list items and every
		/// other type are rejected.
		/// </summary>
		private bool IsValidFieldType(TheCategoryFieldType theType)
		{
			switch(theType)
			{
				case TheCategoryFieldType.ThereText :
				case TheCategoryFieldType.ThereInteger :
				case TheCategoryFieldType.ThereTimestamp :
				case TheCategoryFieldType.ThereDecimal :
				case TheCategoryFieldType.ThereBoolean :
					return true;

				case TheCategoryFieldType.ThereListItem :
				default :
					return false;
			}
		}




		/// <summary>
		/// Archives one file as its own document. Create returns the temporary file path through
		/// the ref argument, and that file is deleted on both the success and the failure path.
		/// </summary>
		private bool SendOneOutputFile(int iDocTitleFieldID, TheCategory objCategory, string sOutputFilePath, NameValueCollection colFields)
		{
			// creating empty doc -------------------------------------

			TheDocument theDoc = new TheDocumentClass();

			KeepAlive.Alive();

			string sTempFilePath = "";
			try
			{
				theDoc.Create(ref sTempFilePath);
			}
			catch(Exception e)
			{
				KeepAlive.Alive();

				_sLastError = "Unable to create empty document. Reason: " + e.Message;
				return false;
			}


			KeepAlive.Alive();


			string sDocTitle;


			// The inner catches set LastError and rethrow, so this outer catch can close the
			// document, delete the temp file and return false.
			try
			{
				// setting Category ----------------------------------------

				try
				{
					theDoc.IndexData.SetCategory(objCategory.CtgryNo, _theServer);
				}
				catch(Exception e)
				{
					KeepAlive.Alive();

					_sLastError = "Unable to set document category. Reason: " + e.Message;
					throw new Exception(_sLastError);
				}

				KeepAlive.Alive();


				// adding STREAM -------------------------------------------

				try
				{
					theDoc.AddStream(sOutputFilePath, "", 0);
				}
				catch(Exception e)
				{
					KeepAlive.Alive();

					_sLastError = "Unable to add streams in document. Reason: " + e.Message;
					throw new Exception(_sLastError);
				}

				KeepAlive.Alive();


				// setting Fields ------------------------------------------
				
				sDocTitle = Path.GetFileNameWithoutExtension(sOutputFilePath);

				// The fallback title is the file name without folder or extension, so a path
				// ending in report_07.pdf gives report_07. SetDocumentFields throws on a bad
				// value, which also ends in the outer catch.
				SetDocumentFields(iDocTitleFieldID, sDocTitle, objCategory, theDoc, colFields);

				KeepAlive.Alive();


				// Archiving -----------------------------------------------

				try
				{
					theDoc.Archive(_theServer, 0);
				}
				catch(Exception e)
				{
					KeepAlive.Alive();

					_sLastError = "Unable to push the document to Therefore Server. Reason: " + e.Message;
					throw new Exception(_sLastError);
				}

				KeepAlive.Alive();
				

				// cleaning ------------------------------------------------

				try
				{
					// Close and delete errors are swallowed so that cleanup problems after a
					// successful archive do not turn the result into a failure.
					theDoc.Close();
				}
				catch {}

				KeepAlive.Alive();
			
				try
				{
					File.Delete(sTempFilePath);
				}
				catch {}

				KeepAlive.Alive();
			}
			catch
			{
				try
				{
					theDoc.Close();
				}
				catch {}

				try
				{
					File.Delete(sTempFilePath);
				}
				catch {}

				KeepAlive.Alive();

				return false;
			}


			return true;
		}





		/// <summary>
		/// Archives every listed file as a stream of one document. A stream that cannot be added
		/// aborts the whole document, so nothing is archived for any of the files.
		/// </summary>
		private bool SendAllOutputFiles(int iDocTitleFieldID, TheCategory objCategory, XmlNodeList nodesFiles, NameValueCollection colFields)
		{
			// creating empty doc -------------------------------------

			TheDocument theDoc = new TheDocumentClass();

			KeepAlive.Alive();

			string sTempFilePath="";
			
			try
			{
				theDoc.Create(ref sTempFilePath);
			}
			catch(Exception e)
			{
				KeepAlive.Alive();

				_sLastError = "Unable to create empty document. Reason: " + e.Message;
				return false;
			}


			KeepAlive.Alive();


			string sDocTitle;


			try
			{
				// setting Category ----------------------------------------

				try
				{
					theDoc.IndexData.SetCategory(objCategory.CtgryNo, _theServer);
				}
				catch(Exception e)
				{
					KeepAlive.Alive();

					_sLastError = "Unable to set document category. Reason: " + e.Message;
					throw new Exception(_sLastError);
				}

				KeepAlive.Alive();


				// adding STREAM(s) ----------------------------------------

				sDocTitle = "";

				foreach (XmlNode nodeFile in nodesFiles)
				{
					string sOutputFilePath = nodeFile.Attributes["path"].Value;

					// The check runs on each pass, so if the first name without extension is
					// empty, as for a file named ".pdf", the next file's name is used instead.
					if (sDocTitle == string.Empty)
					{
						// using the 1st stream as title if no doc title field defined in doc structure
						sDocTitle = Path.GetFileNameWithoutExtension(sOutputFilePath);
					}

					try
					{
						theDoc.AddStream(sOutputFilePath, "", 0);

						KeepAlive.Alive();
					}
					catch(Exception e)
					{
						KeepAlive.Alive();

						_sLastError = "Unable to add streams in document. Reason: " + e.Message;
						throw new Exception(_sLastError);
					}
				}



				// setting Fields ------------------------------------------

				SetDocumentFields(iDocTitleFieldID, sDocTitle, objCategory, theDoc, colFields);

				KeepAlive.Alive();


				// Archiving -----------------------------------------------

				try
				{
					theDoc.Archive(_theServer, 0);
				}
				catch(Exception e)
				{
					KeepAlive.Alive();

					_sLastError = "Unable to push the document to Therefore Server. Reason: " + e.Message;
					throw new Exception(_sLastError);
				}

				KeepAlive.Alive();


				// cleaning ------------------------------------------------

				try
				{
					theDoc.Close();
				}
				catch {}

				KeepAlive.Alive();
			
				try
				{
					File.Delete(sTempFilePath);
				}
				catch {}

				KeepAlive.Alive();
			}
			catch
			{
				try
				{
					theDoc.Close();
				}
				catch {}

				try
				{
					File.Delete(sTempFilePath);
				}
				catch {}

				KeepAlive.Alive();

				return false;
			}


			return true;
		}





		/// <summary>
		/// Copies structure-file values into the document's index data for each category field of
		/// an accepted type. The lookup key is the field number as text, so an ID attribute of "07"
		/// does not match field 7. Any failure sets LastError and throws to the caller's cleanup
		/// catch.
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1303:SpecifyCultureInfo", MessageId="System.Convert.ToInt32(System.String)")]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1303:SpecifyCultureInfo", MessageId="System.Convert.ToDateTime(System.String)")]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1303:SpecifyCultureInfo", MessageId="System.Convert.ToDouble(System.String)")]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1303:SpecifyCultureInfo", MessageId="System.Convert.ToBoolean(System.String)")]
		private void SetDocumentFields(int iDocTitleFieldID, string sOutputFileName, TheCategory objCategory, TheDocument theDoc, NameValueCollection colFields)
		{
			bool bCtgryHasDocTitleFieldID		= false;
			bool bDocTitleFieldExistInDocStruct = false;


			KeepAlive.Alive();

			for (int i=0; i<objCategory.FieldCount; i++)
			{
				TheCategoryField objField;

				try
				{
					objField = objCategory.GetFieldByIndex(i);
				}
				catch(Exception e)
				{
					KeepAlive.Alive();

					_sLastError = "Unable to get category field by index : " + i.ToString() + ". Reason: " + e.Message;
					throw new Exception(_sLastError);
				}


				KeepAlive.Alive();


				if (IsValidFieldType(objField.FieldType))
				{
					// Records whether the requested title field is among the accepted category
					// fields; if it is not, the file-name title is never written.
					bCtgryHasDocTitleFieldID = bCtgryHasDocTitleFieldID || (objField.FieldNo == iDocTitleFieldID);


					if (colFields[objField.FieldNo.ToString()] != null)
					{
						object valueToSend = GetFormattedValue(objField, colFields[objField.FieldNo.ToString()]);

						// For the accepted types GetFormattedValue throws rather than returning
						// null, so a bad value aborts the document instead of being skipped here.
						if (valueToSend != null)
						{
							try
							{
								theDoc.IndexData.SetValueByFieldNo(objField.FieldNo, valueToSend);
								
								bDocTitleFieldExistInDocStruct = bDocTitleFieldExistInDocStruct || (objField.FieldNo == iDocTitleFieldID);
							}
							catch(Exception e)
							{
								KeepAlive.Alive();

								_sLastError = "Unable to set category field value for : " + objField.Caption + ". Reason: " + e.Message;
								throw new Exception(_sLastError);
							}
						}
					}

					KeepAlive.Alive();
				}
			}

			// if doc title field is defined in category and not set in dst file, using the stream name
			if (bCtgryHasDocTitleFieldID && !bDocTitleFieldExistInDocStruct)
			{
				try
				{
					theDoc.IndexData.SetValueByFieldNo(iDocTitleFieldID, sOutputFileName);
				}
				catch (Exception e)
				{
					KeepAlive.Alive();

					_sLastError = "Unable to set document title. Reason: " + e.Message;
					throw new Exception(_sLastError);
				}

				KeepAlive.Alive();
			}
		}
		



		/// <summary>
		/// Converts structure-file text to the value type of the field. Integer, timestamp and
		/// decimal text is parsed with the current thread culture, so the same text can be rejected
		/// on a machine with other regional settings. Booleans accept "true" or "false" in any case
		/// and are sent as 1 or 0, and "1" is rejected. Any failure sets LastError and throws.
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
		private object GetFormattedValue(TheCategoryField theField, string sIndexValue)
		{
			object objRetValue = null;


			try
			{
				switch (theField.FieldType)
				{
					case TheCategoryFieldType.ThereText:
						objRetValue = sIndexValue;
						break;

					case TheCategoryFieldType.ThereInteger:
						objRetValue = Convert.ToInt32(sIndexValue);
						break;

					case TheCategoryFieldType.ThereTimestamp:
						objRetValue = Convert.ToDateTime(sIndexValue);
						break;

					case TheCategoryFieldType.ThereDecimal:
						objRetValue = Convert.ToDouble(sIndexValue);
						break;

					case TheCategoryFieldType.ThereBoolean:
						objRetValue = Convert.ToBoolean(sIndexValue) ? 1 : 0;
						break;

					// SetDocumentFields never reaches this, because it passes only types accepted
					// by IsValidFieldType.
					default:
						throw new Exception("Unmanaged field type");
				 }
			}
			catch( Exception e )
			{
				_sLastError = "Unable to format index value for : " + theField.Caption + ". Reason: " + e.Message;
				throw new Exception( _sLastError );
			}

			return objRetValue;
		}
	}
}
