/*
 * Read-only description of one category field: its number, name, whether it is mandatory and its
 * type name as text. The constructor sets every value, replacing the field initialisers each time.
 */
using System;
namespace kl_export_the
{
	/// <summary>
	/// Description résumée de Categorie.
	/// </summary>
	class Field
	{
		private int _iFieldID = -1;
		private string  _sFieldName = "";
		private bool _bIsRequired;
		private string _sFieldType = "";

		public Field(int iID, string sName, bool bIsRequired, string sType)
		{
			_iFieldID = iID;
			_sFieldName = sName;
			_bIsRequired = bIsRequired;
			_sFieldType = sType;
		}

		public int ID
		{
			get
			{
				return _iFieldID;
			}
		}

		public string Name
		{
			get
			{
				return _sFieldName;
			}
		}

		public bool IsRequired
		{
			get
			{
				return _bIsRequired;
			}
		}

		public string Type
		{
			get
			{
				return _sFieldType;
			}
		}
	}
}
