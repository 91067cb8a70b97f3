/*
 * Supplies one menu entry that opens the mapping page; it is always shown, but access is limited
 * by the cms admin authorization policy.
 */
using System.Collections.Generic;
using EPiServer.Shell.Navigation;

namespace CategoryMapper
{
	[MenuProvider]
	public class CategoryMapperMenuProvider
		: IMenuProvider
	{
		public IEnumerable<MenuItem> GetMenuItems()
		{
			// ReSharper disable once Mvc.ActionNotResolved
			var tileItem = new UrlMenuItem("Category Mapper", "/global/cms/categorybulkmapper", "/CategoryMapper/Mapping")
			{
				IsAvailable = _ => true,
				SortIndex = 1100,
				AuthorizationPolicy = "episerver:cmsadmin"
			};

			return new List<MenuItem> { tileItem };
		}
	}
}
