/*
 * Lengths and angles that store their value in SI units in the inherited RawValue. Each
 * constructor converts the given unit into metres or radians, and GetValue converts back. The
 * operators combine raw values and build their result in metres or radians, so no second
 * conversion happens. SizeLength pairs two such lengths as a width and a height.
 */
using System;
using System.Runtime.Serialization;
using Rendario.Common.Quantities;

namespace Rendario.Types
{
    public enum LinearUnit
    {
        Meters,
        Millimeters,
        Micrometers,
        Nanometers
    }

    public enum AngleUnit
    {
        Radians,
        Degrees
    }

    /// <summary>
    /// KnownType lets data contract serialization accept the Rendario.Common.Quantities.Length
    /// subclass wherever this Length is declared.
    /// </summary>
    [DataContract]
    [KnownType(typeof(Rendario.Common.Quantities.Length))]
    public class Length : Quantity
    {
        /// <summary>
        /// The value is scaled to metres once, here. For example, 250 millimetres is stored as 250
        /// × 1e-3 = 0.25.
        /// </summary>
        public Length(double value, LinearUnit unit)
            : base(value * MetersPer(unit))
        { }

        /// <summary>
        /// This divides by the same factor the constructor used, so a raw 0.25 read in micrometres
        /// gives 0.25 / 1e-6 = 250000.
        /// </summary>
        public double GetValue(LinearUnit unit) => RawValue / MetersPer(unit);

        public static Length operator +(Length a, Length b) => new Length(a.RawValue + b.RawValue, LinearUnit.Meters);

        public static Length operator -(Length a, Length b) => new Length(a.RawValue - b.RawValue, LinearUnit.Meters);

        private static double MetersPer(LinearUnit unit)
        {
            switch (unit)
            {
                case LinearUnit.Millimeters: return 1e-3;
                case LinearUnit.Micrometers: return 1e-6;
                case LinearUnit.Nanometers: return 1e-9;
                // Meters, and any value outside the enum, use factor 1, so such a value is taken
                // as metres.
                default: return 1;
            }
        }
    }

    [DataContract]
    public class Angle : Quantity
    {
        /// <summary>
        /// Each read builds a new zero-radian angle rather than handing out one shared instance.
        /// </summary>
        public static Angle Empty => new Angle(0, AngleUnit.Radians);

        /// <summary>
        /// Degrees are converted to radians, so 90 degrees is stored as π/2 ≈ 1.5708; any other
        /// unit is kept as radians.
        /// </summary>
        public Angle(double value, AngleUnit unit)
            : base(unit == AngleUnit.Degrees ? value * Math.PI / 180 : value)
        { }

        public double GetValue(AngleUnit unit) => unit == AngleUnit.Degrees ? RawValue * 180 / Math.PI : RawValue;

        public static Angle operator -(Angle a, Angle b) => new Angle(a.RawValue - b.RawValue, AngleUnit.Radians);
    }

    public class SizeLength
    {
        public SizeLength(Length width, Length height)
        {
            Width = width;
            Height = height;
        }

        public SizeLength(double width, double height, LinearUnit unit)
            : this(new Length(width, unit), new Length(height, unit))
        { }

        public Length Width { get; }

        public Length Height { get; }
    }
}
