using System.Linq;
using System.Windows;

namespace Rendario.Common
{
    public static class Utilities
    {
        /// <summary>
        /// True when every corner of polygon A lies inside (or on the edge of) the convex polygon B.
        /// </summary>
        public static bool IsPolygonAFullyContainedInPolygonB(Point[] polygonA, Point[] polygonB)
        {
            return polygonA.All(point => IsPointInConvexPolygon(point, polygonB));
        }

        private static bool IsPointInConvexPolygon(Point point, Point[] polygon)
        {
            bool hasPositive = false, hasNegative = false;
            for (var i = 0; i < polygon.Length; i++)
            {
                var a = polygon[i];
                var b = polygon[(i + 1) % polygon.Length];
                var cross = (b.X - a.X) * (point.Y - a.Y) - (b.Y - a.Y) * (point.X - a.X);
                hasPositive |= cross > 1e-9;
                hasNegative |= cross < -1e-9;
            }

            return !(hasPositive && hasNegative);
        }
    }
}
