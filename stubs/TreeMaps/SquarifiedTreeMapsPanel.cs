// Stand-in for the TreeMaps control library (TreeMaps.Controls): own code written from the
// program's callers, not the original library.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace TreeMaps.Controls
{
    /// <summary>
    /// Squarified tree map: children are taken by decreasing weight and laid in strips along the
    /// shorter side of the space left, a strip growing while that keeps its tiles closer to squares.
    /// </summary>
    public class SquarifiedTreeMapsPanel : TreeMapsPanel
    {
        protected override Rect[] ComputeRectangles(Size size)
        {
            int count = InternalChildren.Count;
            Rect[] rects = new Rect[count];
            double total = 0;
            for (int i = 0; i < count; i++)
            {
                total += Math.Max(0, GetWeight(InternalChildren[i]));
            }
            if (total <= 0 || size.Width <= 0 || size.Height <= 0)
            {
                return rects;
            }

            // Areas in pixels; children of no weight keep an empty rectangle.
            double scale = size.Width * size.Height / total;
            List<int> order = Enumerable.Range(0, count)
                .Where(i => GetWeight(InternalChildren[i]) > 0)
                .OrderByDescending(i => GetWeight(InternalChildren[i]))
                .ToList();
            double[] area = new double[count];
            foreach (int i in order)
            {
                area[i] = GetWeight(InternalChildren[i]) * scale;
            }

            Rect free = new Rect(size);
            int first = 0;
            while (first < order.Count)
            {
                double side = Math.Min(free.Width, free.Height);
                double sum = area[order[first]];
                double worst = Worst(sum, area[order[first]], area[order[first]], side);
                int last = first + 1;
                // Sorted by decreasing area: the first tile of a strip is its largest, the new
                // one its smallest.
                while (last < order.Count)
                {
                    double next = Worst(sum + area[order[last]], area[order[first]], area[order[last]], side);
                    if (next > worst)
                    {
                        break;
                    }
                    sum += area[order[last]];
                    worst = next;
                    last++;
                }

                // The strip's thickness is its area over the side it lies along.
                double thickness = Math.Min(sum / side, Math.Max(free.Width, free.Height));
                double offset = 0;
                bool column = free.Width >= free.Height;
                for (int k = first; k < last; k++)
                {
                    double length = area[order[k]] / thickness;
                    rects[order[k]] = column
                        ? new Rect(free.X, free.Y + offset, thickness, length)
                        : new Rect(free.X + offset, free.Y, length, thickness);
                    offset += length;
                }
                free = column
                    ? new Rect(free.X + thickness, free.Y, Math.Max(0, free.Width - thickness), free.Height)
                    : new Rect(free.X, free.Y + thickness, free.Width, Math.Max(0, free.Height - thickness));
                first = last;
            }
            return rects;
        }

        /// <summary>
        /// The largest ratio of long to short side among the tiles of a strip of total area sum,
        /// laid along a side, whose largest and smallest tiles have the areas max and min.
        /// </summary>
        private static double Worst(double sum, double max, double min, double side)
        {
            double side2 = side * side;
            double sum2 = sum * sum;
            return Math.Max(side2 * max / sum2, sum2 / (side2 * min));
        }
    }
}
