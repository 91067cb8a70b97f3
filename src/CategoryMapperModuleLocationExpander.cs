/*
 * Puts one extra Razor view path before the default ones. For controller CategoryMapper and view
 * Index this gives /CategoryMapperViews/Views/Index.cshtml, and Union removes duplicate paths.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc.Razor;

namespace CategoryMapper
{
	public class CategoryMapperModuleLocationExpander : IViewLocationExpander
	{
		public IEnumerable<string> ExpandViewLocations(ViewLocationExpanderContext context, IEnumerable<string> viewLocations)
		{
			var locations = new[] { "/{1}Views/Views/{0}.cshtml", };
			return locations.Union(viewLocations);
		}

		public void PopulateValues(ViewLocationExpanderContext context)
		{
		}
	}
}
