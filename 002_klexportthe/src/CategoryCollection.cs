using System.Collections.Generic;

namespace kl_export_the
{
	/// <summary>
	/// Description résumée de CategoryCollection.
	/// </summary>
	class CategoryCollection : Dictionary<int, Category>
	{
		/// <summary>
		/// Categories are keyed by ID, so adding a duplicate ID throws ArgumentException.
		/// </summary>
		public void Add(Category theCategoryToAdd)
		{
			base.Add(theCategoryToAdd.ID, theCategoryToAdd);
		}

	}
}
