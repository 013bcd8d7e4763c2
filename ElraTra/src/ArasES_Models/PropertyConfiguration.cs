/*
 * Holds the indexing settings of one property, fixed at construction: its name, data type, the
 * bIsSearch, bIsFacet, bAddKeyedName and bIsMLString flags, and sSourceItemType.
 */
namespace ArasES_Models
{
	/// <summary>
	/// An indexed property of an item type.
	/// </summary>
	public class PropertyConfiguration
	{
		public string sName { get; }
		public string sType { get; }
		public bool bIsSearch { get; }
		public bool bIsFacet { get; }
		public bool bAddKeyedName { get; }
		public bool bIsMLString { get; }
		public string sSourceItemType { get; }

		public PropertyConfiguration(string name, string type, bool isSearch, bool isFacet, bool isUi, bool isStoreOnly,
			bool addKeyedName, bool isMLString, string sourceItemType)
		{
			sName = name;
			sType = type;
			bIsSearch = isSearch;
			bIsFacet = isFacet;
			bAddKeyedName = addKeyedName;
			bIsMLString = isMLString;
			sSourceItemType = sourceItemType;
		}
	}
}
