/*
 * Lays out children as a vertical stack whose total height is held to MaxHeight. Measuring first
 * sizes every child, then repeatedly re-measures DiskGaugeContent children under a slightly
 * smaller height until the stack fits. Arranging stacks the children top to bottom using their
 * final desired heights.
 */
#region Using Directives
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
#endregion //Using Directives

namespace QuateLix.Controls
{
    public class DiskContentPanel : Panel
    {
        static DiskContentPanel()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DiskContentPanel), new FrameworkPropertyMetadata(typeof(DiskContentPanel)));
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            UIElementCollection children = this.Children;
            // The constraint comes from the panel's own ActualWidth and MaxHeight, not from
            // availableSize.
            Size constraint = new Size(this.ActualWidth, this.MaxHeight);

            double childWidth = 0;
            double childHeights = 0;

            var childrenCount = children.Count;
            foreach (UIElement child in children)
            {
                // An exception while measuring a child is swallowed, so that child adds nothing to
                // the width or height totals.
                try
                {
                    child.Measure(constraint);
                    var childSize = child.DesiredSize;
                    childWidth = Math.Max(childWidth, childSize.Width);
                    childHeights += childSize.Height;
                }
                catch
                {

                }
            }

            double steps = 0.5;
            // Re-measures with a constraint 0.5 smaller each pass until the stack fits or the
            // constraint would reach zero. With MaxHeight 300 the passes use 299.5, 299, and so
            // on. An infinite MaxHeight never enters the loop.
            while (childHeights > MaxHeight && steps < MaxHeight)
            {
                childHeights = 0;
                constraint = new Size(this.ActualWidth, MaxHeight - steps);
                for (int i = 0; i < childrenCount; i++)
                {
                    try
                    {
                        var child = children[i] as DiskGaugeContent;
                        if (child != null)
                        {
                            // Only gauges still taller than their MinHeight are re-measured; the
                            // others keep their current height in the new total.
                            if (child.DesiredSize.Height > child.MinHeight)
                            {
                                child.Measure(constraint);
                            }
                            childHeights += child.DesiredSize.Height;
                        }
                        else
                        {
                            child = children[i] as DiskGaugeContent;
                            if (child != null)
                            {
                                child.Measure(constraint);
                                childHeights += child.DesiredSize.Height;
                            }
                        }

                    }
                    catch
                    {

                    }
                }
                steps += .5;
            }
            
            // Width is the widest child and height is capped at MaxHeight. Children of 120 and 200
            // under a MaxHeight of 300 report a height of 300.
            var diskMaxSize = new Size(childWidth, Math.Min(MaxHeight, childHeights));

            return diskMaxSize;
        }

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            UIElementCollection children = this.Children;
            Rect rowRect = new Rect(arrangeSize);
            int childrenCount = children.Count;
            double height = 0;
            for (int i = 0; i < childrenCount; i++)
            {
                try
                {
                    var child = children[i];
                    if (child != null)
                    {
                        // Y moves down by the previous child's height before each arrange, so
                        // heights of 100 and 80 place the children at Y 0 and Y 100.
                        rowRect.Y += height;
                        var desiredSize = child.DesiredSize;
                        height = desiredSize.Height;
                        rowRect.Height = height;

                        // Each row is at least as wide as the arranged width, and wider when the
                        // child asks for more.
                        rowRect.Width = Math.Max(arrangeSize.Width, child.DesiredSize.Width);
                        child.Arrange(rowRect);
                    }
                }
                catch
                {

                }
            }
            return arrangeSize;
        }

    }
}
