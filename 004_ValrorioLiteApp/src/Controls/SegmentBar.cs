/*
 * A captioned grid of two to four buttons laid out two per row, with at most one selected.
 * SetOptions rebuilds the buttons and their tags and clears the selection. A click goes through
 * Pilih with notification: clicking the selected segment deselects it, and either way Changed is
 * raised. Select and Clear change the selection without raising Changed. Render restyles every
 * button through dynamic resources.
 */
namespace Valrorio.Lite.App.Controls;

public sealed class SegmentBar : ContentView
{
    public event EventHandler? Changed;

    readonly Label caption = new();

    readonly Grid bar = new();

    /// <summary>
    /// Fixed-size arrays reused across SetOptions calls. Slots at or beyond count can keep buttons
    /// from an earlier call, but every loop stops at count.
    /// </summary>
    readonly Button[] tombol = new Button[MaxSegments];

    readonly string[] nilaiTiap = new string[MaxSegments];

    int count;

    /// <summary>
    /// -1 means nothing is selected, and SelectedValue is then empty.
    /// </summary>
    int terpilih = -1;

    const int MaxSegments = 4;

    public SegmentBar()
    {
        caption.FontSize = 9;
        caption.CharacterSpacing = 1;
        caption.SetDynamicResource(Label.TextColorProperty, "TextFaint");
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        bar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        bar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        bar.ColumnSpacing = 4;
        bar.RowSpacing = 4;

        VerticalStackLayout stack = new() { Spacing = 3 };
        stack.Add(caption);
        stack.Add(bar);
        Content = stack;
    }

    public void SetOptions(string captionText, string[] items, string[] tags)
    {
        if (items is null) throw new ArgumentNullException(nameof(items));
        if (tags is null || tags.Length != items.Length)
            throw new ArgumentException(
                "tags must be the same length as items.", nameof(tags));
        // The upper bound matches MaxSegments, the size of both arrays.
        if (items.Length < 2 || items.Length > 4)
            throw new ArgumentException(
                "SegmentBar holds two to four items.", nameof(items));

        caption.Text = captionText;
        caption.IsVisible = !string.IsNullOrEmpty(captionText);
        bar.Clear();
        count = items.Length;
        terpilih = -1;
        for (int i = 0; i < count; i++)
        {
            nilaiTiap[i] = tags[i];
            Button tombel = new()
            {
                Text = items[i],
                FontSize = 9,
                HeightRequest = 24,
                CornerRadius = 0,
                Padding = new Thickness(0),
                LineBreakMode = LineBreakMode.TailTruncation,
            };
            // Copies the loop variable so each handler selects its own index.
            int indeks = i;
            tombel.Clicked += (_, _) => Pilih(indeks, notify: true);
            // Example with three items: positions (column, row) are (0,0), (1,0) and (0,1). The
            // odd last button then spans both columns.
            bar.Add(tombel, i % 2, i / 2);
            tombol[i] = tombel;
        }
        if (count % 2 == 1)
        {
            Grid.SetColumnSpan(tombol[count - 1], 2);
        }
        Render();
    }

    public string SelectedValue =>
        terpilih >= 0 ? nilaiTiap[terpilih] : string.Empty;

    public int SelectedIndex => terpilih;

    public void Select(int index) => Pilih(index, notify: false);

    public void Clear() => Pilih(-1, notify: false);

    void Pilih(int index, bool notify)
    {
        // An out-of-range index, or any negative one, becomes -1. With notify, choosing the
        // current index clears it; a silent Select of the same index keeps it.
        if (index >= count) index = -1;
        if (notify && index == terpilih) index = -1;

        terpilih = index < 0 ? -1 : index;
        Render();

        if (!notify) return;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    void Render()
    {
        for (int i = 0; i < count; i++)
        {
            Button? tombel = tombol[i];
            if (tombel is null) continue;

            if (i == terpilih)
            {
                tombel.SetDynamicResource(
                    VisualElement.BackgroundColorProperty, "AccentDeep");
                tombel.SetDynamicResource(
                    Button.TextColorProperty, "AccentText");
                tombel.FontAttributes = FontAttributes.Bold;
            }
            else
            {
                tombel.SetDynamicResource(
                    VisualElement.BackgroundColorProperty, "Control");
                tombel.SetDynamicResource(
                    Button.TextColorProperty, "TextSecondary");
                tombel.FontAttributes = FontAttributes.None;
            }
        }
    }
}
