/*
 * Represents one flattened content-tree row: its link, depth level and indented display name.
 */
using EPiServer.Core;

namespace CategoryMapper.Models
{
	public class CategoryMapperPageTreeItem
	{
		public ContentReference ContentLink { get; set; }
		public int Level { get; set; }
		public string Name { get; set; }
	}
}
