using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// A saved tile layer to make new layers from, for one microscope mode. Every change of a
    /// value raises PropertyChanged.
    /// </summary>
    [DataContract]
    public class TileSetTemplate : INotifyPropertyChanged
    {
        public const string DefaultTemplateName = "Default";

        [DataMember] private Guid guid = Guid.NewGuid();
        [DataMember] private string displayName;
        [DataMember] private string mode;
        [DataMember] private string appVersion;
        [DataMember] private bool isFactory;
        [DataMember] private bool isDefault;
        [DataMember] private TileLayer tileLayer;

        public event PropertyChangedEventHandler PropertyChanged;

        public Guid Guid { get => guid; set => Set(ref guid, value); }
        public string DisplayName { get => displayName; set => Set(ref displayName, value); }
        public string Mode { get => mode; set => Set(ref mode, value); }
        public string AppVersion { get => appVersion; set => Set(ref appVersion, value); }

        /// <summary>
        /// Made by the application for a mode, not by the user.
        /// </summary>
        public bool IsFactory { get => isFactory; set => Set(ref isFactory, value); }

        /// <summary>
        /// The template a mode starts with.
        /// </summary>
        public bool IsDefault { get => isDefault; set => Set(ref isDefault, value); }

        public TileLayer TileLayer { get => tileLayer; set => Set(ref tileLayer, value); }

        /// <summary>
        /// Parameters of other plug-ins, by plug-in Guid.
        /// </summary>
        [DataMember]
        public IDictionary<Guid, object> ExternalPluginParameters { get; private set; } = new Dictionary<Guid, object>();

        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
