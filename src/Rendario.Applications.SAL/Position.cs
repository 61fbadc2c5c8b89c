using System.Runtime.Serialization;
using Rendario.Types;

namespace Rendario.Applications.SAL
{
    /// <summary>
    /// A stage position: X, Y, Z, the stage rotation R and the tilt AT. A value type, so a
    /// position read from a layer is edited as a copy and assigned back. Any part may be null.
    /// </summary>
    [DataContract]
    public struct Position
    {
        public Position(Length x, Length y, Length z, Angle r, Angle at)
        {
            X = x;
            Y = y;
            Z = z;
            R = r;
            AT = at;
        }

        [DataMember] public Length X { get; set; }
        [DataMember] public Length Y { get; set; }
        [DataMember] public Length Z { get; set; }
        [DataMember] public Angle R { get; set; }
        [DataMember] public Angle AT { get; set; }

        /// <summary>
        /// A copy of the position; Z and the tilt are left out when their flag is false.
        /// </summary>
        public Position Copy(bool withZ = true, bool withTilt = true)
        {
            return new Position(X, Y, withZ ? Z : null, R, withTilt ? AT : null);
        }
    }
}
