// Stand-in for the grid-square detection of Rendario.Applications.Common (Tasks, PerseusBase.Types):
// finds dark squares on a bright background by thresholding and connected components.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Applications.Common.Tasks;
using Rendario.SharedObjects;

namespace Rendario.Applications.Common.PerseusBase.Types
{
    public enum GridNodeTypeEnum { NodeTypeSquareCenter }

    public class GridNode
    {
        public GridNode(GridNodeData data)
        {
            NodeType = data.NodeType;
            Center = data.Center;
            Size = data.Size;
            Rotation = data.Rotation;
        }

        public GridNodeTypeEnum NodeType { get; }
        public PointF Center { get; }
        public PointF Size { get; }
        public double Rotation { get; }
    }
}

namespace Rendario.Applications.Common.Tasks
{
    using Rendario.Applications.Common.PerseusBase.Types;

    public class GridNodeData
    {
        public GridNodeTypeEnum NodeType { get; set; }

        /// <summary>Centre and size in pixels of the image.</summary>
        public PointF Center { get; set; }
        public PointF Size { get; set; }
        public double Rotation { get; set; }
    }

    public class GridNodeList
    {
        private readonly IList<GridNodeData> nodes;

        public GridNodeList(IList<GridNodeData> nodes, Rectangle imageROI)
        {
            this.nodes = nodes;
            ImageROI = imageROI;
        }

        public int Count => nodes.Count;
        public Rectangle ImageROI { get; }

        public GridNodeData Item(int index) => nodes[index];
    }

    public class GridProperties
    {
        /// <summary>The mean distance in pixels from each square's centre to its nearest neighbour's.</summary>
        public PointF Spacing { get; set; }
    }

    public class DetectedGrid
    {
        private readonly IList<GridNodeData> squares;
        private readonly Rectangle imageROI;

        public DetectedGrid(IList<GridNodeData> squares, Rectangle imageROI)
        {
            this.squares = squares;
            this.imageROI = imageROI;
            float spacing = squares.Count < 2 ? 0 : (float)squares.Average(a => squares.Where(b => b != a).Min(b => Distance(a.Center, b.Center)));
            Properties = new GridProperties { Spacing = new PointF(spacing, spacing) };
        }

        public GridProperties Properties { get; }

        public GridNodeList CreateNodeList() => new GridNodeList(squares, imageROI);

        private static double Distance(PointF a, PointF b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
    }

    /// <summary>Finds the dark squares of an 8-bit image: pixels below the mid-level, joined 4-connected.</summary>
    public class FindGridSquaresTask
    {
        /// <summary>Smaller dark spots are noise, not squares.</summary>
        private const int MinimumSquarePixels = 4;

        public MicroscopeImage Image { get; set; }

        /// <summary>The squares found, or null when there are none.</summary>
        public DetectedGrid Grid { get; private set; }

        public void Execute()
        {
            var image = Image.Image;
            int width = image.Width, height = image.Height;
            int threshold = (image.Data.Min() + image.Data.Max()) / 2;
            var seen = new bool[width * height];
            var squares = new List<GridNodeData>();
            for (int start = 0; start < seen.Length; start++)
            {
                if (seen[start] || image.Data[start] >= threshold)
                {
                    continue;
                }
                int minX = width, maxX = -1, minY = height, maxY = -1, count = 0;
                var pending = new Stack<int>();
                pending.Push(start);
                seen[start] = true;
                while (pending.Count > 0)
                {
                    int pixel = pending.Pop(), x = pixel % width, y = pixel / width;
                    count++;
                    minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                    minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
                    foreach (int next in new[] { x > 0 ? pixel - 1 : -1, x < width - 1 ? pixel + 1 : -1, y > 0 ? pixel - width : -1, y < height - 1 ? pixel + width : -1 })
                    {
                        if (next >= 0 && !seen[next] && image.Data[next] < threshold)
                        {
                            seen[next] = true;
                            pending.Push(next);
                        }
                    }
                }
                if (count >= MinimumSquarePixels)
                {
                    squares.Add(new GridNodeData
                    {
                        NodeType = GridNodeTypeEnum.NodeTypeSquareCenter,
                        Center = new PointF((minX + maxX + 1) / 2f, (minY + maxY + 1) / 2f),
                        Size = new PointF(maxX - minX + 1, maxY - minY + 1)
                    });
                }
            }
            Grid = squares.Count == 0 ? null : new DetectedGrid(squares, new Rectangle(0, 0, width, height));
        }
    }
}
