using System;
using Rendario.Common.Quantities;
using Length = Rendario.Types.Length;
using LinearUnit = Rendario.Types.LinearUnit;

namespace Maps.Common.TilingMath
{
    /// <summary>
    /// Places the tiles of a grid on the stage. The origin is the centre of the grid; column 0
    /// is the west edge and row 0 the north edge, Y growing northward. Each tile after the first
    /// of a row or column adds only its share that does not overlap (overlap in percent).
    /// </summary>
    public class StagePositioning
    {
        private readonly double originX;
        private readonly double originY;
        private readonly Length tileHfw;
        private readonly Length tileVfw;
        private readonly Quantity overlapHorizontal;
        private readonly Quantity overlapVertical;
        private readonly uint columns;
        private readonly uint rows;

        public StagePositioning(double originX, double originY, Length tileHfw, Length tileVfw,
            Quantity overlapHorizontal, Quantity overlapVertical, uint columns, uint rows)
        {
            this.originX = originX;
            this.originY = originY;
            this.tileHfw = tileHfw;
            this.tileVfw = tileVfw;
            this.overlapHorizontal = overlapHorizontal;
            this.overlapVertical = overlapVertical;
            this.columns = columns;
            this.rows = rows;
        }

        /// <summary>
        /// Width covered by count tiles: tile * (count - (count - 1) * overlap / 100).
        /// </summary>
        public static Length GetTotalSize(Length tileSize, uint count, Quantity overlap)
        {
            return new Length(tileSize.RawValue * (count - (count - 1.0) * overlap.RawValue / 100), LinearUnit.Meters);
        }

        /// <summary>
        /// The fewest tiles (at least one) whose total size covers the given size.
        /// </summary>
        public static uint GetTileCount(Length tileSize, Length totalSize, Quantity overlap)
        {
            var ratio = overlap.RawValue / 100;
            var count = Math.Ceiling((totalSize.RawValue - tileSize.RawValue * ratio) / (tileSize.RawValue * (1 - ratio)) - 1e-9);
            return (uint)Math.Max(1, count);
        }

        /// <summary>
        /// The tile's area, not rotated: X is its west edge, Y its north edge.
        /// </summary>
        public TileArea GetTileArea_IgnoreScanRotation(uint row, uint column)
        {
            var west = originX - GetTotalSize(tileHfw, columns, overlapHorizontal).RawValue / 2
                       + column * tileHfw.RawValue * (1 - overlapHorizontal.RawValue / 100);
            var north = originY + GetTotalSize(tileVfw, rows, overlapVertical).RawValue / 2
                        - row * tileVfw.RawValue * (1 - overlapVertical.RawValue / 100);
            return new TileArea(new Length(west, LinearUnit.Meters), new Length(north, LinearUnit.Meters), tileHfw, tileVfw);
        }
    }

    public class TileArea
    {
        public TileArea(Length x, Length y, Length width, Length height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public Length X { get; }
        public Length Y { get; }
        public Length Width { get; }
        public Length Height { get; }
    }
}
