/*
 * Declares the analytics contract. The service exposes a current provider, and the provider
 * creates, saves and looks up analytics templates keyed by a tile set template Guid. Each template
 * carries a dataset that a tile layer's dataset can copy or apply.
 */
using System;
using System.Collections.Generic;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;

namespace Maps.Plugins.Interfaces.Services.AnalyticsService
{
    public interface IAnalyticsService
    {
        bool IsAvailable { get; }

        IAnalyticsProvider Current { get; }
    }

    /// <summary>
    /// Keeps an analytics template per tile set template Guid.
    /// </summary>
    public interface IAnalyticsProvider
    {
        bool IsAvailable { get; }

        bool IsTemplatesAvailable { get; }

        /// <summary>
        /// CreateTemplate and SaveTemplate key by the same template Guid that HasTemplate and
        /// GetTemplate look up.
        /// </summary>
        IAnalyticsTemplate CreateTemplate(Guid templateGuid, IAnalyticsDataset dataset);

        void SaveTemplate(Guid templateGuid, IAnalyticsDataset dataset);

        bool HasTemplate(Guid templateGuid);

        IAnalyticsTemplate GetTemplate(Guid templateGuid);
    }

    public interface IAnalyticsTemplate
    {
        bool IsTemplateEnabled { get; set; }

        IAnalyticsDataset Dataset { get; }
    }
}

namespace Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset
{
    /// <summary>
    /// The analytics settings of a tile layer.
    /// </summary>
    public interface IAnalyticsDataset
    {
        IDictionary<string, string> Settings { get; }

        void Copy(IAnalyticsDataset source);

        void ApplyTemplate(IAnalyticsTemplate template);
    }
}
