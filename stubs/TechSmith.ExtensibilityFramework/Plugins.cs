/*
 * Stand-in for the host application's plug-in SDK (TechSmith.ExtensibilityFramework), which can't be had:
 * only the members this plug-in calls, with the one call through which the host loads a plug-in.
 */
using System;
using System.Collections.Generic;

namespace TechSmith.ExtensibilityFramework
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginMetadataAttribute : Attribute
    {
        public PluginMetadataAttribute(string id, string version)
        {
            Id = id;
            Version = version;
        }

        public string Id { get; }
        public string Version { get; }
    }

    public interface IFeatureModule
    {
    }
}

namespace TechSmith.ExtensibilityFramework.Plugins
{
    public interface IPluginContext
    {
        IntPtr GetParentWindowHwnd();
    }

    /// <summary>
    /// What the host hands a plug-in: its window and a settings folder for each module.
    /// </summary>
    public interface IAppContextProvider
    {
        IPluginContext PluginContext { get; }
        string GetSettingsDirectory(string moduleId);
    }

    public abstract class TechSmithPlugin
    {
        public abstract string Name { get; }
        public abstract string Description { get; }
        public IAppContextProvider ContextProvider { get; private set; }

        protected abstract IEnumerable<IFeatureModule> CreateModules(string moduleId);

        /// <summary>
        /// The host's call: hands the plug-in its context and takes its modules, named by the plug-in's metadata id.
        /// </summary>
        public IEnumerable<IFeatureModule> Load(IAppContextProvider contextProvider)
        {
            ContextProvider = contextProvider;
            var metadata = (PluginMetadataAttribute)Attribute.GetCustomAttribute(GetType(), typeof(PluginMetadataAttribute));
            return CreateModules(metadata.Id);
        }
    }

    public abstract class FeatureModule : IFeatureModule
    {
        protected FeatureModule(TechSmithPlugin plugin, IAppContextProvider appContextProvider, string moduleId)
        {
            SettingsDirectory = appContextProvider.GetSettingsDirectory(moduleId);
            PluginContext = appContextProvider.PluginContext;
        }

        public string SettingsDirectory { get; }
        public IPluginContext PluginContext { get; }
    }
}
