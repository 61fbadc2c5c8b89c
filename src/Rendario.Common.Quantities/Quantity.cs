using System.Runtime.Serialization;

namespace Rendario.Common.Quantities
{
    /// <summary>
    /// A physical quantity; its raw value is in SI units (metres, radians) or, for a plain
    /// number such as an overlap percentage, the number itself.
    /// </summary>
    [DataContract]
    public class Quantity
    {
        public Quantity(double rawValue)
        {
            RawValue = rawValue;
        }

        [DataMember]
        public double RawValue { get; private set; }

        public double Value => RawValue;

        public static explicit operator double(Quantity quantity) => quantity.RawValue;
    }

    /// <summary>
    /// A length given in metres.
    /// </summary>
    [DataContract]
    public class Length : Rendario.Types.Length
    {
        public Length(double meters)
            : base(meters, Rendario.Types.LinearUnit.Meters)
        { }
    }
}
