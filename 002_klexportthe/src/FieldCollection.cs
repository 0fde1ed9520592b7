using System.Collections.Generic;

namespace kl_export_the
{
	/// <summary>
	/// Description résumée de FieldCollection.
	/// </summary>
	class FieldCollection : Dictionary<int, Field>
	{
		/// <summary>
		/// Fields are keyed by field number, so adding the same number twice throws
		/// ArgumentException.
		/// </summary>
		public void Add(Field theFieldToAdd)
		{
			base.Add(theFieldToAdd.ID, theFieldToAdd);
		}
	}
}
