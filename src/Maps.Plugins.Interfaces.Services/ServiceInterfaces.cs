using System.Collections.Generic;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IConfigurationService
    {
        T GetSettings<T>() where T : class;
    }

    /// <summary>
    /// Where the application keeps its data: the app data folder, the current version's folder
    /// below it, and the folders of older versions.
    /// </summary>
    public interface IConfigurationProvider
    {
        string AppDataFullPath { get; }

        string CurrentVersionAppDataFullPath { get; }

        IEnumerable<string> LegacyVersionAppDataDirs { get; }
    }
}
