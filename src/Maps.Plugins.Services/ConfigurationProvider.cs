using System.Collections.Generic;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Services
{
    /// <summary>
    /// The configuration of one project: the project, with the application's folders taken from
    /// the global provider.
    /// </summary>
    public class ConfigurationProvider : IConfigurationProvider
    {
        private readonly IConfigurationProvider globalProvider;

        public ConfigurationProvider(PerseusProject project, IConfigurationProvider globalProvider)
        {
            Project = project;
            this.globalProvider = globalProvider;
        }

        public PerseusProject Project { get; }

        public string AppDataFullPath => globalProvider.AppDataFullPath;

        public string CurrentVersionAppDataFullPath => globalProvider.CurrentVersionAppDataFullPath;

        public IEnumerable<string> LegacyVersionAppDataDirs => globalProvider.LegacyVersionAppDataDirs;
    }
}
