namespace Rendario.Applications.Perseus.JobDirector.Helpers
{
    using Rendario.Applications.Common.PerseusBase.Types;
    using Rendario.Applications.Perseus.Base.Types;
    using Rendario.Applications.Perseus.Project;
    using Rendario.Types;
    using Maps.Common.Extensions;
    using Maps.Plugins.DataTypes;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Windows;
    using Angle = Rendario.Applications.Perseus.Base.Types.Angle;
    using Length = Rendario.Applications.Perseus.Base.Types.Length;
    using UnitUsed = Rendario.Types.LinearUnit;

    /// <summary>
    /// A utility helper class for filtering results.
    /// </summary>
    public static class GridDetectionHelper
    {
        private const int MinimumNumberOfSquares = 4;
        private const double RotationThreshold = Math.PI / 16;
        private const double SurfaceRatioThreshold = 1.25d;
        private const double SpacingThreshold = 0.2;
        private const double SquarenessThreshold = 0.25;
        private const double SizeFactorThreshold = 1.5;

        /// <summary>
        /// Filters a list of square FOVs based on their size, rotation, and surface.
        /// </summary>
        /// <param name="detectedTileLayerGrids">A dictionary mapping each tile to tile grids.</param>
        /// <param name="spacingBetweenSquares">The spacing distance between squares.</param>
        internal static void Filter(Dictionary<TileData, List<FovRectangle>> detectedTileLayerGrids, double spacingBetweenSquares)
        {
            // An empty dictionary is left untouched.
            if (detectedTileLayerGrids.Count > 0)
            {
                // Flattened so the median surface and the neighbour search use every square in the
                // layer, not just one tile.
                var squares = detectedTileLayerGrids.Values.SelectMany(x => x).ToList();
                // The correction both drops outliers from this flat list and edits the kept ones
                // in place. The tile lists share the same objects, so they see the new positions
                // and sizes.
                CorrectSquaresWithNearests(squares, spacingBetweenSquares);
                foreach (var gridData in detectedTileLayerGrids.Values)
                {
                    // Syncs each tile with the flat list by dropping the squares the correction
                    // removed.
                    gridData.RemoveAll(s => !squares.Contains(s));
                }

                // Filter the tile grid squares with results
                foreach (var entry in detectedTileLayerGrids)
                {
                    var gridData = entry.Value;
                    var squareCount = gridData.Count;
                    // A tile with fewer than four squares is emptied rather than kept with a
                    // partial grid.
                    if (squareCount >= MinimumNumberOfSquares)
                    {
                        // Rotations are folded into a quarter turn before sorting, so a square
                        // turned by about π/2 matches an unrotated one. For an even count this
                        // picks the upper middle, e.g. index 2 of 4.
                        var medianRotation = gridData.Select(s => CorrectRotation(s.RotationAngle.Radians)).OrderBy(r => r).ElementAt(squareCount / 2);
                        var rotationFiltered = gridData.Where(s => RotationIsOk(medianRotation, s.RotationAngle.Radians));

                        // Filter by square-ness
                        var squareFovs = rotationFiltered.Where(s => IsSquare(s.Width.ToBaseType(), s.Height.ToBaseType())).ToList();

                        // Filters by median surface
                        var numSquares = squareFovs.Count();
                        // With no square left the median is 0. The surface list is then empty
                        // anyway, and the tile gets cleared.
                        var medianSurface = numSquares > 0 ? squareFovs.Select(s => CalculateSurface(s.GetAsSizeLength())).OrderBy(s => s).ElementAt(numSquares / 2) : 0;
                        var surfaceFiltered = squareFovs.Where(s => IsSurfaceOk(medianSurface, CalculateSurface(s.GetAsSizeLength()))).ToList();

                        // A tile ends with either at least four consistent squares or none.
                        entry.Value.Clear();
                        if (surfaceFiltered.Count >= MinimumNumberOfSquares)
                        {
                            entry.Value.AddRange(surfaceFiltered);
                        }
                    }
                    else
                    {
                        entry.Value.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Populates a dictionary of square grid FOVs with non-overlapping FOVs from the input result.
        /// If a given square grid FOV overlaps with another square grid FOV already in the dictionary,
        /// then the overlapping square grid FOV in the dictionary are removed if any one of the following conditions are met:
        /// 1. The size of the candidate square grid FOV is at least 50% bigger than the existing square grid FOV.
        /// 2. The candidate square grid FOV is closer to the center of the tile compared to the existing square grid FOV.
        /// This is unless the candidate square grid FOV is considered given that it is more than 50% smaller than the existing square grid FOV.
        /// </summary>
        /// <param name="tileLayer">The tile layer.</param>
        /// <param name="row">The row index of a tile.</param>
        /// <param name="column">The column index of a tile.</param>
        /// <param name="result">The square grid result.</param>
        /// <param name="detectedTileLayerGrids">The dictionary containing square grid FOVs.</param>
        internal static void PopulateSquaresWithOverlap(TileLayer tileLayer, int row, int column, TileGridDetectionResult result, Dictionary<TileData, List<FovRectangle>> detectedTileLayerGrids)
        {
            // Tiles is indexed column first.
            var currentTile = tileLayer.Tiles[column, row];
            var tileFov = GetTileFovInSquareCoord(tileLayer, row, column);

            // A tile that is already present is skipped, so repeated calls for the same tile add
            // nothing.
            if (!detectedTileLayerGrids.ContainsKey(currentTile))
            {
                detectedTileLayerGrids.Add(currentTile, new List<FovRectangle>());
                foreach (var candidateSquare in result.SquareFovs)
                {
                    var candidatePosition = candidateSquare.GetCenterAsPointLength();
                    // Only candidates whose centre lies inside this tile's FOV are considered.
                    // Squares centred in the overlap beyond the tile are dropped here.
                    if (tileFov.Contains(candidatePosition.X.ToPluginType(), candidatePosition.Y.ToPluginType()))
                    {
                        // The search covers every tile, including the current one, so candidates
                        // from this same result also compete with each other.
                        var intersectingSquares = GetIntersectingGridSquaresPerTile(candidateSquare, detectedTileLayerGrids);
                        if (!intersectingSquares.Any())
                        {
                            // Add the square to the dictionary without further checking
                            detectedTileLayerGrids[currentTile].Add(candidateSquare);
                        }
                        else
                        {
                            AddGridSquareWithIntersections(
                                intersectingSquares,
                                candidateSquare,
                                currentTile,
                                tileFov,
                                detectedTileLayerGrids);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets the point in tile coordinates from the grid square coordinates.
        /// </summary>
        /// <param name="tileLayer">The tile layer.</param>
        /// <param name="imageROI">The image region of interest.</param>
        /// <param name="point">The grid square coordinates in pixels.</param>
        /// <returns>The point in tile coordinates.</returns>
        internal static PointLength GetPointInTileCoord(TileLayer tileLayer, Rectangle imageROI, PointF point)
        {
            // Pixel to metre scale with no offset, so the result is relative to the ROI origin.
            // E.g. 512 px in a 1024 px wide ROI on a 100 µm tile gives 50 µm.
            return new PointLength
            {
                X = new Rendario.Types.Length(point.X * tileLayer.TileHfw.GetValue(UnitUsed.Meters) / imageROI.Width, UnitUsed.Meters),
                Y = new Rendario.Types.Length(point.Y * tileLayer.TileVfw.GetValue(UnitUsed.Meters) / imageROI.Height, UnitUsed.Meters)
            };
        }

        /// <summary>
        /// Creates a square FOV.
        /// </summary>
        /// <param name="tileLayer">The tile layer.</param>
        /// <param name="row">The row index of a tile.</param>
        /// <param name="column">The column index of a tile.</param>
        /// <param name="imageROI">The image region of interest.</param>
        /// <param name="square">The square grid.</param>
        /// <returns>A square <see cref="FovRectangle"/>.</returns>
        internal static FovRectangle CreateSquareFov(TileLayer tileLayer, int row, int column, Rectangle imageROI, GridNode square)
        {
            // Each tile step is its size minus the overlap. E.g. with a 100 µm tile and overlap
            // 0.1, column 3 starts at 3 × 90 = 270 µm.
            var tileOffset = new PointLength(column * (tileLayer.TileHfw.GetValue(UnitUsed.Meters) - tileLayer.TileHfw.GetValue(UnitUsed.Meters) * tileLayer.OverlapHorizontal.ToDouble()), row * (tileLayer.TileVfw.GetValue(UnitUsed.Meters) - tileLayer.TileVfw.GetValue(UnitUsed.Meters) * tileLayer.OverlapVertical.ToDouble()), UnitUsed.Meters);

            // X and Y are the square's centre in layer coordinates. The rotation is converted from
            // radians to degrees.
            var squareFov = new FovRectangle
            {
                X = new Length(tileOffset.X.GetValue(UnitUsed.Meters) + square.Center.X * tileLayer.TileHfw.GetValue(UnitUsed.Meters) / imageROI.Width, Length.LengthUnit.Meter).ToPluginType(),
                Y = new LengthValue(new Length(tileOffset.Y.GetValue(UnitUsed.Meters) + square.Center.Y * tileLayer.TileVfw.GetValue(UnitUsed.Meters) / imageROI.Height, Length.LengthUnit.Meter).Meters),
                Width = new Length(tileLayer.TileHfw.GetValue(UnitUsed.Meters) * square.Size.X / imageROI.Width, Length.LengthUnit.Meter).ToPluginType(),
                Height = new Length(tileLayer.TileVfw.GetValue(UnitUsed.Meters) * square.Size.Y / imageROI.Height, Length.LengthUnit.Meter).ToPluginType(),
                RotationAngle = new Angle(square.Rotation * (180.0 / Math.PI), Angle.AngleUnit.Degree).ToPluginType()
            };

            return squareFov;
        }

        /// <summary>
        /// Ensures that the square FOVs are consistent with the neighboring square FOVS (in terms of surface and distance between squares).
        /// </summary>
        /// <param name="detectedSquares">The square FOVs to check.</param>
        /// <param name="averageSpacing">The average spacing between squares.</param>
        private static void CorrectSquaresWithNearests(List<FovRectangle> detectedSquares, double averageSpacing)
        {
            double medianSurface;
            if (detectedSquares.Count > 0)
            {
                // Median surface over the whole layer; for an even count this is the upper middle
                // value.
                medianSurface = detectedSquares.Select(s => CalculateSurface(s.GetAsSizeLength())).OrderBy(s => s).ElementAt(detectedSquares.Count / 2);
                // Iterates a snapshot so that removing from detectedSquares inside the loop is
                // allowed.
                foreach (var outlierSquare in detectedSquares.Where(s => !IsSurfaceOk(medianSurface, CalculateSurface(s.GetAsSizeLength()))).ToList())
                {
                    // The query is lazy, so it re-runs against the list as it shrinks. If spacing
                    // is the centre pitch, the 1.2 tolerance admits the four edge neighbours but
                    // not diagonal ones, which sit at about 1.41 pitches.
                    var nearestSquares = detectedSquares.Where(x => outlierSquare != x && IsNearSquare(outlierSquare, x, averageSpacing));
                    // Only an outlier with exactly four near neighbours is repaired. Any other
                    // count, such as at a grid edge, removes it.
                    if (nearestSquares.Count() == 4)
                    {
                        // The new position comes from the rectangle spanning all corners of the
                        // four neighbours.
                        var fovRect = FovRectangle.FromPointMeters(nearestSquares.SelectMany(x => x.GetTransformedCorners()).ToArray());
                        // Takes the size of the median-surface square, not an arithmetic average.
                        var averageSize = detectedSquares.Select(s => s.GetAsSizeLength()).OrderBy(s => CalculateSurface(s)).ElementAt(detectedSquares.Count / 2);
                        outlierSquare.X = fovRect.X;
                        outlierSquare.Y = fovRect.Y;
                        outlierSquare.Width = averageSize.Width.ToBaseType().ToPluginType();
                        outlierSquare.Height = averageSize.Height.ToBaseType().ToPluginType();
                    }
                    else
                    {
                        detectedSquares.Remove(outlierSquare);
                    }
                }
            }
        }

        /// <summary>
        /// Gets and returns the intersecting square grids per tile based on the candidate square grid.
        /// </summary>
        /// <param name="gridsquare">The candidate grid square.</param>
        /// <param name="detectedTileLayerGrids">The dictionary containing tile layer grids.</param>
        /// <returns>A dictionary with intersecting square grids per tile.</returns>
        private static Dictionary<TileData, List<FovRectangle>> GetIntersectingGridSquaresPerTile(FovRectangle gridsquare, Dictionary<TileData, List<FovRectangle>> detectedTileLayerGrids)
        {
            // The ToList gives new lists, so the caller can remove from detectedTileLayerGrids
            // while iterating these without breaking enumeration.
            var intersectingSquares = detectedTileLayerGrids.ToDictionary(k => k.Key, y => y.Value.Where(square => gridsquare.IntersectsWith(square)).ToList()).Where(t => t.Value != null && t.Value.Count() > 0);

            // Return if there isn't any intersecting grid square available
            if (intersectingSquares.Count() == 0)
            {
                // Returns an empty dictionary rather than null, so callers can test with Any().
                return new Dictionary<TileData, List<FovRectangle>>();
            }
            else
            {
                return intersectingSquares.ToDictionary(k => k.Key, v => v.Value);
            }
        }

        /// <summary>
        /// Adds a candidate square to the square grids dictionary with overlap checking.
        /// If a given square grid FOV overlaps with another square grid FOV already in the dictionary,
        /// then the square grid FOV in the dictionary are removed if any one of the following conditions are met:
        /// 1. The size of the candidate square grid FOV is at least 50% bigger than the existing square grid FOV.
        /// 2. The candidate square grid FOV is closer to the center of the tile compared to the existing square grid FOV.
        /// This is unless the candidate square grid FOV is considered given that it is more than 50% smaller than the existing square grid FOV.
        /// </summary>
        /// <param name="intersectingSquares">Dictionary of intersecting square grids.</param>
        /// <param name="candidateSquare">The candidate square grid FOV in tile coordinates.</param>
        /// <param name="currentTile">The current tile.</param>
        /// <param name="tileFov">The current tile FOV.</param>
        /// <param name="detectedTileLayerGrids">The dictionary with tile layer grids.</param>
        private static void AddGridSquareWithIntersections(
            Dictionary<TileData, List<FovRectangle>> intersectingSquares, 
            FovRectangle candidateSquare, 
            TileData currentTile, 
            FovRectangle tileFov,
            Dictionary<TileData, List<FovRectangle>> detectedTileLayerGrids)
        {
            double candidateSize = CalculateSurface(candidateSquare.GetAsSizeLength());
            // Both distances are measured from the current tile's centre, even for squares stored
            // under another tile.
            var candidateDistToCenter = GetGridsquareDistanceFromTile(candidateSquare, tileFov);
            bool hasCandidateBeenAdded = false;

            foreach (var intersectingTile in intersectingSquares)
            {
                foreach (var intersectingGridSquare in intersectingTile.Value)
                {
                    double intersectSize = CalculateSurface(intersectingGridSquare.GetAsSizeLength());
                    var intersectDistToCenter = GetGridsquareDistanceFromTile(intersectingGridSquare, tileFov);
                    // Area comparison. E.g. a candidate of 100 against an existing 60 wins, since
                    // 100 > 1.5 × 60 = 90.
                    var isCandidateMuchBigger = candidateSize > SizeFactorThreshold * intersectSize;
                    var isCloserToCenter = candidateDistToCenter < intersectDistToCenter;
                    // isIntersectNotMuchBigger is true when the existing square's area is more
                    // than 1.5 times the candidate's.
                    var isIntersectNotMuchBigger = candidateSize < (intersectSize / SizeFactorThreshold);
                    // The existing square is replaced if the candidate is much bigger, or if it is
                    // closer to the centre without being much smaller.
                    if (isCandidateMuchBigger ||
                        (isCloserToCenter && !isIntersectNotMuchBigger)
                        )
                    {
                        if (detectedTileLayerGrids.ContainsKey(intersectingTile.Key))
                        {
                            detectedTileLayerGrids[intersectingTile.Key].Remove(intersectingGridSquare);
                        }

                        // The candidate is added at most once, even when it replaces several
                        // squares.
                        if (!hasCandidateBeenAdded)
                        {
                            hasCandidateBeenAdded = true;
                            detectedTileLayerGrids[currentTile].Add(candidateSquare);
                        }
                    }
                    else
                    {
                        // Otherwise the existing square takes the mean position and size of both,
                        // and the candidate is discarded.
                        intersectingGridSquare.X = ((Length.FromMeters(intersectingGridSquare.X.Meters) + Length.FromMeters(candidateSquare.X.Meters)) / 2).ToPluginType();
                        intersectingGridSquare.Y = ((Length.FromMeters(intersectingGridSquare.Y.Meters) + Length.FromMeters(candidateSquare.Y.Meters)) / 2).ToPluginType();
                        intersectingGridSquare.Width = ((Length.FromMeters(intersectingGridSquare.Width.Meters) + Length.FromMeters(candidateSquare.Width.Meters)) / 2).ToPluginType();
                        intersectingGridSquare.Height = ((Length.FromMeters(intersectingGridSquare.Height.Meters) + Length.FromMeters(candidateSquare.Height.Meters)) / 2).ToPluginType();
                        if (detectedTileLayerGrids.ContainsKey(intersectingTile.Key))
                        {
                            detectedTileLayerGrids[intersectingTile.Key].Remove(intersectingGridSquare);
                        }

                        // The key always exists, because intersecting tiles are drawn from
                        // detectedTileLayerGrids and keys are never removed.
                        detectedTileLayerGrids[intersectingTile.Key].Add(intersectingGridSquare);
                    }
                }
            }
        }

        /// <summary>
        /// Should check whether a square FOV is spaced by a given distance closely with neighboring square.
        /// </summary>
        /// <param name="squareFov">The square FOVs</param>
        /// <param name="testSquare">The square in question.</param>
        /// <param name="spacing">The given spacing</param>
        /// <returns>True, if square spacing is consistent; false otherwise.</returns>
        private static bool IsNearSquare(FovRectangle squareFov, FovRectangle testSquare, double spacing)
        {
            var dX = squareFov.X.ToBaseType() - testSquare.X.ToBaseType();
            var dY = squareFov.Y.ToBaseType() - testSquare.Y.ToBaseType();
            double dist = Math.Sqrt(dX.Meters * dX.Meters + dY.Meters * dY.Meters);

            // E.g. with spacing 50 µm, centres up to 60 µm apart count as near.
            return dist <= (spacing * (1.0 + SpacingThreshold));
        }

        /// <summary>
        /// Calculates the grid square's distance from the tile FOV.
        /// </summary>
        /// <param name="squareFov">The grid square.</param>
        /// <param name="tileFov">The tile FOV.</param>
        /// <returns>The distance between the grid square and tile FOV.</returns>
        private static double GetGridsquareDistanceFromTile(FovRectangle squareFov, FovRectangle tileFov)
        {
            // X and Y are treated as centres, for the square as for the tile.
            var dX = squareFov.X.ToBaseType() - tileFov.X.ToBaseType();
            var dY = squareFov.Y.ToBaseType() - tileFov.Y.ToBaseType();
            return Math.Sqrt(dX.Meters * dX.Meters + dY.Meters * dY.Meters);
        }

        /// <summary>
        /// Folds a given value in radians into the quarter turn around zero, as a square looks the same each quarter turn.
        /// </summary>
        /// <param name="rotation">The given value in radians.</param>
        /// <returns>A corrected rotation value.</returns>
        private static double CorrectRotation(double rotation)
        {
            // C# % keeps the sign of the dividend, so values below -π/4 are first lifted by
            // quarter turns.
            for (; rotation < -Math.PI / 4; rotation += Math.PI / 2)
            {
            }

            // Maps into [-π/4, π/4). E.g. π/3 (60°) gives (7π/12 mod π/2) - π/4 = -π/6, which is
            // -30°.
            return (rotation + Math.PI / 4) % (Math.PI / 2) - Math.PI / 4;
        }

        /// <summary>
        /// Should check whether a the square's FOV rotation is within a given threshold of
        /// the median FOV rotation of the grid squares.
        /// </summary>
        /// <param name="medianRotation">The median FOV rotation of the grid squares.</param>
        /// <param name="squareRotation">The FOV rotation of the grid square in question.</param>
        /// <returns>True, if the given square rotation is consistent; false otherwise.</returns>
        private static bool RotationIsOk(double medianRotation, double squareRotation)
        {
            squareRotation = CorrectRotation(squareRotation);
            // π/16 is 11.25°.
            return Math.Abs(squareRotation - medianRotation) < RotationThreshold;
        }

        /// <summary>
        /// Should check whether a square FOV is approximately "square".
        /// </summary>
        /// <param name="width">The width of the given grid squares.</param>
        /// <param name="height">The height of the given grid squares.</param>
        /// <returns>True, if the given square is consistent; false otherwise.</returns>
        private static bool IsSquare(Length width, Length height)
        {
            // A zero height gives infinity or NaN. Both fail the comparison, so such squares are
            // rejected.
            var factor = width.Meters / height.Meters;
            factor = Math.Abs(1.0 - factor);
            // E.g. 10 × 9 gives 0.11 and passes; 10 × 7.5 gives 0.33 and fails.
            return factor < SquarenessThreshold;
        }

        /// <summary>
        /// Should check whether the given the square FOV is similar to the median square FOV.
        /// </summary>
        /// <param name="medianSurface">The median FOV surface of grid squares.</param>
        /// <param name="surface">The given square surface.</param>
        /// <returns>True, if the given square surface is consistent; false otherwise.</returns>
        private static bool IsSurfaceOk(double medianSurface, double surface)
        {
            double high = medianSurface * SurfaceRatioThreshold;
            double low = medianSurface / SurfaceRatioThreshold;
            // Accepted band around the median, inclusive. E.g. a median of 100 accepts 80 to 125.
            return surface <= high && surface >= low;
        }

        /// <summary>
        /// Calculates the surface of the given the square FOV.
        /// </summary>
        /// <param name="size">The FOV size.</param>
        /// <returns>The square FOV's surface.</returns>
        private static double CalculateSurface(SizeLength size)
        {
            // A product of raw values, so comparisons hold only among sizes given in the same
            // unit.
            return size.Width.RawValue * size.Height.RawValue;
        }

        /// <summary>
        /// Gets a tile FOV in square coordinates.
        /// </summary>
        /// <param name="tileLayer">The tile layer.</param>
        /// <param name="row">The row index of a tile.</param>
        /// <param name="column">The column index of a tile.</param>
        /// <returns>A tile FOV in square coordinates.</returns>
        private static FovRectangle GetTileFovInSquareCoord(TileLayer tileLayer, int row, int column)
        {
            var tileSize = new SizeLength(tileLayer.TileHfw, tileLayer.TileVfw);
            var tileOffset = new PointLength(column * (tileLayer.TileHfw.GetValue(UnitUsed.Meters) - tileLayer.TileHfw.GetValue(UnitUsed.Meters) * tileLayer.OverlapHorizontal.ToDouble()), row * (tileLayer.TileVfw.GetValue(UnitUsed.Meters) - tileLayer.TileVfw.GetValue(UnitUsed.Meters) * tileLayer.OverlapVertical.ToDouble()), UnitUsed.Meters);
            // X and Y are the tile centre. The tile step is the same as in CreateSquareFov, so
            // squares and tiles share one coordinate frame.
            var tileFov = new FovRectangle
            {
                X = new Length(tileOffset.X.GetValue(UnitUsed.Meters) + 0.5 * tileLayer.TileHfw.GetValue(UnitUsed.Meters), Length.LengthUnit.Meter).ToPluginType(),
                Y = new Length(tileOffset.Y.GetValue(UnitUsed.Meters) + 0.5 * tileLayer.TileVfw.GetValue(UnitUsed.Meters), Length.LengthUnit.Meter).ToPluginType(),
                Width = tileSize.Width.ToPluginType(),
                Height = tileSize.Height.ToPluginType()
            };

            return tileFov;
        }
    }
}
