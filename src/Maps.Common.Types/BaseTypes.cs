namespace Maps.Common.Types
{
    /// <summary>
    /// A length as plug-ins see it, in metres.
    /// </summary>
    public struct Length
    {
        public Length(double meters)
        {
            Meters = meters;
        }

        public double Meters { get; }

        public double Micrometers => Meters * 1e6;
    }

    /// <summary>
    /// An angle as plug-ins see it, in radians.
    /// </summary>
    public struct Angle
    {
        public Angle(double radians)
        {
            Radians = radians;
        }

        public double Radians { get; }
    }

    /// <summary>
    /// A stage position as plug-ins see it; a part that is not known is null.
    /// </summary>
    public struct Position
    {
        public Length? X { get; set; }
        public Length? Y { get; set; }
        public Length? Z { get; set; }
        public Angle? R { get; set; }
        public Angle? AT { get; set; }
    }
}
