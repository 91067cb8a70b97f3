using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Security;

/// <summary>
/// The site data file: the category tree and the page tree under the root page. Each property
/// holds category ids; a draft holds the properties of a newer version that is saved but not
/// published.
/// </summary>
public record SiteData(Category Categories, SitePage Root)
{
	public static SiteData Load(string path) =>
		JsonSerializer.Deserialize<SiteData>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web));

	/// <summary>
	/// Saves the pages into the store, each published and then its draft unpublished, and returns
	/// the root page's reference.
	/// </summary>
	public ContentReference SavePages(IContentRepository store) => Save(store, Root, null);

	private static ContentReference Save(IContentRepository store, SitePage sitePage, ContentReference parent)
	{
		var page = new PageData { Name = sitePage.Name, ParentLink = parent };
		var saved = store.Save(WithProperties(page, sitePage.Properties), SaveAction.Publish, AccessLevel.NoAccess);
		if (sitePage.Draft != null)
		{
			store.Save(WithProperties(store.Get<PageData>(saved).CreateWritableClone(), sitePage.Draft), SaveAction.Save, AccessLevel.NoAccess);
		}

		var link = new ContentReference(saved.ID);
		foreach (var child in sitePage.Children ?? new List<SitePage>())
		{
			Save(store, child, link);
		}

		return link;
	}

	private static PageData WithProperties(PageData page, Dictionary<string, List<int>> properties)
	{
		foreach (var property in properties ?? new Dictionary<string, List<int>>())
		{
			page[property.Key] = new CategoryList(property.Value);
		}

		return page;
	}
}

public record SitePage(string Name, Dictionary<string, List<int>> Properties, List<SitePage> Children, Dictionary<string, List<int>> Draft);
