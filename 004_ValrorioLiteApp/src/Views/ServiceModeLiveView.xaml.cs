using Valrorio.Lite.App.ViewModels;
using Microsoft.Maui.Controls;
using System;

namespace Valrorio.Lite.App.Views;

// Live Mode panel. Holds the section flyouts in a FlexLayout that wraps
// them — at most 3 columns wide. On a wide desktop window the flyouts keep
// a comfortable ~300 px column width; on a phone the flyouts are pinned
// near-full-width. FlexLayout's Basis is set per child in code-behind on
// SizeChanged.
public partial class ServiceModeLiveView : ContentView
{
    // Each flyout's basis = panel width / column count, minus a 10 px slack
    // so wrapping isn't knife-edge.
    private const double ColumnWidth = 300;
    /// <summary>
    /// Caps the column count even on very wide panels, so at most three flyouts share a row and
    /// extra width goes into each flyout.
    /// </summary>
    private const int MaxColumns = 3;
    private const double Gutter = 10;
    private double lastBasis;

    public ServiceModeLiveView(ServiceModeLiveViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
        flexLayout.SizeChanged += OnFlexLayoutSizeChanged;
    }

    private void OnFlexLayoutSizeChanged(object? sender, EventArgs e)
    {
        if (flexLayout is null) return;
        double width = flexLayout.Width;
        double basis = ComputeItemBasis(width);
        if (basis <= 0) return;
        // Skips reassigning every child's basis when the width moved by under half a pixel, since
        // each SetBasis triggers another layout pass.
        if (Math.Abs(lastBasis - basis) < 0.5) return;
        lastBasis = basis;
        for (int i = 0; i < flexLayout.Children.Count; i++)
        {
            if (flexLayout.Children[i] is View child)
                FlexLayout.SetBasis(child, new Microsoft.Maui.Layouts.FlexBasis((float)basis, false));
        }
    }

    private static double ComputeItemBasis(double panelWidth)
    {
        if (double.IsNaN(panelWidth) || panelWidth <= 0) return 0;
        // Floor means a 650 px panel gets 2 columns, each basis 650 / 2 - 10 = 315.
        int columns = (int)Math.Floor(panelWidth / ColumnWidth);
        if (columns < 1) columns = 1;
        if (columns > MaxColumns) columns = MaxColumns;
        double basis = panelWidth / columns - Gutter;
        // A NaN, zero or tiny result returns 0, which the caller treats as "leave bases
        // unchanged".
        return basis > 1 ? basis : 0;
    }
}
