/*
 * Drives the example site end to end through WebApplicationFactory, starting a fresh site in each
 * test and signing in with the roles given through the User:Roles setting. Each test fetches the
 * Category Mapper's pages and reads the returned HTML with regular expressions, pulling out page
 * rows and checkbox states. UpdateForm rebuilds the update form's fields as a browser would post
 * them, so a test can tick or untick boxes and post them back. The tests cover menu access, the
 * descendants endpoint, the redirect after choosing a category, the screen's tree and ticks,
 * updates to published pages and drafts, a failing store, and refused posts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CategoryMapper;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

// ServiceLocator.Current and ContentReference.RootPage are static, so each test starts its own
// example site and the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CategoryMapperTests
{
	/// <summary>
	/// The category id is left off the end so that each test appends the one it needs, such as
	/// Screen + "5".
	/// </summary>
	private const string Screen = "/CategoryMapper/Mapping?categoryPropertyName=PageCategory&categoryId=";

	// The pages of example/site.json in tree order: Start, About, Team, Products, Widget (with a
	// draft), Contact (no PageCategory). Categories: News 2 (Local 3, World 4), Events 5.
	private static HttpClient Client(WebApplicationFactory<Program> site, string roles = null) =>
		site.WithWebHostBuilder(b => b.UseSetting("User:Roles", roles ?? "CmsAdmin"))
			.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

	/// <summary>
	/// The first input tag whose markup contains the given text decides the result: true when it
	/// carries checked="checked", false when it does not, and null when no such input exists.
	/// </summary>
	private static bool? Box(string html, string name)
	{
		var box = Regex.Match(html, $"<input [^>]*{Regex.Escape(name)}[^>]*>");
		return box.Success ? box.Value.Contains("checked=\"checked\"") : null;
	}

	/// <summary>
	/// Only cells whose text starts with a non-space are taken, so the result is the page names
	/// with their dash prefixes, one for each row.
	/// </summary>
	private static string[] Rows(string html) => Regex.Matches(html, "<td>(\\S[^<]*)</td>").Select(m => m.Groups[1].Value).ToArray();

	/// <summary>
	/// One entry for each of the six pages, from Pages[0] to Pages[5]; a page without a box, such
	/// as Contact, gives null.
	/// </summary>
	private static bool?[] Ticks(string html) => Enumerable.Range(0, 6).Select(i => Box(html, $"name=\"Pages[{i}].IsSelected\"")).ToArray();

	// The pages form's fields as a browser posts them, with the given boxes ticked or not.
	private static FormUrlEncodedContent UpdateForm(string html, Dictionary<int, bool> ticks)
	{
		// Only the inputs between the UpdateContents form's action and its closing tag are read,
		// so other forms on the page are not posted.
		var form = html[html.IndexOf("action=\"/CategoryMapper/UpdateContents\"")..];
		var fields = new List<KeyValuePair<string, string>>();
		foreach (Match input in Regex.Matches(form[..form.IndexOf("</form>")], "<input [^>]*name=\"([^\"]*)\"[^>]*value=\"([^\"]*)\""))
		{
			var name = input.Groups[1].Value;
			// A single digit is matched, so only Pages[0] to Pages[9] can be overridden; a
			// checkbox without such an index is looked up under -1 and keeps the state it has on
			// the page.
			var index = Regex.Match(name, @"Pages\[(\d)\]");
			// An input is matched only when its name comes before its value, so one without a
			// value attribute is not posted at all; text and hidden fields are posted with their
			// value, and a checkbox is posted as true only when ticked.
			if (!input.Value.Contains("checkbox"))
			{
				fields.Add(new(name, input.Groups[2].Value));
			}
			else if (ticks.TryGetValue(index.Success ? int.Parse(index.Groups[1].Value) : -1, out var tick) ? tick : input.Value.Contains("checked"))
			{
				fields.Add(new(name, "true"));
			}
		}

		return new FormUrlEncodedContent(fields);
	}

	[Fact]
	public async Task Menu_LinksTheScreenForAdminsOnly()
	{
		using var site = new WebApplicationFactory<Program>();
		var link = "<a href=\"/CategoryMapper/Mapping\">Category Mapper</a>";
		// The default role CmsAdmin sees the link, while Editors neither sees it nor reaches the
		// screen, which answers 403.
		Assert.Contains(link, await Client(site).GetStringAsync("/"));

		var editor = Client(site, "Editors");
		Assert.DoesNotContain(link, await editor.GetStringAsync("/"));
		Assert.Equal(HttpStatusCode.Forbidden, (await editor.GetAsync("/CategoryMapper/Mapping")).StatusCode);
	}

	[Fact]
	public async Task GetDecentents_AnswersTheSubtreeOrFailure()
	{
		using var site = new WebApplicationFactory<Program>();
		var client = Client(site);
		var start = JsonDocument.Parse(await (await client.PostAsync("/CategoryMapper/GetDecentents/2", null)).Content.ReadAsStringAsync()).RootElement;
		Assert.True(start.GetProperty("success").GetBoolean());
		// Page 2 has five descendants, ids 3 to 7, returned in any order and sorted here before
		// the comparison.
		Assert.Equal(new[] { 3, 4, 5, 6, 7 }, start.GetProperty("data").EnumerateArray().Select(e => e.GetInt32()).OrderBy(i => i));

		var unknown = JsonDocument.Parse(await (await client.PostAsync("/CategoryMapper/GetDecentents/99", null)).Content.ReadAsStringAsync()).RootElement;
		// An id with no page gives success false rather than an error status.
		Assert.False(unknown.GetProperty("success").GetBoolean());
	}

	[Fact]
	public async Task MappingPost_RedirectsToTheScreenWithTheFilter()
	{
		using var site = new WebApplicationFactory<Program>();
		var response = await Client(site).PostAsync("/CategoryMapper/Mapping", new FormUrlEncodedContent(new Dictionary<string, string> { ["Category"] = "5", ["CategoryPropertyName"] = "PageCategory" }));

		Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
		// The posted category and property name are carried into the query string, with categoryId
		// first.
		Assert.Equal("/CategoryMapper/Mapping?categoryId=5&categoryPropertyName=PageCategory", response.Headers.Location.OriginalString);
	}

	[Fact]
	public async Task Screen_ListsCategoriesAndThePageTreeWithTicks()
	{
		using var site = new WebApplicationFactory<Program>();
		var html = await Client(site).GetStringAsync(Screen + "2");

		// Categories are listed depth first under the Select Category option, with each level of
		// subcategory prefixed by three more dashes.
		Assert.Matches("Select Category</option>\\s*<option [^>]*>News</option>\\s*<option [^>]*>---Local</option>\\s*<option [^>]*>---World</option>\\s*<option [^>]*>Events<", html);
		Assert.Equal(new[] { "Start", "---About", "------Team", "---Products", "------Widget", "---Contact" }, Rows(html));
		// For News (2), every page but Products holds the category, and Contact, having no
		// PageCategory, has no box.
		Assert.Equal(new bool?[] { true, true, true, false, true, null }, Ticks(html));
		Assert.True(Box(html, "selectBranch(this, 3)"));
		Assert.False(Box(html, "selectBranch(this, 2)"));
		Assert.Null(Box(html, "selectBranch(this, 4)"));
	}

	[Fact]
	public async Task Update_AddsAndRemovesTheCategoryAndKeepsDraftsUnpublished()
	{
		using var site = new WebApplicationFactory<Program>();
		var client = Client(site);
		var html = await client.GetStringAsync(Screen + "5");
		// For Events (5), only About and Products start out ticked.
		Assert.Equal(new bool?[] { false, true, false, true, false, null }, Ticks(html));

		// About is unticked, Team and Widget are ticked, and Start and Products keep their state
		// from the page.
		var form = UpdateForm(html, new Dictionary<int, bool> { [1] = false, [2] = true, [4] = true });
		Assert.Equal(HttpStatusCode.Redirect, (await client.PostAsync("/CategoryMapper/UpdateContents", form)).StatusCode);

		html = await client.GetStringAsync(Screen + "5");
		// After the redirect, the screen shows About without Events and Team and Widget with it,
		// while Products is unchanged.
		Assert.Equal(new bool?[] { false, false, true, true, true, null }, Ticks(html));
		// Widget's draft, with Local, gains Events too but stays unpublished.
		Assert.Equal(new bool?[] { false, false, false, false, false, null }, Ticks(await client.GetStringAsync(Screen + "3")));
		// The draft now holds News, Local and Events.
		Assert.Equal(new[] { 2, 3, 5 }, Draft().Order());

		// Unticking Widget removes Events from its published version and from its draft, which
		// goes back to News and Local, and still leaves Local unpublished.
		await client.PostAsync("/CategoryMapper/UpdateContents", UpdateForm(html, new Dictionary<int, bool> { [4] = false }));
		Assert.False(Ticks(await client.GetStringAsync(Screen + "5"))[4]);
		Assert.False(Ticks(await client.GetStringAsync(Screen + "3"))[4]);
		Assert.Equal(new[] { 2, 3 }, Draft().Order());
	}

	[Fact]
	public async Task Update_FailsWhenASaveFails()
	{
		using var example = new WebApplicationFactory<Program>();
		// The replacement repository wraps the site's own store, taken from the IContentLoader
		// registration, so pages still load and every save throws.
		var site = example.WithWebHostBuilder(b => b.ConfigureTestServices(services =>
			services.AddSingleton<IContentRepository>(provider => new FailingSaves((InMemoryContentStore)provider.GetRequiredService<IContentLoader>()))));
		var client = Client(site);
		var form = UpdateForm(await client.GetStringAsync(Screen + "5"), new Dictionary<int, bool> { [0] = true });

		// Ticking Start for Events needs at least one save, and the thrown error surfaces as 500.
		Assert.Equal(HttpStatusCode.InternalServerError, (await client.PostAsync("/CategoryMapper/UpdateContents", form)).StatusCode);
	}

	// Widget's newest version, where the editor's draft is, in the store of the site last started.
	private static CategoryList Draft() =>
		(CategoryList)ServiceLocator.Current.GetInstance<IContentRepository>().Get<PageData>(new ContentReference(6)).GetCategoryMapperLatestVersion()["PageCategory"];

	// The example site's store, whose saves fail as a real store's may.
	private class FailingSaves(InMemoryContentStore store) : IContentRepository
	{
		/// <summary>
		/// Every save fails, while all reads pass through to the wrapped store.
		/// </summary>
		public ContentReference Save(IContent content, SaveAction action, AccessLevel access) => throw new InvalidOperationException("The store is down.");
		public T Get<T>(ContentReference contentLink) where T : IContentData => store.Get<T>(contentLink);
		public bool TryGet<T>(ContentReference contentLink, out T content) where T : IContentData => store.TryGet(contentLink, out content);
		public IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContentData => store.GetChildren<T>(contentLink);
		public IEnumerable<ContentReference> GetDescendents(ContentReference contentLink) => store.GetDescendents(contentLink);
	}

	[Fact]
	public async Task Update_WithoutACategoryChangesNoPage()
	{
		using var site = new WebApplicationFactory<Program>();
		var client = Client(site);
		// Category 0 is named and Products is ticked.
		var form = UpdateForm(await client.GetStringAsync(Screen + "0"), new Dictionary<int, bool> { [3] = true });
		await client.PostAsync("/CategoryMapper/UpdateContents", form);

		// No page gains id 0, and Widget's draft, with Local, stays unpublished.
		Assert.Equal(new bool?[] { false, false, false, false, false, null }, Ticks(await client.GetStringAsync(Screen + "0")));
		Assert.Equal(new bool?[] { false, false, false, false, false, null }, Ticks(await client.GetStringAsync(Screen + "3")));
	}

	[Fact]
	public async Task Screen_WithoutAPropertyNameHasNoBoxes()
	{
		using var site = new WebApplicationFactory<Program>();
		var html = await Client(site).GetStringAsync("/CategoryMapper/Mapping?categoryId=2&categoryPropertyName=");

		// The six page rows are still listed, but no page has a box when no property name is
		// given.
		Assert.Equal(6, Rows(html).Length);
		Assert.All(Ticks(html), tick => Assert.Null(tick));
	}

	[Fact]
	public async Task Update_WithoutTheTokenIsRefused()
	{
		using var site = new WebApplicationFactory<Program>();
		var client = Client(site);
		// A hand-built form with only these four fields, lacking the request token that the
		// screen's form carries, is refused with 400, and Start does not gain Events.
		var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["Category"] = "5", ["CategoryPropertyName"] = "PageCategory", ["Pages[0].ContentId"] = "2", ["Pages[0].IsSelected"] = "true" });

		Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/CategoryMapper/UpdateContents", form)).StatusCode);
		Assert.False(Ticks(await client.GetStringAsync(Screen + "5"))[0]);
	}
}
