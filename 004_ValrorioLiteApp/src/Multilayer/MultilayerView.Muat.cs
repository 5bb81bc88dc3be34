/*
 * Builds the row views for the pin and hit lists, handles the solo-layer and hidden-source
 * buttons, and loads boards off the UI thread. The two handler classes change state on the owner's
 * shared boardView and then redraw it, so Owner must be set before their events fire. The loaders
 * skip work when the requested path matches currentBoardPath, ignoring case, and a board is
 * already loaded. currentBoardPath is recorded only after ApplyBoard succeeds.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace Valrorio.Lite.App.Multilayer;

public partial class MultilayerView : ContentView
{
    private sealed partial class LayerViewBuilder
    {
        /// <summary>
        /// The star column gives the first label the remaining width, and the auto column sizes the
        /// second label to its text. c1Label stays in the default column 0.
        /// </summary>
        internal object BuildPinRow()
        {
            var c1Label = new Label();
            var c2Label = new Label();
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto)),
                Padding = new Thickness(4, 3),
            };

            c1Label.SetBinding(Label.TextProperty, BindC1Label(new BindingExtension { Path = "Column1" }));
            c1Label.SetDynamicResource(VisualElement.StyleProperty, "Mono");
            c1Label.SetDynamicResource(Label.TextColorProperty, "Accent");
            grid.Children.Add(c1Label);

            Grid.SetColumn(c2Label, 1);
            c2Label.SetBinding(Label.TextProperty, BindC2Label(new BindingExtension { Path = "Column2" }));
            c2Label.SetDynamicResource(VisualElement.StyleProperty, "Mono");
            grid.Children.Add(c2Label);
            return grid;
        }

        /// <summary>
        /// Uses the same two-column layout as the pin row, with wider padding and a smaller, dimmed
        /// detail label.
        /// </summary>
        internal object BuildDetailRow()
        {
            var textLabel = new Label();
            var detailLabel = new Label();
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto)),
                Padding = new Thickness(10, 5),
            };

            textLabel.SetBinding(Label.TextProperty, BindHitTextView(new BindingExtension { Path = "Text" }));
            textLabel.SetDynamicResource(VisualElement.StyleProperty, "Mono");
            grid.Children.Add(textLabel);

            Grid.SetColumn(detailLabel, 1);
            detailLabel.SetBinding(Label.TextProperty, BindHitDetailView(new BindingExtension { Path = "Detail" }));
            detailLabel.FontSize = 11;
            detailLabel.SetDynamicResource(Label.TextColorProperty, "TextDim");
            grid.Children.Add(detailLabel);
            return grid;
        }
    }

    private sealed class SoloLayerHandler
    {
        public int Layer;
        public MultilayerView Owner = null!;

        internal void OnSoloLayerClicked(object sender, EventArgs e)
        {
            // Clicking the soloed layer again clears solo, and clicking any other layer switches
            // to it. For example, with SoloLayer null and Layer 2, the first click sets 2 and a
            // second click sets null.
            Owner.boardView.SoloLayer = Owner.boardView.SoloLayer == Layer ? null : Layer;
            // Soloing turns traces on. Clearing solo leaves ShowTraces as it was.
            if (Owner.boardView.SoloLayer != null && !Owner.boardView.ShowTraces) Owner.boardView.ShowTraces = true;
            // Bodies are shown only while no layer is soloed.
            Owner.boardView.ShowBodies = Owner.boardView.SoloLayer == null;
            // Styles and controls are updated before the surface is invalidated, so the redraw
            // uses the new state.
            Owner.RefreshNetLayerStyles();
            Owner.SyncControls();
            Owner.boardView.InvalidateSurface();
        }
    }

    private sealed class HiddenSourceHandler
    {
        public string SourceName = "";
        public Button ToggleButton = null!;
        public MultilayerView Owner = null!;

        internal void OnHiddenToggled(object sender, EventArgs e)
        {
            // Remove returns false when the name is absent, so this single line adds a missing
            // name or removes a present one.
            if (!Owner.boardView.HiddenSources.Remove(SourceName)) Owner.boardView.HiddenSources.Add(SourceName);
            // A hidden source dims its button to 0.4 opacity.
            ToggleButton.Opacity = Owner.boardView.HiddenSources.Contains(SourceName) ? 0.4 : 1.0;
            Owner.boardView.InvalidateSurface();
        }
    }

    private async Task ResolvePinsPathAsync(string path)
    {
        if (string.Equals(path, currentBoardPath, StringComparison.OrdinalIgnoreCase) && boardData != null) return;
        // A folder path is turned into the pins.csv inside it before loading.
        if (Directory.Exists(path)) path = Path.Combine(path, "pins.csv");
        // A pins.csv path is remembered by its folder, so a later call with the folder matches the
        // check above. A failed load records nothing, so the same path can be tried again.
        if (await LoadBoardAsync(path)) currentBoardPath = !path.EndsWith("pins.csv", StringComparison.OrdinalIgnoreCase)
            ? path
            : Path.GetDirectoryName(path) ?? path;
    }

    private async Task OpenBoardAsync(string path, Func<BoardData> loader)
    {
        // Unlike ResolvePinsPathAsync, this stores the path exactly as given.
        if (string.Equals(path, currentBoardPath, StringComparison.OrdinalIgnoreCase) && boardData != null) return;
        Kabar("Membuka papan…");
        try
        {
            // The loader runs on the thread pool, and ApplyBoard runs after the await. Any
            // exception from either one goes to Gagal, and currentBoardPath is left unchanged.
            BoardData board = await Task.Run(loader);
            ApplyBoard(board);
            currentBoardPath = path;
            Kabar("");
        }
        catch (Exception ex)
        {
            Gagal(ex.Message);
        }
    }

    /// <summary>
    /// Returns true only when loading and ApplyBoard both succeed. ResolvePinsPathAsync uses this
    /// result to decide whether to record the path.
    /// </summary>
    private async Task<bool> LoadBoardAsync(string path)
    {
        try
        {
            statusLabel.Text = "Loading…";
            BoardData board = await Task.Run(() => BoardData.Load(path));
            ApplyBoard(board);
            Kabar("");
            return true;
        }
        catch (Exception ex)
        {
            Gagal(ex.Message);
            return false;
        }
    }
}
