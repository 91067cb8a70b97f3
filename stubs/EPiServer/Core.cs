// A plain stand-in for the CMS's content types (EPiServer.Core), written from what the add-on
// calls; not the CMS's real API.
using System;
using System.Collections.Generic;
using System.Linq;

namespace EPiServer.Core
{
	/// <summary>
	/// Points at a content item; a WorkID other than 0 points at one of its versions.
	/// </summary>
	public record ContentReference(int ID, int WorkID = 0)
	{
		/// <summary>
		/// The page under which the site's page tree hangs; the host sets it.
		/// </summary>
		public static ContentReference RootPage { get; set; }

		public static bool IsNullOrEmpty(ContentReference contentLink) => contentLink == null || contentLink.ID == 0;
	}

	public interface IContentData
	{
	}

	public interface IContent : IContentData
	{
		ContentReference ContentLink { get; set; }
		string Name { get; set; }
		ContentReference ParentLink { get; set; }
	}

	public enum VersionStatus
	{
		CheckedOut,
		PreviouslyPublished,
		Published
	}

	/// <summary>
	/// The category ids that a page's category property holds, each at most once.
	/// </summary>
	public class CategoryList : HashSet<int>, ICloneable
	{
		public CategoryList(IEnumerable<int> categoryIds) : base(categoryIds)
		{
		}

		public object Clone() => new CategoryList(this);
	}

	public class PageData : IContent
	{
		private Dictionary<string, object> _properties = new Dictionary<string, object>();

		public ContentReference ContentLink { get; set; }
		public string Name { get; set; }
		public ContentReference ParentLink { get; set; }
		public VersionStatus Status { get; set; }

		/// <summary>
		/// A property's value by name; null for a missing or null name.
		/// </summary>
		public object this[string name]
		{
			get => name != null && _properties.TryGetValue(name, out var value) ? value : null;
			set => _properties[name] = value;
		}

		/// <summary>
		/// A copy whose property values are copies too, so that editing it leaves this page as it is.
		/// </summary>
		public PageData CreateWritableClone()
		{
			var clone = (PageData)MemberwiseClone();
			clone._properties = _properties.ToDictionary(p => p.Key, p => p.Value is ICloneable value ? value.Clone() : p.Value);
			return clone;
		}
	}
}
