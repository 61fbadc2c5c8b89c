// Stand-ins: the application's own services (logging, projects, histograms, image pyramids,
// viewer, translation, version info), small but working, for running the layer manager
// outside the application.
using System;
using System.Collections.Generic;
using System.IO;
using Maps.Common.Services;
using Maps.Common.Services.Logging;
using IMicroscopeManager = Maps.Plugins.Interfaces.IMicroscopeManager;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace LayerManager.Stubs
{
    /// <summary>Writes each message as a line.</summary>
    public class StubLoggingService : ILoggingService
    {
        private readonly TextWriter writer;

        public StubLoggingService(TextWriter writer)
        {
            this.writer = writer;
        }

        public void LogInfo(string message, Originator originator) => Write("INFO", message, null);

        public void LogWarning(string message, Originator originator, Exception exception) => Write("WARNING", message, exception);

        public void LogError(string message, Originator originator, Exception exception) => Write("ERROR", message, exception);

        public void LogTrace(string message, Originator originator, Exception exception) => Write("TRACE", message, exception);

        private void Write(string level, string message, Exception exception)
        {
            writer.WriteLine(exception == null ? $"{level} {message}" : $"{level} {message}: {exception.Message}");
        }
    }

    /// <summary>Holds the open project; saving writes its layer tree to project.layers in its folder.</summary>
    public class StubProjectService : IProjectService
    {
        public const string FileName = "project.layers";

        public PerseusProject CurrentProject { get; set; }

        public void SaveProject(PerseusProject project, bool overwrite, bool showDialog)
        {
            Directory.CreateDirectory(project.FileSystemLocation);
            var lines = new List<string>();
            foreach (var group in project.LayerGroups) AddLines(group, "", lines);
            File.WriteAllLines(Path.Combine(project.FileSystemLocation, FileName), lines);
        }

        private static void AddLines(ILayer layer, string indent, List<string> lines)
        {
            lines.Add($"{indent}{layer.Guid} {layer.DisplayName}");
            if (layer is ILayerGroup group)
            {
                foreach (var child in group.Layers) AddLines(child, indent + "  ", lines);
            }
        }
    }

    /// <summary>Keeps a histogram per channel Guid; exporting writes it into the target project's Histograms folder.</summary>
    public class StubHistogramService : IHistogramService
    {
        public Dictionary<Guid, int[]> Histograms { get; } = new Dictionary<Guid, int[]>();

        public void UnregisterHistogram(Guid channelGuid) => Histograms.Remove(channelGuid);

        public void ExportHistogramToProject(Guid sourceChannelGuid, PerseusProject targetProject, Guid targetChannelGuid)
        {
            var folder = Path.Combine(targetProject.FileSystemLocation, "Histograms");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, $"{targetChannelGuid}.txt"), string.Join(",", Histograms[sourceChannelGuid]));
        }
    }

    /// <summary>Builds no pyramids: it keeps the layers waiting for an update and those refreshed.</summary>
    public class StubImagePyramidManager : IImagePyramidManager
    {
        public List<TileLayer> QueuedUpdates { get; } = new List<TileLayer>();

        public List<TileLayer> Refreshed { get; } = new List<TileLayer>();

        public List<Guid> ClearedChannels { get; } = new List<Guid>();

        public void StopQueuedPyramidUpdates(TileLayer tileLayer) => QueuedUpdates.RemoveAll(layer => layer == tileLayer);

        public void ClearPyramid(Guid channelGuid, bool deleteFiles) => ClearedChannels.Add(channelGuid);

        public void RefreshTileLayer(TileLayer tileLayer) => Refreshed.Add(tileLayer);
    }

    /// <summary>Counts the open suspensions of drawing.</summary>
    public class StubViewerSuspendService : IViewerSuspendService
    {
        public int Suspensions { get; private set; }

        public IDisposable SuspendDrawing(string reason)
        {
            Suspensions++;
            return new Resumer(this);
        }

        private class Resumer : IDisposable
        {
            private StubViewerSuspendService service;

            public Resumer(StubViewerSuspendService service)
            {
                this.service = service;
            }

            public void Dispose()
            {
                if (service != null) service.Suspensions--;
                service = null;
            }
        }
    }

    /// <summary>Looks texts up by uid; an unknown uid stays as it is.</summary>
    public class StubTranslationService : ITranslationService
    {
        private readonly IDictionary<string, string> texts;

        public StubTranslationService(IDictionary<string, string> texts)
        {
            this.texts = texts;
        }

        public string Translate(string uid) => texts.TryGetValue(uid, out var text) ? text : uid;
    }

    public class StubApplication : IPerseusApplication
    {
        public IMicroscopeManager ActiveMicroscopeManager { get; set; }
    }

    public class StubApplicationInfo : IPerseusApplicationInfo
    {
        public StubApplicationInfo(string version)
        {
            Version = version;
        }

        public string Version { get; }
    }
}
