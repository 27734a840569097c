/*
 * Lays children out as a grid of equal-width tiles that fill the panel's width, wrapping to a new
 * row once a row holds the column count. Columns derives the column count and the shared tile
 * width from a width. MeasureOverride and ArrangeOverride both call it, so they agree on the grid.
 * Measure sums each row's tallest child into the panel height, and arrange places children in
 * row-major order at that row height.
 */
#nullable enable
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Clip.Ui;

/// <summary>Fills its width with fixed-size tiles then starts a new row below — justified rows like Windows 11's photos view.</summary>
public sealed class FillPanel : Panel
{
    public static readonly DependencyProperty TileWidthProperty =
        DependencyProperty.Register(nameof(TileWidth), typeof(double), typeof(FillPanel),
                                    new FrameworkPropertyMetadata(200.0, FrameworkPropertyMetadataOptions.AffectsMeasure));
    public double TileWidth { get => (double)GetValue(TileWidthProperty); set => SetValue(TileWidthProperty, value); }

    public static readonly DependencyProperty GapProperty =
        DependencyProperty.Register(nameof(Gap), typeof(double), typeof(FillPanel),
                                    new FrameworkPropertyMetadata(16.0, FrameworkPropertyMetadataOptions.AffectsMeasure));
    public double Gap { get => (double)GetValue(GapProperty); set => SetValue(GapProperty, value); }

    public static readonly DependencyProperty RowGapProperty =
        DependencyProperty.Register(nameof(RowGap), typeof(double), typeof(FillPanel),
                                    new FrameworkPropertyMetadata(20.0, FrameworkPropertyMetadataOptions.AffectsMeasure));
    public double RowGap { get => (double)GetValue(RowGapProperty); set => SetValue(RowGapProperty, value); }

    // Columns are the widest run of tiles that both fits AND matches the requested tile width; the rest of the
    // row's width is shared out between them so every tile in a row is identical and the right edge is flush.
    private (int columns, double tileWidth) Columns(double available)
    {
        // With no usable width, such as an unconstrained parent or zero, it sizes for three tiles
        // and two gaps: 3*200 + 2*16 = 632 with the defaults.
        if (double.IsInfinity(available) || available <= 0) available = TileWidth * 3 + Gap * 2;
        // Adding one Gap to the width lets n tiles with n-1 gaps divide evenly. For example, width
        // 1000 gives (1000+16)/(200+16) = 4.7, so 4 columns of (1000-48)/4 = 238. Below one tile's
        // width it still keeps one column, which then shrinks to the width.
        int columns = Math.Max(1, (int)((available + Gap) / (TileWidth + Gap)));
        return (columns, (available - Gap * (columns - 1)) / columns);
    }

    protected override Size MeasureOverride(Size available)
    {
        var (columns, width) = Columns(available.Width);
        double height = 0, row = 0;
        int index = 0;
        foreach (UIElement child in InternalChildren)
        {
            // Infinite height lets each child report its natural height at the tile width.
            child.Measure(new Size(width, double.PositiveInfinity));
            row = Math.Max(row, child.DesiredSize.Height);
            if (++index % columns == 0) { height += row + RowGap; row = 0; }
        }
        // A partial last row still adds its height. A full last row instead drops the RowGap added
        // after it, so 4 children of height 100 in 2 columns give 220, not 240.
        if (index % columns != 0) height += row;
        else if (index > 0) height -= RowGap;
        // In an unconstrained width it reports the grid's own width; otherwise it claims the whole
        // width offered.
        return new Size(double.IsInfinity(available.Width) ? columns * width + Gap * (columns - 1) : available.Width,
                        Math.Max(0, height));
    }

    protected override Size ArrangeOverride(Size final)
    {
        var (columns, width) = Columns(final.Width);
        double top = 0;
        var children = InternalChildren.Cast<UIElement>().ToList();
        for (int start = 0; start < children.Count; start += columns)
        {
            var row = children.Skip(start).Take(columns).ToList();
            // Every tile in a row is stretched to the tallest child's measured height.
            double height = row.Max(c => c.DesiredSize.Height);
            for (int i = 0; i < row.Count; i++)
                row[i].Arrange(new Rect(i * (width + Gap), top, width, height));
            top += height + RowGap;
        }
        return final;
    }
}
