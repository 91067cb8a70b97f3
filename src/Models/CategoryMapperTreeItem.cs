/*
 * Holds one category tree entry: the category, its depth level, and its display name.
 */
using EPiServer.DataAbstraction;

namespace CategoryMapper.Models
{
    public class CategoryMapperTreeItem
    {
        public Category Category { get; set; }
        public int Level { get; set; }
        public string Name { get; set; }
    }
}
