/*
 * Helpers for detecting grid squares per tile. They build FovRectangle objects from grid nodes in
 * an image ROI and convert ROI extents to lengths. They also clean per-tile lists of squares.
 * PopulateSquaresWithOverlap first drops every square that overlaps any other, then flags
 * overlaps, and stores the list under its tile. Filter later walks the whole dictionary, flagging
 * overlaps again and removing squares whose centre falls outside the usable part of their tile.
 */
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Common.PerseusBase.Types;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Project;
using Rendario.Imaging.RIA;
using Rendario.Types;

namespace Rendario.Applications.Perseus.JobDirector.Helpers
{
    internal static class GridDetectionHelper
    {
        #region Filter grid square detection - private methods

        /// <summary>
        /// Both rectangles come from GetPixelBounds with the same margin and their own tile's pixel
        /// size, then are tested for intersection.
        /// </summary>
        private static bool AreFovsOverlapping(this FovRectangle reference, FovRectangle fovToCheck,
            int minimumDistanceToSquareBorder = 5)
        {
            var rectReference = reference.GetPixelBounds(reference.Tile.PixelSize, minimumDistanceToSquareBorder);
            var rectToCheck = fovToCheck.GetPixelBounds(fovToCheck.Tile.PixelSize, minimumDistanceToSquareBorder);

            return rectReference.IntersectsWith(rectToCheck);
        }

        /// <summary>
        /// Flags instead of removing. It resets every flag, then walks squares by ascending centre
        /// X. Each square not yet flagged flags every other square whose centre lies within one
        /// width and height of its own and whose bounds intersect. With A, B, C at X 0, 5, 10,
        /// where only neighbours overlap and C is outside A's window, A flags B, B is skipped, and
        /// C stays unflagged. The ordering is taken once, but IsOverlapping is read live, so flags
        /// set earlier in the walk take effect.
        /// </summary>
        private static void RemoveOverlappingFovs(this List<FovRectangle> squares)
        {
            foreach (var slTiles in squares)
            {
                slTiles.SetIsOverlapping(false);
            }

            var sortedSquares = squares.OrderBy(x => x.FovCenter.X);

            foreach (var square in sortedSquares.Skip(0))
            {
                if (square.IsOverlapping == false)
                {
                    var overlappings = squares.Where(x => x.FovCenter.X > (square.FovCenter.X - square.Width) &&
                                                          x.FovCenter.X < (square.FovCenter.X + square.Width) &&
                                                          x.FovCenter.Y < (square.FovCenter.Y + square.Height) &&
                                                          x.FovCenter.Y > (square.FovCenter.Y - square.Height)
                                                          && x != square);

                    foreach (var overlap in overlappings)
                    {
                        if (square.AreFovsOverlapping(overlap))
                        {
                            overlap.SetIsOverlapping(true);
                        }
                    }
                }
            }
        }

        private static void RemoveFovsOverlappingWithCorners(List<FovRectangle> squares)
        {
            // Both members of every overlapping pair are collected, so neither survives; the check
            // compares each square with every other one.
            var aggregatedIgnoredSquares = squares.Where(overlappingFov =>
                    squares.Any(fov => fov.AreFovsOverlapping(overlappingFov) && fov != overlappingFov))
                .ToList();

            foreach (var overlappingFov in aggregatedIgnoredSquares)
            {
                //remove element from list
                squares.RemoveAt(squares.FindIndex(x => x == overlappingFov));
            }
        }
        #endregion Filter grid square detection - private methods

        public static FovRectangle CreateSquareFov(TileLayer tileLayer, int row, int column, Rectangle imgRoi, GridNode node)
        {
            // The node is offset within the ROI, so the ROI origin is added to get image pixels
            // before converting to tile coordinates.
            var nodeCenter = new Point(imgRoi.Left + node.X, imgRoi.Top + node.Y);
            var nodeInTileCoord = tileLayer.TileCoordFromTileRC(row, column, nodeCenter);

            return new FovRectangle(tileLayer.Tiles[column, row], nodeInTileCoord);
        }

