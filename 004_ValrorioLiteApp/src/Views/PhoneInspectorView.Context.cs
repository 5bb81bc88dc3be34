using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Valrorio.Lite.App.Analysis;

namespace Valrorio.Lite.App.Views;

public partial class PhoneInspectorView : ContentView
{
    /// <summary>
    /// The inspector view now on screen, so the shell can reach it without a reference of its own.
    /// Set by the constructor; the view is a singleton, so the last one built stays.
    /// </summary>
    public static PhoneInspectorView? Kini { get; private set; }

    private BerkasDiagnosa.Keluhan? keluhan;
    private Label? labelKeluhan;

    /// <summary>
    /// Pasang keluhan yang sedang dikerjakan di atas kartu inspeksi; null melepasnya (mis. saat
    /// papan lain dipilih).
    /// </summary>
    public void PasangKeluhan(BerkasDiagnosa.Keluhan? baru)
    {
        keluhan = baru;
        if (keluhan is null)
        {
            if (labelKeluhan is not null) leftLayout.Children.Remove(labelKeluhan);
            labelKeluhan = null;
            return;
        }
        if (labelKeluhan is null)
        {
            labelKeluhan = new Label { FontSize = 11, LineBreakMode = LineBreakMode.WordWrap, Margin = new Thickness(0, 0, 10, 10) };
            labelKeluhan.SetValue(Label.TextColorProperty, LookupResource("WarnAccent"));
            // First in the header, so the complaint reads before the control card.
            leftLayout.Children.Insert(0, labelKeluhan);
        }
        labelKeluhan.Text = Bahasa.Translate("Keluhan: ") + keluhan.Nama
            + (keluhan.Petunjuk.Length > 0 ? "\n" + keluhan.Petunjuk : "");
    }

    /// <summary>Row template body for a section's rows; see <see cref="ContentFactory"/>.</summary>
    private object CreateContent()
        => new ContentFactory { context = new InspectorContext { view = this, rootView = this } }.CreateContent();

    /// <summary>
    /// The named parts BuildView puts together, and the templates it hands out, in one place so the
    /// template callbacks reach the view that owns them.
    /// </summary>
    private sealed class InspectorContext
    {
        internal PhoneInspectorView view = null!;
        internal PhoneInspectorView rootView = null!;
        internal INameScope scope = null!;
        internal DataTemplate rowTemplate = null!;
        internal DataTemplate sectionTemplate = null!;
        internal FlexLayout badgeLayout = null!;
        internal FlexLayout headerLayout = null!;
        internal FlexLayout footerLayout = null!;
        internal VerticalStackLayout sectionStack = null!;
        internal VerticalStackLayout bodyStack = null!;
        internal Border badgeFrame = null!;
        internal ScrollView scroller = null!;

        internal object BuildStatusBadge() => view.BuildStatusBadge();

        internal object BuildSection() => view.BuildSection();
    }

    private sealed partial class ContentFactory
    {
        internal InspectorContext context = null!;
    }
}
