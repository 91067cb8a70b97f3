// A plain stand-in for the CMS's content store (EPiServer), written from what the add-on calls;
// not the CMS's real API. InMemoryContentStore keeps every page's versions in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Security;

namespace EPiServer.DataAccess
{
	[Flags]
	public enum SaveAction
	{
		/// <summary>
		/// Saves a draft without publishing it.
		/// </summary>
		Save = 1,
		Publish = 2,
		ForceNewVersion = 4
	}
}

namespace EPiServer.Security
{
	/// <summary>
	/// This stub has only NoAccess, whereas the CMS's AccessLevel also has Read, Edit, Publish,
	/// Administer and other levels.
	/// </summary>
	public enum AccessLevel
	{
		NoAccess = 0
	}
}

namespace EPiServer
{
	public interface IContentLoader
	{
		T Get<T>(ContentReference contentLink) where T : IContentData;
		bool TryGet<T>(ContentReference contentLink, out T content) where T : IContentData;
		IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContentData;
		IEnumerable<ContentReference> GetDescendents(ContentReference contentLink);
	}

	public interface IContentRepository : IContentLoader
	{
		ContentReference Save(IContent content, SaveAction action, AccessLevel access);
	}

	public class InMemoryContentStore : IContentRepository, IContentVersionRepository
	{
		private readonly SortedDictionary<int, List<(PageData Page, ContentVersion Version)>> _contents = new SortedDictionary<int, List<(PageData Page, ContentVersion Version)>>();
		private int _lastWorkId;
		private DateTime _lastSaved;

		public ContentReference Save(IContent content, SaveAction action, AccessLevel access)
		{
			var page = ((PageData)content).CreateWritableClone();
			var id = ContentReference.IsNullOrEmpty(page.ContentLink) ? _contents.Keys.LastOrDefault() + 1 : page.ContentLink.ID;
			var versions = _contents[id] = Versions(id);

			var loadedFrom = versions.FindIndex(v => v.Page.ContentLink.WorkID == page.ContentLink?.WorkID);
			var publish = action.HasFlag(SaveAction.Publish);
			var newVersion = loadedFrom < 0 || action.HasFlag(SaveAction.ForceNewVersion)
				|| (!publish && versions[loadedFrom].Page.Status != VersionStatus.CheckedOut);
			if (publish)
			{
				foreach (var published in versions.Where(v => v.Page.Status == VersionStatus.Published))
				{
					published.Page.Status = VersionStatus.PreviouslyPublished;
				}
			}

			page.Status = publish ? VersionStatus.Published : VersionStatus.CheckedOut;
			page.ContentLink = new ContentReference(id, newVersion ? ++_lastWorkId : versions[loadedFrom].Page.ContentLink.WorkID);
			// Saved rises strictly, so that the newest version is the latest even within one clock tick.
			_lastSaved = DateTime.UtcNow > _lastSaved ? DateTime.UtcNow : _lastSaved.AddTicks(1);
			var saved = (page, new ContentVersion { ContentLink = page.ContentLink, Saved = _lastSaved });
			if (newVersion)
			{
				versions.Add(saved);
			}
			else
			{
				versions[loadedFrom] = saved;
			}

			return page.ContentLink;
		}

		/// <summary>
		/// An unknown reference throws KeyNotFoundException in this stub, unlike the CMS's loader,
		/// which throws ContentNotFoundException.
		/// </summary>
		public T Get<T>(ContentReference contentLink) where T : IContentData =>
			TryGet(contentLink, out T content) ? content : throw new KeyNotFoundException($"No content of type {typeof(T).Name} at {contentLink}");

		/// <summary>
		/// A plain reference gives the published version, or the newest where none is published;
		/// one with a WorkID gives that version.
		/// </summary>
		public bool TryGet<T>(ContentReference contentLink, out T content) where T : IContentData
		{
			var page = contentLink.WorkID != 0 ? Versions(contentLink.ID).FirstOrDefault(v => v.Page.ContentLink.WorkID == contentLink.WorkID).Page : Current(contentLink.ID);
			content = page is T found ? found : default;
			return page is T;
		}

		public IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContentData =>
			_contents.Keys.Select(Current).Where(p => p.ParentLink?.ID == contentLink.ID).OfType<T>().ToList();

		public IEnumerable<ContentReference> GetDescendents(ContentReference contentLink) =>
			GetChildren<PageData>(contentLink).SelectMany(c => GetDescendents(c.ContentLink).Prepend(new ContentReference(c.ContentLink.ID))).ToList();

		public IEnumerable<ContentVersion> List(ContentReference contentLink) => Versions(contentLink.ID).Select(v => v.Version).ToList();

		public void SetCommonDraft(ContentReference contentLink)
		{
			foreach (var version in List(contentLink))
			{
				version.IsCommonDraft = version.ContentLink.WorkID == contentLink.WorkID;
			}
		}

		private List<(PageData Page, ContentVersion Version)> Versions(int id) =>
			_contents.TryGetValue(id, out var versions) ? versions : new List<(PageData Page, ContentVersion Version)>();

		private PageData Current(int id) =>
			Versions(id).OrderByDescending(v => v.Page.Status == VersionStatus.Published).ThenByDescending(v => v.Version.Saved).FirstOrDefault().Page;
	}
}
