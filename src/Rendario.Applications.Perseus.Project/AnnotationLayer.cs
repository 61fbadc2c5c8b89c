/*
 * Holds the data of an annotation: its stage position, rotation, size, colour, label font and
 * where it was made. The classes are plain property holders with no logic; FontFormat alone cannot
 * change once it is built through its constructor.
 */
using System;
using System.Drawing;
using Rendario.Applications.SAL;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// A marked area, or a site when it has no size, at a stage position.
    /// </summary>
    public class AnnotationLayer : ILayer
    {
        /// <summary>
        /// Each instance gets a fresh Guid at creation, and with no setter it stays fixed for the
        /// object's life.
        /// </summary>
        public Guid Guid { get; } = Guid.NewGuid();
        public string DisplayName { get; set; }
        public Guid PluginGuid { get; set; }
        public Position StagePosition { get; set; }
        public Angle LayerRotation { get; set; }
        public SizeLength Size { get; set; }
        public bool IsArea { get; set; }
        public bool HiddenInTreeview { get; set; }
        /// <summary>
        /// This is a System.Drawing.Color, whereas IProjectSettings gives its default colours as
        /// strings.
        /// </summary>
        public Color Color { get; set; }
        public FontFormat FontFormat { get; set; }
        public bool ShowCenterCrosshairs { get; set; }
        public AnnotationLayerMicroscopeData MicroscopeData { get; set; }
    }

    /// <summary>
    /// Where an annotation was made.
    /// </summary>
    public class AnnotationLayerMicroscopeData
    {
        public string ComputerName { get; set; }
        public string ApplicationVersion { get; set; }
        /// <summary>
        /// Kept apart from the layer's own PluginGuid, so the two can differ.
        /// </summary>
        public Guid PluginGuid { get; set; }
        public string MicroscopeModel { get; set; }
        public string MicroscopeVersion { get; set; }
    }

    public class FontFormat
    {
        public FontFormat(string fontFamily, double fontSize, bool bold, bool italic)
        {
            FontFamily = fontFamily;
            FontSize = fontSize;
            Bold = bold;
            Italic = italic;
        }

        public string FontFamily { get; }
        public double FontSize { get; }
        public bool Bold { get; }
        public bool Italic { get; }
    }
}
