/*
 * Hosts an EditorGambar as the page's whole content, gives it a back-reference to this page
 * through Tuan, and forwards PasangGambar's image, title and name arguments unchanged.
 */
using Valrorio.Lite.App.Controls;
using Microsoft.Maui.Graphics;

namespace Valrorio.Lite.App.Pages;

/// Pembungkus <see cref="EditorGambar"/> sebagai layar.
public sealed class ImageEditorPage : ContentPage
{
    private readonly EditorGambar _editor;

    public ImageEditorPage()
    {
        Title = "Image Editor";
        BackgroundColor = Theme.Current.PageBg;
        _editor = new EditorGambar { Tuan = this };
        Content = _editor;
    }

    public void PasangGambar(Microsoft.Maui.Graphics.IImage? gambar, string judul, string namaUsul)
    {
        _editor.PasangGambar(gambar, judul, namaUsul);
    }
}
