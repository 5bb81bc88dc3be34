using System;
using Valrorio.Lite.App.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;

namespace Valrorio.Lite.App.Views;

public partial class PhoneInspectorView : ContentView
{
    // ~300 px per card → 1 column on phone, more on wider windows.
    // Upper bound intentionally stays at 3.
    private const double ColumnWidth = 300.0;
    private const int MaxColumns = 3;
    private const double ColumnGap = 10.0;

    private double leftBasis = 0;
    private double rightBasis = 0;

    private FlexLayout leftLayout;
    private FlexLayout rightLayout;

    public PhoneInspectorView(PhoneInspectorViewModel viewModel)
    {
        BuildView();
        BindingContext = viewModel;
        Kini = this;

        // Both layouts share the handlers, and each handler tells them apart by reference against
        // the fields.
        leftLayout.SizeChanged += OnLayoutSizeChanged;
        rightLayout.SizeChanged += OnLayoutSizeChanged;
        leftLayout.ChildAdded  += OnChildAdded;
        rightLayout.ChildAdded  += OnChildAdded;
    }

    private void OnLayoutSizeChanged(object? sender, EventArgs _) =>
        ResizeColumn(sender as FlexLayout);

    private void OnChildAdded(object? sender, ElementEventArgs e)
    {
        if (sender is not FlexLayout layout) return;

        // Pick the basis cached for THIS layout, falling back to its current
        // Width if we haven't sized it yet.
        double lastForLayout = ReferenceEquals(layout, leftLayout) ? leftBasis : rightBasis;
        // A cached value of 0 means this layout has not been sized yet. The card then uses its
        // current width, which may also be 0 and leave the card unset.
        double basis = lastForLayout > 0 ? lastForLayout : CalculateItemWidth(layout.Width);
        SetItemBasis(e.Element as View, basis);
    }

    private void ResizeColumn(FlexLayout? layout)
    {
        if (layout == null) return;

        double basis = CalculateItemWidth(layout.Width);
        if (basis <= 0) return; // Skip unmeasured frames; wait for the next real layout pass

        bool isLeft = ReferenceEquals(layout, leftLayout);
        double last = isLeft ? leftBasis : rightBasis;
        // Changes under half a pixel keep the cached basis, so repeated size events do not reset
        // every child.
        if (Math.Abs(last - basis) < 0.5) return; // No meaningful change; skip re-binding

        if (isLeft) leftBasis = basis;
        else rightBasis = basis;

        foreach (var child in layout.Children)
            SetItemBasis(child as View, basis);
    }

    private static double CalculateItemWidth(double layoutWidth)
    {
        if (double.IsNaN(layoutWidth) || layoutWidth <= 0) return 0;
        // Use Floor (not Max(1)) for cardsPerRow:
        //   - width=300 (mobile, sidebar) → 1 column (300 >= 300)
        //   - width=400 (desktop portrait) → 1 column (floor=1)
        //   - width=600+ (desktop/tablet landscape) → 2 columns
        //   - width=900+ caps at MaxColumns = 3
        int cardsPerRow = (int)Math.Floor(layoutWidth / ColumnWidth);
        // Widths under 300 still get one column, which is stretched or shrunk to fit the layout.
        if (cardsPerRow < 1) cardsPerRow = 1;
        if (cardsPerRow > MaxColumns) cardsPerRow = MaxColumns;

        // Each card gets an equal share of the width less the gap. Example: width 650 gives 2 per
        // row, basis 650/2 − 10 = 315.
        double basis = (layoutWidth / cardsPerRow) - ColumnGap;
        // A result of 1 or less is reported as 0, so callers treat it as unmeasured and leave the
        // basis unchanged.
        return basis > 1 ? basis : 0;
    }

    private static void SetItemBasis(View? child, double basis)
    {
        if (child == null) return;
        if (basis <= 0) return;
        FlexLayout.SetBasis(child, new FlexBasis((float)basis, isRelative: false));
    }
}
