/*
 * Holds one indexed item type with its child types, indexed properties and file extensions;
 * SearchConfiguration sets IsUnique after loading.
 */
using System;
using System.Collections.Generic;

namespace ArasES_Models
{
	/// <summary>
	/// An indexed item type of a search configuration; a root type holds its child types in IndexedTypes.
	/// </summary>
	public class ItemTypeConfiguration
	{
		public string Id { get; }
		public string IndexedTypeName { get; }
		public bool IsRoot { get; }
		public bool IsUnique { get; set; }
		public DateTime? ResetOn { get; set; }
		public List<ItemTypeConfiguration> IndexedTypes { get; }
		public List<PropertyConfiguration> Properties { get; }
		public List<string> FileExtensions { get; private set; }

		public ItemTypeConfiguration(string id, string name, bool isRoot)
		{
			Id = id;
			IndexedTypeName = name;
			IsRoot = isRoot;
			// The lists start empty, never null.
			IndexedTypes = new List<ItemTypeConfiguration>();
			Properties = new List<PropertyConfiguration>();
			FileExtensions = new List<string>();
		}

		public void SetFileExtensions(List<string> extensions)
		{
			// The caller's list itself is kept, so later changes to it show here.
			FileExtensions = extensions;
		}

		/// <summary>
		/// A non-root configuration named File with an empty id and one property, filename, a
		/// searchable string.
		/// </summary>
		public static ItemTypeConfiguration FileTypeConfiguration()
		{
			var configuration = new ItemTypeConfiguration(string.Empty, "File", false);
			configuration.Properties.Add(new PropertyConfiguration("filename", "string", true, false, false, false, false, false, string.Empty));
			return configuration;
		}
	}
}
