/*
 * Registers the plugin with the extensibility framework and creates its two feature modules, an
 * output and an import. Both share this plugin instance, its context provider and the module id.
 */
using OneDriveForBusiness.FileManagement;
using OneDriveForBusiness.Import;
using System.Collections.Generic;
using TechSmith.ExtensibilityFramework;
using TechSmith.ExtensibilityFramework.Plugins;

namespace OneDriveForBusiness
{
    /// <summary>
    /// Gives the host the plugin's identifier and version string.
    /// </summary>
    [PluginMetadata("{808B71EE-F742-4561-9EEA-B75D85DFF706}", "4.6")]
    public sealed class OneDriveForBusinessPlugin : TechSmithPlugin
    {
        public override string Name
        {
            get { return Properties.Resources.OutputName; }
        }

        public override string Description
        {
            get { return Properties.Resources.OutputDescription; }
        }

        protected override IEnumerable<IFeatureModule> CreateModules(string moduleId)
        {
            return new List<IFeatureModule>
                {
                    new OneDriveForBusinessOutput(this, ContextProvider, moduleId),
                    new OneDriveForBusinessImport(this, ContextProvider, moduleId)
                };
        }
    }
}
