// Stand-in for the Therefore client API, the vendor's COM client library for its document server,
// and for that server. It holds only the types and members kl_export_the calls, shaped as a COM
// interop assembly is, and does the server's work on the folder named by the THEREFORE_STORE
// environment variable: categories.xml there holds the categories and their fields, and each
// archived document is stored under documents/<n>/ with a copy of its streams and an index.xml.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Therefore.API
{
	public enum TheClientType
	{
		TheApplicationClient
	}

	public enum TheCategoryListType
	{
		TheLoadCategoryTree
	}

	public enum TheGetObjectFlags
	{
		TheGetWithPermissions
	}

	public enum TheCategoryFieldType
	{
		ThereText,
		ThereInteger,
		ThereTimestamp,
		ThereDecimal,
		ThereBoolean,
		ThereListItem
	}


	public interface TheServer
	{
		bool Connected { get; }
		void Connect(TheClientType clientType);
		void Disconnect();
		void GetCategories(TheCategoryListType listType, TheGetObjectFlags flags, ref TheFolderItemList items, ref TheFolderList folders);
	}

	public class TheServerClass : TheServer
	{
		private string _sStore;
		private XmlDocument _xmlCategories;

		public bool Connected
		{
			get { return _sStore != null; }
		}

		public void Connect(TheClientType clientType)
		{
			string sStore = Environment.GetEnvironmentVariable("THEREFORE_STORE");
			if (string.IsNullOrEmpty(sStore))
			{
				throw new InvalidOperationException("THEREFORE_STORE is not set.");
			}
			string sCategories = Path.Combine(sStore, "categories.xml");
			if (!File.Exists(sCategories))
			{
				throw new FileNotFoundException("No categories.xml in the store '" + sStore + "'.", sCategories);
			}
			_xmlCategories = new XmlDocument();
			_xmlCategories.Load(sCategories);
			_sStore = sStore;
		}

		public void Disconnect()
		{
			_sStore = null;
		}

		public void GetCategories(TheCategoryListType listType, TheGetObjectFlags flags, ref TheFolderItemList items, ref TheFolderList folders)
		{
			items = new TheFolderItemList();
			folders = new TheFolderList();
			foreach (XmlElement category in Categories(""))
			{
				items.Add(new TheFolderItem(int.Parse(category.GetAttribute("No")), category.GetAttribute("Name")));
			}
		}

		/// <summary>
		/// The store's Category elements that meet an XPath condition such as "[@No='1']".
		/// </summary>
		internal XmlNodeList Categories(string sCondition)
		{
			CheckConnected();
			return _xmlCategories.SelectNodes("/Categories/Category" + sCondition);
		}

		internal string Store
		{
			get
			{
				CheckConnected();
				return _sStore;
			}
		}

		private void CheckConnected()
		{
			if (!Connected)
			{
				throw new InvalidOperationException("Not connected to the server.");
			}
		}
	}


	public class TheFolderItem
	{
		public TheFolderItem(int iID, string sName)
		{
			ID = iID;
			Name = sName;
		}

		public int ID { get; private set; }
		public string Name { get; private set; }
	}

	public class TheFolderItemList : IEnumerable
	{
		private List<TheFolderItem> _items = new List<TheFolderItem>();

		internal void Add(TheFolderItem item)
		{
			_items.Add(item);
		}

		public IEnumerator GetEnumerator()
		{
			return _items.GetEnumerator();
		}
	}

	/// <summary>
	/// The folders of the category tree; the stand-in's categories stand in no folder.
	/// </summary>
	public class TheFolderList
	{
	}


	public class TheCategoryField
	{
		public int FieldNo { get; internal set; }
		public string Caption { get; internal set; }
		public bool Mandatory { get; internal set; }
		public TheCategoryFieldType FieldType { get; internal set; }
	}

	public interface TheCategory
	{
		int CtgryNo { get; }
		int FieldCount { get; }
		void Load(int categoryNo, TheServer server);
		TheCategoryField GetFieldByIndex(int index);
	}

	public class TheCategoryClass : TheCategory
	{
		private List<TheCategoryField> _fields = new List<TheCategoryField>();

		public int CtgryNo { get; private set; }

		public int FieldCount
		{
			get { return _fields.Count; }
		}

		public void Load(int categoryNo, TheServer server)
		{
			XmlNodeList categories = ((TheServerClass)server).Categories("[@No='" + categoryNo + "']");
			if (categories.Count == 0)
			{
				throw new ArgumentException("Category " + categoryNo + " does not exist.");
			}
			_fields.Clear();
			foreach (XmlElement field in categories[0].SelectNodes("Field"))
			{
				TheCategoryField theField = new TheCategoryField();
				theField.FieldNo = int.Parse(field.GetAttribute("No"));
				theField.Caption = field.GetAttribute("Caption");
				theField.Mandatory = field.GetAttribute("Mandatory") == "true";
				theField.FieldType = (TheCategoryFieldType)Enum.Parse(typeof(TheCategoryFieldType), field.GetAttribute("Type"));
				_fields.Add(theField);
			}
			CtgryNo = categoryNo;
		}

		public TheCategoryField GetFieldByIndex(int index)
		{
			return _fields[index];
		}
	}


	public class TheIndexData
	{
		internal TheServerClass Server;
		internal TheCategoryClass Category;
		internal Dictionary<int, object> Values = new Dictionary<int, object>();

		public void SetCategory(int categoryNo, TheServer server)
		{
			TheCategoryClass theCategory = new TheCategoryClass();
			theCategory.Load(categoryNo, server);
			Category = theCategory;
			Server = (TheServerClass)server;
			Values.Clear();
		}

		public void SetValueByFieldNo(int fieldNo, object value)
		{
			if (Category == null)
			{
				throw new InvalidOperationException("The document has no category.");
			}
			if (Field(fieldNo) == null)
			{
				throw new ArgumentException("Field " + fieldNo + " does not exist in category " + Category.CtgryNo + ".");
			}
			Values[fieldNo] = value;
		}

		internal TheCategoryField Field(int fieldNo)
		{
			for (int i = 0; i < Category.FieldCount; i++)
			{
				if (Category.GetFieldByIndex(i).FieldNo == fieldNo)
				{
					return Category.GetFieldByIndex(i);
				}
			}
			return null;
		}
	}

	public interface TheDocument
	{
		TheIndexData IndexData { get; }
		void Create(ref string tempFilePath);
		void AddStream(string filePath, string streamName, int flags);
		int Archive(TheServer server, int flags);
		void Close();
	}

	public class TheDocumentClass : TheDocument
	{
		private TheIndexData _indexData = new TheIndexData();
		private List<KeyValuePair<string, string>> _streams = new List<KeyValuePair<string, string>>();

		public TheIndexData IndexData
		{
			get { return _indexData; }
		}

		/// <summary>
		/// Starts a new empty document and gives a new empty temporary file for it; the caller
		/// deletes the file.
		/// </summary>
		public void Create(ref string tempFilePath)
		{
			_indexData = new TheIndexData();
			_streams.Clear();
			tempFilePath = Path.GetTempFileName();
		}

		/// <summary>
		/// An empty stream name takes the file's name.
		/// </summary>
		public void AddStream(string filePath, string streamName, int flags)
		{
			if (!File.Exists(filePath))
			{
				throw new FileNotFoundException("Stream file not found: '" + filePath + "'.", filePath);
			}
			_streams.Add(new KeyValuePair<string, string>(filePath, streamName == "" ? Path.GetFileName(filePath) : streamName));
		}

		/// <summary>
		/// Stores the document under the store's next document number and returns that number.
		/// </summary>
		public int Archive(TheServer server, int flags)
		{
			if (_indexData.Category == null)
			{
				throw new InvalidOperationException("The document has no category.");
			}
			if (_streams.Count == 0)
			{
				throw new InvalidOperationException("The document has no stream.");
			}
			for (int i = 0; i < _indexData.Category.FieldCount; i++)
			{
				TheCategoryField theField = _indexData.Category.GetFieldByIndex(i);
				if (theField.Mandatory && !_indexData.Values.ContainsKey(theField.FieldNo))
				{
					throw new InvalidOperationException("The mandatory field '" + theField.Caption + "' has no value.");
				}
			}

			string sDocuments = Path.Combine(((TheServerClass)server).Store, "documents");
			Directory.CreateDirectory(sDocuments);
			int iDocNo = Directory.GetDirectories(sDocuments).Length + 1;
			string sDocFolder = Path.Combine(sDocuments, iDocNo.ToString());
			Directory.CreateDirectory(sDocFolder);

			XmlDocument xmlIndex = new XmlDocument();
			XmlElement document = xmlIndex.CreateElement("Document");
			document.SetAttribute("No", iDocNo.ToString());
			document.SetAttribute("Category", _indexData.Category.CtgryNo.ToString());
			xmlIndex.AppendChild(document);
			foreach (KeyValuePair<string, string> stream in _streams)
			{
				File.Copy(stream.Key, Path.Combine(sDocFolder, stream.Value));
				XmlElement streamElement = xmlIndex.CreateElement("Stream");
				streamElement.SetAttribute("Name", stream.Value);
				document.AppendChild(streamElement);
			}
			foreach (KeyValuePair<int, object> value in _indexData.Values)
			{
				XmlElement field = xmlIndex.CreateElement("Field");
				field.SetAttribute("No", value.Key.ToString());
				field.SetAttribute("Caption", _indexData.Field(value.Key).Caption);
				field.InnerText = value.Value is DateTime ? ((DateTime)value.Value).ToString("s") : Convert.ToString(value.Value, CultureInfo.InvariantCulture);
				document.AppendChild(field);
			}
			xmlIndex.Save(Path.Combine(sDocFolder, "index.xml"));
			return iDocNo;
		}

		/// <summary>
		/// Releases the document; the archived copy stays in the store.
		/// </summary>
		public void Close()
		{
			_streams.Clear();
		}
	}
}
