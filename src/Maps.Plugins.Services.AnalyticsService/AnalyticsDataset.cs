/*
 * Holds a tile layer's analytics settings as a name-to-value dictionary. The private field carries
 * DataMember, so DataContract serialization persists it.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Maps.Plugins.Interfaces.Services.AnalyticsService;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;

namespace Maps.Plugins.Services.AnalyticsService
{
    /// <summary>
    /// The analytics dataset that a tile layer carries: its analytics settings by name.
    /// </summary>
    [DataContract]
    public class AnalyticsDataset : IAnalyticsDataset
    {
        [DataMember]
        private Dictionary<string, string> settings = new Dictionary<string, string>();

        public IDictionary<string, string> Settings => settings;

        public void Copy(IAnalyticsDataset source)
        {
            // Replaces the dictionary with a fresh copy of the source's entries, so later changes
            // on either side do not reach the other. A dictionary returned earlier by Settings is
            // no longer the one in use.
            settings = new Dictionary<string, string>(source.Settings);
        }

        public void ApplyTemplate(IAnalyticsTemplate template)
        {
            Copy(template.Dataset);
        }
    }
}
