// A plain stand-in for the CMS's categories and content versions (EPiServer.DataAbstraction),
// written from what the add-on calls; not the CMS's real API.
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.Core;

namespace EPiServer.DataAbstraction
{
	public class Category
	{
		public int ID { get; set; }
		public string Name { get; set; }
		public IList<Category> Categories { get; set; } = new List<Category>();
	}

	/// <summary>
	/// The site's category tree, under the root category that the host hands in.
	/// </summary>
	public class CategoryRepository
	{
		private readonly Category _root;

		public CategoryRepository(Category root)
		{
			_root = root;
		}

		public Category GetRoot() => _root;

		/// <summary>
		/// The category with this id anywhere in the tree, or null for an unknown id.
		/// </summary>
		public Category Get(int id) => Find(_root, id);

		private static Category Find(Category category, int id) =>
			category.ID == id ? category : category.Categories.Select(c => Find(c, id)).FirstOrDefault(c => c != null);
	}

	public class ContentVersion
	{
		public ContentReference ContentLink { get; set; }
		public DateTime Saved { get; set; }
		public bool IsCommonDraft { get; set; }
	}

	public interface IContentVersionRepository
	{
		IEnumerable<ContentVersion> List(ContentReference contentLink);
		void SetCommonDraft(ContentReference contentLink);
	}
}
