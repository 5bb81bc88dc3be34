/*
 * Links a layered board view's selection, hover, 3D view mode and solo-layer display to the
 * controls of a MAUI content view. Most event handlers lead into RefreshSelectionInfo or
 * RefreshHoverState, and view changes go through ApplyView3D.
 */
#pragma warning disable
namespace Valrorio.Lite.App.Multilayer
{
    public partial class MultilayerView : global::Microsoft.Maui.Controls.ContentView
    {
        private void SelectComponent(Component component)
        {
            this.SelectComponent(component, false);
            this.UpdateInfoNetPanel(null);
        }

        private void ApplyBodyVisibility()
        {
            // SoloLayer is nullable, so bodies are drawn only while no single layer is soloed.
            this.boardView.ShowBodies = !this.boardView.SoloLayer.HasValue;
            // Net styles and controls are refreshed after the flag is set, so they read the new
            // value.
            this.RefreshNetLayerStyles();
            this.SyncControls();
        }

        private void ShowCustomLabel()
        {
            this.customLabel.Text = "Custom";
        }

        private void SetViewMode(View3D view)
        {
            this.ApplyView3D(view);
        }

        private void ResetToIsometric()
        {
            this.ApplyView3D(View3D.Isometric);
        }

        private void PositionTagDock(object sender, global::System.EventArgs e)
        {
            this.RefreshSelectionInfo();
            // Docks tags 8 units below the layer stack's bottom edge, aligned with its left
            // margin; for example, a top margin of 10 and a height of 200 give y = 218.
            this.boardView.TagDock = new global::Microsoft.Maui.Graphics.Point(this.layerStack.Margin.Left, this.layerStack.Margin.Top + this.layerStack.Height + 8);
            // Repaints the surface so the new dock position shows before hover state is
            // recomputed.
            this.boardView.InvalidateSurface();
            this.RefreshHoverState();
        }

        private void OnSelectionChanged(object sender, global::System.EventArgs e)
        {
            this.RefreshSelectionInfo();
        }

        private void OnPageAppearing(object sender, global::System.EventArgs e)
        {
            this.RefreshSelectionInfo();
        }

        private void OnVisibleChanged(object sender, global::System.EventArgs e)
        {
            this.RefreshHoverState();
        }

        private void OnPropertyChanged(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Other property notifications are ignored.
            if (e.PropertyName == "IsVisible") 
            {
                this.RefreshHoverState();
            }
        }

        private void RestoreLastView()
        {
            // The label changes only when LastView holds a View3D, but controls are synced either
            // way.
            if (this.boardView.LastView is View3D lastView) 
            {
                this.UpdateViewLabel(lastView);
            }
            this.SyncControls();
        }

        private void ClearSelectionAndHighlights()
        {
            this.detailBorder.IsVisible = false;
            this.layerList.SelectedItem = null;
            // NetSorot is emptied before RefreshNetLayerStyles runs, so that refresh sees an empty
            // collection.
            this.boardView.NetSorot.Clear();
            this.ClearSelection();
            this.RefreshNetLayerStyles();
        }

        /// <summary>
        /// Ranks how well name matches query, ignoring case: 0 for an exact match, 1 when name
        /// starts with query, 2 otherwise. Lower ranks sort first, so "R12" searched as "r12" ranks 0,
        /// "R120" ranks 1 and "CR12" ranks 2. An empty query ranks 1 for every non-empty name.
        /// </summary>
        internal static int CompareMatch(
        string name,
        string query
        )
        {
            if (!(name.Equals(query, global::System.StringComparison.OrdinalIgnoreCase)))
            {
                if (!(name.StartsWith(query, global::System.StringComparison.OrdinalIgnoreCase)))
                {
                    return 2;
                }
                return 1;
            }
            return 0;
        }
    }
}
