/*
 * Holds one content node for the mapping view: its id, display name, selection flags and whether
 * it is a leaf.
 */
namespace CategoryMapper.Models
{
	public class CategoryMapperContentTreeItem
	{
		public string Name { get; set; }
		public int ContentId { get; set; }
		public bool IsSelected { get; set; }
		public bool IsCatagorizable { get; set; }
		public bool IsAllChildSelected { get; set; }
		public bool IsLeafNode { get; set; }
	}
}
