using System.Collections.Generic;

namespace MimeVio.Common.VO
{
	/// <summary>
	/// A Solr field with values: a filter of selected values in a request, or value counts in an answer.
	/// </summary>
	public class Facet
	{
		public string Name { get; set; }
		/// <summary>
		/// Created with the object, so it is never null. AddValue appends and keeps duplicates.
		/// </summary>
		public List<FacetValue> Values { get; } = new List<FacetValue>();

		public void AddValue(string value, int count, bool selected)
		{
			Values.Add(new FacetValue { Value = value, Count = count, Selected = selected });
		}
	}

	public class FacetValue
	{
		public string Value { get; set; }
		public int Count { get; set; }
		public bool Selected { get; set; }
	}
}
