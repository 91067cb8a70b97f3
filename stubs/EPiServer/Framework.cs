// A plain stand-in for the CMS's module, service and shell types, written from what the add-on
// calls; not the CMS's real API. The host (the example site) does what the CMS would do with them.
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.ServiceLocation
{
	public static class ServiceLocator
	{
		/// <summary>
		/// The host's service provider; the host sets it once it is built.
		/// </summary>
		public static IServiceProvider Current { get; set; }

		public static T GetInstance<T>(this IServiceProvider services) => services.GetRequiredService<T>();
	}

	public class ServiceConfigurationContext
	{
		public ServiceConfigurationContext(IServiceCollection services)
		{
			Services = services;
		}

		public IServiceCollection Services { get; }
	}
}

namespace EPiServer.Framework
{
	[AttributeUsage(AttributeTargets.Class)]
	public class InitializableModuleAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class ModuleDependencyAttribute : Attribute
	{
		public ModuleDependencyAttribute(Type dependency)
		{
			Dependency = dependency;
		}

		public Type Dependency { get; }
	}
}

namespace EPiServer.Framework.Initialization
{
	/// <summary>
	/// This stub's engine holds nothing; in the CMS the engine finds the initializable modules and
	/// runs them, while here the host calls the module's methods itself.
	/// </summary>
	public class InitializationEngine
	{
	}

	public interface IConfigurableModule
	{
		void ConfigureContainer(EPiServer.ServiceLocation.ServiceConfigurationContext context);
		void Initialize(InitializationEngine context);
		void Uninitialize(InitializationEngine context);
	}
}

namespace EPiServer.Shell.UI
{
	public class InitializationModule
	{
	}
}

namespace EPiServer.Web
{
	public class InitializationModule
	{
	}
}

namespace EPiServer.Shell.Modules
{
	public class ModuleDetails
	{
		public string Name { get; set; }
		public List<string> Assemblies { get; } = new List<string>();
	}

	public class ProtectedModuleOptions
	{
		public List<ModuleDetails> Items { get; } = new List<ModuleDetails>();
	}
}

namespace EPiServer.Shell.Navigation
{
	[AttributeUsage(AttributeTargets.Class)]
	public class MenuProviderAttribute : Attribute
	{
	}

	public interface IMenuProvider
	{
		IEnumerable<MenuItem> GetMenuItems();
	}

	public class MenuItem
	{
		public MenuItem(string text, string path, string url)
		{
			Text = text;
			Path = path;
			Url = url;
		}

		public string Text { get; }
		public string Path { get; }
		public string Url { get; }
		public Func<HttpContext, bool> IsAvailable { get; set; } = _ => true;
		public int SortIndex { get; set; }
		public string AuthorizationPolicy { get; set; }
	}

	public class UrlMenuItem : MenuItem
	{
		public UrlMenuItem(string text, string path, string url) : base(text, path, url)
		{
		}
	}
}
