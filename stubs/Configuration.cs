// Stand-ins: the application's configuration service with its settings, and its global
// configuration provider over app data folders below a root folder that the caller gives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Interfaces;

namespace LayerManager.Stubs
{
    /// <summary>Serves the settings objects it holds by the settings interface asked for.</summary>
    public class StubConfigurationService : IConfigurationService
    {
        public List<object> Settings { get; } = new List<object>
        {
            new TileSetTemplatesSettings(), new ProjectSettings(), new ViewerFontSettings()
        };

        public T GetSettings<T>() where T : class => Settings.OfType<T>().FirstOrDefault();
    }

    public class TileSetTemplatesSettings : ITileSetTemplatesSettings
    {
        public Dictionary<Version, List<Guid>> ImportedTemplatesByVersion { get; } = new Dictionary<Version, List<Guid>>();

        public List<Guid> TemplatesHistory { get; } = new List<Guid>();
    }

    public class ProjectSettings : IProjectSettings
    {
        public string DefaultAnnotationColor { get; set; } = "#FFFF00";

        public string DefaultSiteColor { get; set; } = "#00C000";
    }

    public class ViewerFontSettings : IViewerFontSettings
    {
        public string FontFamily { get; set; } = "Arial";

        public double FontSize { get; set; } = 12;

        public bool BoldText { get; set; }

        public bool ItalicText { get; set; }
    }

    /// <summary>
    /// App data in rootFolder; each version's data in a folder named by the version below it.
    /// The other folders there are the legacy versions' folders.
    /// </summary>
    public class StubConfigurationProvider : IConfigurationProvider
    {
        public StubConfigurationProvider(string rootFolder, string currentVersion)
        {
            AppDataFullPath = rootFolder;
            CurrentVersionAppDataFullPath = Path.Combine(rootFolder, currentVersion);
        }

        public string AppDataFullPath { get; }

        public string CurrentVersionAppDataFullPath { get; }

        public IEnumerable<string> LegacyVersionAppDataDirs => Directory.Exists(AppDataFullPath)
            ? Directory.GetDirectories(AppDataFullPath).Where(dir => Path.GetFullPath(dir) != Path.GetFullPath(CurrentVersionAppDataFullPath)).ToList()
            : new List<string>();
    }
}
