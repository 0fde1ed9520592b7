/*
 * Immutable pair of a category's numeric ID and name, set once in the constructor and exposed
 * through read-only properties.
 */
namespace kl_export_the
{
	/// <summary>
	/// Description résumée de Categorie.
	/// </summary>
	class Category
	{
		private int _iCategoryID;
		private string _sCategoryName;
		public Category(int iID, string sName)
		{
			_iCategoryID = iID;
			_sCategoryName = sName;
		}

		public int ID
		{
			get
			{
				return _iCategoryID;
			}
		}

		public string Name
		{
			get
			{
				return _sCategoryName;
			}
		}
	}
}
