// Stand-in: the microscope (a device) as the application's microscope plug-in reports it.
using System;
using System.Collections.Generic;
using Maps.Common.Types;
using Maps.Plugins.Interfaces;

namespace LayerManager.Stubs
{
    public class StubMicroscope : IMicroscopeManager
    {
        private readonly string[] modes;

        public StubMicroscope(params string[] modes)
        {
            this.modes = modes;
            CurrentMode = modes[0];
        }

        public Guid PluginGuid { get; } = Guid.NewGuid();

        public bool IsConnected { get; set; } = true;

        public string MicroscopeModel { get; set; } = "Stand-in SEM";

        public string MicroscopeVersion { get; set; } = "1.0";

        public string CurrentMode { get; set; }

        public Position CurrentStagePosition { get; set; } = new Position
        {
            X = new Length(0), Y = new Length(0), Z = new Length(0), R = new Angle(0), AT = new Angle(0)
        };

        public IEnumerable<string> GetAllModes() => modes;
    }
}
