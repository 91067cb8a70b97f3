/*
 * Registers the CategoryMapper assembly as a protected shell module and adds its view location
 * expander to the Razor options while the container is being configured. The ModuleDependency
 * attributes make it run after the Shell UI and Web initialization modules.
 */
using System.Linq;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using EPiServer.Shell.Modules;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.Extensions.DependencyInjection;

namespace CategoryMapper
{
	[InitializableModule, ModuleDependency(typeof(EPiServer.Shell.UI.InitializationModule))]
	[ModuleDependency(typeof(EPiServer.Web.InitializationModule))]
	public class InitializationModule : IConfigurableModule
	{
		protected ServiceConfigurationContext ServiceConfigurationContext;

		public void ConfigureContainer(ServiceConfigurationContext serviceConfigurationContext)
		{
			ServiceConfigurationContext = serviceConfigurationContext;

			serviceConfigurationContext.Services.Configure<ProtectedModuleOptions>(
				options =>
				{
					// The name check stops the module from being added a second time if it is
					// already registered.
					if (!options.Items.Any(x => x.Name.Equals(@"CategoryMapper")))
					{
						var module = new ModuleDetails { Name = @"CategoryMapper" };
						module.Assemblies.Add(@"CategoryMapper");
						options.Items.Add(module);
					}
				});

			//make related views visible by adding location expander
			serviceConfigurationContext.Services.Configure<RazorViewEngineOptions>(ro =>
			{
				// The exact-type check keeps the options from holding two of these expanders.
				if (ro.ViewLocationExpanders.Any(v => v.GetType() == typeof(CategoryMapperModuleLocationExpander)))
				{
					return;
				}

				ro.ViewLocationExpanders.Add(new CategoryMapperModuleLocationExpander());
			});
		}

		public void Initialize(InitializationEngine context)
		{
		}

		public void Uninitialize(InitializationEngine context)
		{
		}
	}
}