        public static Rendario.Types.PointLength GetPointInTileCoord(TileLayer tileLayer, Rectangle imgRoi, Rendario.Types.Length itemSpacing)
        {
            // The ratio is taken once for the whole layer, and the conversion below uses the pixel
            // size of tile [0, 0] for every tile.
            var adapterPixelRatio = tileLayer.GetPixelSizeOfAdapterPixelInMeters();
            return GetPointInTileCoord(tileLayer, imgRoi, itemSpacing, adapterPixelRatio);
        }

        private static Types.PointLength GetPointInTileCoord(TileLayer tileLayer, Rectangle imgRoi, Rendario.Types.Length itemSpacing,
            double adapterPixelRatio)
        {
            // convert pixel to meter in tile coordinate
            var pointInMeter = imgRoi.Bottom - imgRoi.Top;
            var x = ((UnitBase<LinearUnit, Length>)itemSpacing).GetValue(LinearUnit.Meters) * pointInMeter / (tileLayer.Tiles[0, 0].PixelSize.Width / adapterPixelRatio);
            var pointInMeter2 = imgRoi.Right - imgRoi.Left;
            var y = ((UnitBase<LinearUnit, Length>)itemSpacing).GetValue(LinearUnit.Meters) * pointInMeter2 / (tileLayer.Tiles[0, 0].PixelSize.Height / adapterPixelRatio);

            return new Types.PointLength(Rendario.Types.Length.CreateLengthFromMeters(x), Rendario.Types.Length.CreateLengthFromMeters(y));
        }

        public static void PopulateSquaresWithOverlap(TileLayer tileLayer, int row, int column, TileGridDetectionResult result,
            Dictionary<TileData, List<FovRectangle>> tileSquares)
        {
            // ToList copies the detected squares, so the removals below do not change
            // result.SquareFovs.
            var squares = result.SquareFovs.ToList();

            RemoveFovsOverlappingWithCorners(squares);

            squares.RemoveOverlappingFovs();

            // Dictionary.Add throws if this tile already has an entry.
            tileSquares.Add(tileLayer.Tiles[column, row], squares);
        }

        /// <summary>
        /// Removes Fovs overlapping each other and out of tile bounds from a dictionary ordered by tiles
        /// </summary>
        /// <param name="tileSquareDetected">Dictionary of detected grid squares ordered by tiles</param>
        /// <param name="averageSpacing">Mean spacing between grid squares detected in whole layer</param>
        public static void Filter(Dictionary<TileData, List<FovRectangle>> tileSquareDetected, double averageSpacing, int shiftOffset = 3)
        {
            foreach (var tileSquareList in tileSquareDetected.Values)
            {
                tileSquareList.RemoveOverlappingFovs();

                // Collected into a list first, because removing from tileSquareList while
                // enumerating it would throw.
                var fovToRemoves = tileSquareList.Where(x => OutOfBoundsTilePoint(x.Tile, x.FovCenter, averageSpacing, shiftOffset)).ToList();

                foreach (var fovToRemove in fovToRemoves)
                {
                    tileSquareList.Remove(fovToRemove);
                }
            }
        }

