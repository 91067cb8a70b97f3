// The example site: it plays the CMS host's part for the add-on, on the stand-in from stubs/EPiServer.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using EPiServer.Shell.Modules;
using EPiServer.Shell.Navigation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

var builder = WebApplication.CreateBuilder(args);
// The module is built by hand and its ConfigureContainer runs before builder.Build(), because the
// service collection can no longer be changed once the app is built.
var module = new CategoryMapper.InitializationModule();
module.ConfigureContainer(new ServiceConfigurationContext(builder.Services));

// The SiteData setting names the data file, relative to the content root, and falls back to
// site.json.
var site = SiteData.Load(Path.Combine(builder.Environment.ContentRootPath, builder.Configuration["SiteData"] ?? "site.json"));
var store = new InMemoryContentStore();
// The pages are saved into the store before any service is resolved, and RootPage is the root's
// reference as SavePages returns it.
ContentReference.RootPage = site.SavePages(store);
// One store object answers all three interfaces, so a save through the repository is seen by later
// loads and version lists.
builder.Services.AddSingleton<IContentLoader>(store);
builder.Services.AddSingleton<IContentRepository>(store);
builder.Services.AddSingleton<IContentVersionRepository>(store);
builder.Services.AddSingleton(new CategoryRepository(site.Categories));

builder.Services.AddControllersWithViews();
builder.Services.AddAuthentication("StandIn").AddScheme<Microsoft.AspNetCore.Authentication.AuthenticationSchemeOptions, StandInSignIn>("StandIn", null);
// Any one of the three roles meets the policy, so the default role CmsAdmin passes it and a user
// with only Editors does not.
builder.Services.AddAuthorization(options => options.AddPolicy("episerver:cmsadmin", policy => policy.RequireRole("CmsAdmin", "WebAdmins", "Administrators")));

var app = builder.Build();
// Set after Build and before Initialize, so the module can reach the built services through the
// locator.
ServiceLocator.Current = app.Services;
module.Initialize(new InitializationEngine());
app.Lifetime.ApplicationStopping.Register(() => module.Uninitialize(new InitializationEngine()));

// Authentication runs first so that the role claims from StandInSignIn exist when the policies are
// checked.
app.UseAuthentication();
app.UseAuthorization();

// The shell's menu: the items of each module's menu providers that this user may see.
app.MapGet("/", async (HttpContext context, IOptions<ProtectedModuleOptions> modules, IAuthorizationService authorization) =>
{
	var html = new StringBuilder("<!DOCTYPE html><html><head><title>Site admin</title></head><body><h1>Site admin</h1><ul>");
	// Each assembly named by a protected module is loaded and scanned for classes that both carry
	// MenuProvider and implement IMenuProvider; each is created with its parameterless
	// constructor, and its items are kept when IsAvailable allows this request, in SortIndex
	// order.
	var items = modules.Value.Items.SelectMany(m => m.Assemblies).SelectMany(a => Assembly.Load(a).GetTypes())
		.Where(t => t.GetCustomAttribute<MenuProviderAttribute>() != null && typeof(IMenuProvider).IsAssignableFrom(t))
		.SelectMany(t => ((IMenuProvider)Activator.CreateInstance(t)).GetMenuItems())
		.Where(i => i.IsAvailable(context)).OrderBy(i => i.SortIndex);
	foreach (var item in items)
	{
		// An item with no policy is shown to everyone; otherwise it is shown only when this user
		// passes that policy.
		if (item.AuthorizationPolicy == null || (await authorization.AuthorizeAsync(context.User, item.AuthorizationPolicy)).Succeeded)
		{
			html.Append($"<li><a href=\"{WebUtility.HtmlEncode(item.Url)}\">{WebUtility.HtmlEncode(item.Text)}</a></li>");
		}
	}

	return Results.Content(html.Append("</ul></body></html>").ToString(), "text/html");
});
app.MapControllers();

app.Run();
