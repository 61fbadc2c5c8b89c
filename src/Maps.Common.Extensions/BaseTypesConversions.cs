/*
 * Converts between the plug-in value types (metres, radians) and the application's Length, Angle,
 * quantity and SAL position types. The aliases keep the clashing names apart: Base names are the
 * plug-in side, and unprefixed names are the application side. Most conversions are extension
 * methods, but the two ToQuantity helpers are plain static methods.
 */
using BaseAngle = Maps.Common.Types.Angle;
using BaseLength = Maps.Common.Types.Length;
using BasePosition = Maps.Common.Types.Position;
using Angle = Rendario.Types.Angle;
using AngleUnit = Rendario.Types.AngleUnit;
using Length = Rendario.Types.Length;
using LinearUnit = Rendario.Types.LinearUnit;
using QuantityLength = Rendario.Common.Quantities.Length;
using SalPosition = Rendario.Applications.SAL.Position;

namespace Maps.Common.Extensions
{
    /// <summary>
    /// Conversions between the plug-in facing value types and the application's quantities. A
    /// missing (null) quantity becomes zero.
    /// </summary>
    public static class BaseTypesConversions
    {
        /// <summary>
        /// A null length yields a zero value rather than null, because the plug-in struct cannot be
        /// null. RawValue is passed on unchanged.
        /// </summary>
        public static BaseLength ToBaseType(this Length length) => new BaseLength(length?.RawValue ?? 0);

        public static BaseAngle ToBaseType(this Angle angle) => new BaseAngle(angle?.RawValue ?? 0);

        /// <summary>
        /// The result is always in metres; for example, 0.001 m becomes Length(0.001, Meters).
        /// </summary>
        public static Length ToRendarioType(this BaseLength length) => new Length(length.Meters, LinearUnit.Meters);

        public static Angle ToRendarioType(this BaseAngle angle) => new Angle(angle.Radians, AngleUnit.Radians);

        public static QuantityLength ToQuantity(BaseLength length) => new QuantityLength(length.Meters);

        public static Angle ToQuantity(BaseAngle angle) => angle.ToRendarioType();

        /// <summary>
        /// Each part is converted only if it has a value, so an unknown axis stays null in the SAL
        /// position. This differs from ToBaseType, which turns null into zero.
        /// </summary>
        public static SalPosition ToSal(this BasePosition position)
        {
            return new SalPosition(
                position.X.HasValue ? ToQuantity(position.X.Value) : null,
                position.Y.HasValue ? ToQuantity(position.Y.Value) : null,
                position.Z.HasValue ? ToQuantity(position.Z.Value) : null,
                position.R.HasValue ? ToQuantity(position.R.Value) : null,
                position.AT.HasValue ? ToQuantity(position.AT.Value) : null);
        }
    }
}