        public static bool OutOfBoundsTilePoint(TileData td, PointLength point, double averageSpacing, int shiftOffset = 3)
        {
            // A point without a tile always counts as out of bounds.
            if (td == null)
                return true;

            igPointLength TLCorner = td.TileCoord;

            // The bottom-right corner is the top-left corner plus the pixel size times the tile's
            // pixel width and height.
            igPointLength BRCorner = td.TileCoord.Add(igPointLength.Create(Length.CreateLengthFromMeters_2(((UnitBase<LinearUnit, Length>)td.PixelSize.Width).GetValue(LinearUnit.Meters) * td.Width, LinearUnit.Meters), Length.CreateLengthFromMeters_2(((UnitBase<LinearUnit, Length>)td.PixelSize.Height).GetValue(LinearUnit.Meters) * td.Height, LinearUnit.Meters)));

            igUnitVector XDirectn = igUnitVector.Create(td.ImageCoord(TLCorner).CreateVector(BRCorner.Add(igPointLength.Create(Length.CreateLengthFromMeters_2(((UnitBase<LinearUnit, Length>)td.PixelSize.Width).GetValue(LinearUnit.Meters) * 1, LinearUnit.Meters), Length.CreateLengthFromMeters_2(((UnitBase<LinearUnit, Length>)td.PixelSize.Height).GetValue(LinearUnit.Meters) * 1, LinearUnit.Meters)))));

            igUnitVector YDirectn = igUnitVector.Create(td.ImageCoord(TLCorner).CreateVector(BRCorner.Add(igPointLength.Create(Length.CreateLengthFromMeters_2(((UnitBase<LinearUnit, Length>)td.PixelSize.Width).GetValue(LinearUnit.Meters) * 1, LinearUnit.Meters), Length.CreateLengthFromMeters_2(((UnitBase<LinearUnit, Length>)td.PixelSize.Height).GetValue(LinearUnit.Meters) * 1, LinearUnit.Meters)))));

            // The point and the top-left corner are both projected, so their difference below
            // gives the point's offset from that corner.
            Rendario.Types.PointLength XComp = ((igPointLength)point).XComponent(XDirectn);
            Rendario.Types.Length XC = ((UnitBase<LinearUnit, Length>)XComp.X).ConvertTo(LinearUnit.Meters);

            Rendario.Types.PointLength YComp = ((igPointLength)point).YComponent(YDirectn);
            Rendario.Types.Length YC = ((UnitBase<LinearUnit, Length>)YComp.Y).ConvertTo(LinearUnit.Meters);

            Rendario.Types.PointLength XComp2 = TLCorner.XComponent(XDirectn);
            Rendario.Types.Length XC2 = ((UnitBase<LinearUnit, Length>)XComp2.X).ConvertTo(LinearUnit.Meters);

            Rendario.Types.PointLength YComp2 = TLCorner.YComponent(YDirectn);
            Rendario.Types.Length YC2 = ((UnitBase<LinearUnit, Length>)YComp2.Y).ConvertTo(LinearUnit.Meters);

            //Conversion for length From Meter to A+ length
            double heightNm = td.MetersToPixel(((UnitBase<LinearUnit, Length>)((UnitBase<LinearUnit, Length>)((YC.Subtract(YComp2.Y)).Add(XC))).Subtract(XC2)).GetValue(LinearUnit.Meters));
            // Each offset combines the difference along one projection with the difference along
            // the other, is taken in meters and is converted to pixels.
            double widthNm = td.MetersToPixel(((UnitBase<LinearUnit, Length>)((UnitBase<LinearUnit, Length>)((XC.Subtract(XComp2.X)).Add(YC))).Subtract(YC2)).GetValue(LinearUnit.Meters));

            double tWidth = td.Width;
            // The usable limit is the tile width reduced by shiftOffset percent: a width of 1000
            // with shiftOffset 3 gives 970. The same limit is also applied to height.
            double tShift = tWidth - tWidth * (shiftOffset / 100.0);

            double widthProt = widthNm - averageSpacing * td.MetersToPixel(1d); //convert to nanometter for A+
            double heightProt = heightNm - averageSpacing * td.MetersToPixel(1d); //convert to nanometter for A+

            // Once averageSpacing has been subtracted, an offset of 970 or more, or of 0 or less,
            // puts the point out of bounds. An offset of 500 on both axes keeps it in.
            return widthProt >= tShift || heightProt >= tShift || widthProt <= 0 || heightProt <= 0;
        }
    }
}
