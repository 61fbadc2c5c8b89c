// Stand-in: the analytics service of the application, available, keeping its analytics templates
// in memory.
using System;
using System.Collections.Generic;
using Maps.Plugins.Interfaces.Services.AnalyticsService;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;
using Maps.Plugins.Services.AnalyticsService;

namespace LayerManager.Stubs
{
    public class StubAnalyticsService : IAnalyticsService, IAnalyticsProvider
    {
        private readonly Dictionary<Guid, StubAnalyticsTemplate> templates = new Dictionary<Guid, StubAnalyticsTemplate>();

        public bool IsAvailable { get; set; } = true;

        public bool IsTemplatesAvailable { get; set; } = true;

        public IAnalyticsProvider Current => this;

        public IAnalyticsTemplate CreateTemplate(Guid templateGuid, IAnalyticsDataset dataset)
        {
            var template = new StubAnalyticsTemplate();
            template.Dataset.Copy(dataset);
            templates[templateGuid] = template;
            return template;
        }

        public void SaveTemplate(Guid templateGuid, IAnalyticsDataset dataset)
        {
            if (!templates.ContainsKey(templateGuid)) templates[templateGuid] = new StubAnalyticsTemplate();
            templates[templateGuid].Dataset.Copy(dataset);
        }

        public bool HasTemplate(Guid templateGuid) => templates.ContainsKey(templateGuid);

        public IAnalyticsTemplate GetTemplate(Guid templateGuid) => templates[templateGuid];

        private class StubAnalyticsTemplate : IAnalyticsTemplate
        {
            public bool IsTemplateEnabled { get; set; }

            public IAnalyticsDataset Dataset { get; } = new AnalyticsDataset();
        }
    }
}
