/*
 * Gives the mapping page the chosen category id, a property name, the dropdown options and the
 * content rows. The collections start empty, so views never see null.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace CategoryMapper.Models
{
	public class CategoryMapperModel
	{
		public string CategoryPropertyName { get; set; }
		public int Category { get; set; }
		public IEnumerable<SelectListItem> Categories { get; set; } = Enumerable.Empty<SelectListItem>();
		public List<CategoryMapperContentTreeItem> Pages { get; set; } = new List<CategoryMapperContentTreeItem>();
	}
}
