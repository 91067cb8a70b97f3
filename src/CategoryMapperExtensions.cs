/*
 * Flattens category and content hierarchies into depth-first lists of items, each with a depth and
 * a name indented by a repeated tree character, for use as display rows. Both walkers are
 * recursive: a node is added, then all of its descendants, so a parent always comes before its
 * children. The content walker takes IContentLoader from the service locator and passes it down
 * each level. A further extension loads the newest saved version of a content item through the
 * version and content repositories.
 */
using System.Collections.Generic;
using System.Linq;
using CategoryMapper.Models;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;

namespace CategoryMapper
{
	public static class CategoryMapperExtensions
	{
		/// <summary>
		/// Each root is added at level 0 with its plain name, and its descendants follow straight
		/// after it.
		/// </summary>
		public static IEnumerable<CategoryMapperTreeItem> GetCategoryMapperTree<T>(this IList<Category> categories, char treeChar = '-') where T : Category
		{
			var result = new List<CategoryMapperTreeItem>();
			foreach (var category in categories)
			{
				result.Add(new CategoryMapperTreeItem { Category = category, Level = 0, Name = category.Name });

				result.AddRange(GetCategoryMapperChildren<T>(category.Categories, 1, treeChar));
			}

			return result;
		}

		private static IEnumerable<CategoryMapperTreeItem> GetCategoryMapperChildren<T>(IList<Category> childCategories, int level, char treeChar = '-') where T : Category
		{
			var result = new List<CategoryMapperTreeItem>();
			foreach (var childCategory in childCategories)
			{
				// The padding is three tree characters per level, so level 2 with '-' puts
				// "------" in front of the name.
				result.Add(new CategoryMapperTreeItem { Category = childCategory, Level = level, Name = new string(treeChar, level * 3) + childCategory.Name });

				result.AddRange(GetCategoryMapperChildren<T>(childCategory.Categories, level + 1, treeChar));
			}

			return result;
		}

		public static IEnumerable<CategoryMapperPageTreeItem> GetCategoryMapperTree<TChild>(this ContentReference contentLink, char treeChar = '-') where TChild : IContentData
		{
			var contentLoader = ServiceLocator.Current.GetInstance<IContentLoader>();

			// Starting at -1 gives the direct children of contentLink a branchLevel of 0, so they
			// get no padding, like the root categories.
			return GetCategoryMapperContentFolderChildren<TChild>(contentLoader, contentLink, -1, treeChar);
		}

		private static IEnumerable<CategoryMapperPageTreeItem> GetCategoryMapperContentFolderChildren<TChild>(IContentLoader contentLoader, ContentReference parent, int level, char treeChar = '-')
			where TChild : IContentData
		{
			var result = new List<CategoryMapperPageTreeItem>();

			var children = contentLoader.GetChildren<TChild>(parent);

			var branchLevel = level + 1;

			foreach (var child in children)
			{
				// The cast requires every child to also implement IContent, or it throws.
				var content = (IContent)child;

				// Padding uses branchLevel, not level, so a grandchild of contentLink gets three
				// characters and the next level down gets six.
				result.Add(new CategoryMapperPageTreeItem { ContentLink = content.ContentLink, Level = level, Name = new string(treeChar, branchLevel * 3) + content.Name });

				result.AddRange(GetCategoryMapperContentFolderChildren<TChild>(contentLoader, content.ContentLink, branchLevel, treeChar));
			}

			return result;
		}

		/// <summary>
		/// Get the most recently saved version of the content. Returns the content itself if it is null or has no content link.
		/// </summary>
		public static T GetCategoryMapperLatestVersion<T>(this T page)
			where T : IContent
		{
			if (page == null || ContentReference.IsNullOrEmpty(page.ContentLink)) return page;

			var contentVersion = ServiceLocator.Current.GetInstance<IContentVersionRepository>();
			// Versions are sorted by save time, newest first; the list needs at least one entry,
			// because First throws on an empty sequence.
			var lastestVersion = contentVersion.List(page.ContentLink).OrderByDescending(v => v.Saved).First();

			var contentRepository = ServiceLocator.Current.GetInstance<IContentRepository>();
			// The content is loaded by the version's own link, so the result is that saved
			// version.
			return contentRepository.Get<T>(lastestVersion.ContentLink);
		}
	}
}
