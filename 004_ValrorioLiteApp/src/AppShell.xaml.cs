/*
 * Builds parts of the shell's home screen in code: an account card, a rotating banner, a bottom
 * status bar and a radial menu. The account card resolves an ISecretStore from services and routes
 * each button click to account methods with that store, disabling the buttons when no store is
 * available. The banner stacks two slides in one cell and drives them with a dispatcher timer kept
 * in bannerTimer; slide content comes from server banners or falls back to FeatureCards with
 * bundled images. The radial menu arranges six menu items around a logo hub, and connectors drawn
 * in a GraphicsView link them.
 */
using Microsoft.Extensions.DependencyInjection;
using Valrorio.App.Services;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Pages;
namespace Valrorio.Lite.App;
public partial class AppShell : Shell
{
private View BuildAccountView()
{
var brand = new Label { Text = Bahasa.Translate("AKUN"), FontSize = 11, FontAttributes = FontAttributes.Bold, CharacterSpacing = 1.4, TextColor = Theme.Current.TextMuted };
var accountEmail = new Label { Text = "", FontSize = 12, VerticalTextAlignment = TextAlignment.Center, TextColor = Theme.Current.TextSecondary };
var accountLogout = new Button { Text = Bahasa.Translate("KELUAR AKUN"), FontSize = 11, FontAttributes = FontAttributes.Bold, CharacterSpacing = 0.5,
HeightRequest = 34, WidthRequest = 130, CornerRadius = 4, BackgroundColor = Theme.Current.AccentDeep, TextColor = Theme.Current.TextPrimary };
accountHintLabel = new Label { Text = "", FontSize = 10, IsVisible = false, LineBreakMode = LineBreakMode.WordWrap, TextColor = Theme.Current.TextMuted };
// If services is null, the null-conditional yields a null store, which takes the same path as an
// unregistered service.
var store = services?.GetService<ISecretStore>();
// With no store, the email label shows a message and log-out is disabled; the reward and pairing
// buttons below are disabled by the same store check.
if (store == null)
{
accountEmail.Text = Bahasa.Translate("Penyimpanan akun tidak tersedia.");
accountLogout.IsEnabled = false;
}
else
{
ApplyAccountLabel(store, accountEmail);
// The click handler receives the button and the label so ApplyAccountState can update both.
accountLogout.Clicked += (_, _) => ApplyAccountState(store, accountLogout, accountEmail);
}
// Kept in a field so RefreshAccountStatus can update it later; that method returns early until
// this line has run.
accountStatusLabel = new Label { Text = "", FontSize = 11, VerticalTextAlignment = TextAlignment.Center, TextColor = Theme.Current.TextMuted };
// The email label fills the Star column, and the buttons take the Auto column on the right.
var accountGrid = new Grid
{
ColumnSpacing = 8,
RowSpacing = 6,
ColumnDefinitions =
{
new ColumnDefinition(GridLength.Star),
new ColumnDefinition(GridLength.Auto)
},
RowDefinitions =
{
new RowDefinition(GridLength.Auto),
new RowDefinition(GridLength.Auto)
}
};
accountGrid.Add(accountEmail, 0, 0);
accountGrid.Add(accountLogout, 1, 0);
// The account card's buttons under the log-out button share one look.
Button AccountButton(string text) => new Button
{
Text = Bahasa.Translate(text),
FontSize = 11,
FontAttributes = FontAttributes.Bold,
CharacterSpacing = 0.5,
HeightRequest = 30,
MinimumWidthRequest = 110,
CornerRadius = 4,
HorizontalOptions = LayoutOptions.End,
BackgroundColor = Theme.Current.Control,
TextColor = Theme.Current.TextSecondary
};
var walletButton = AccountButton("HADIAH");
// The null store is still captured by the handler, but the button is disabled in that case, so a
// click cannot reach BindRewardAccount.
walletButton.IsEnabled = store != null;
walletButton.Clicked += (_, _) => BindRewardAccount(store);
var pairingButton = AccountButton("Pasang HP Android");
pairingButton.IsEnabled = store != null;
pairingButton.Clicked += (_, _) => OnPrizeClicked(store);
accountGrid.Add(pairingButton, 1, 1);
// A third row is added at runtime for the reward button, below the pairing button in row 1.
accountGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
accountGrid.Add(walletButton, 1, 2);
// Runs only after every label and button exists, so the reload can update any of them.
ReloadAccount(store);
var stack = new VerticalStackLayout { Spacing = 7 };
stack.Add(brand);
stack.Add(accountGrid);
stack.Add(accountHintLabel);
return new Border
{
Padding = new Thickness(12, 10),
Margin = new Thickness(0, 16, 0, 0),
MaximumWidthRequest = 1180,
HorizontalOptions = LayoutOptions.Fill,
StrokeThickness = 1,
Stroke = Theme.Current.SurfaceStroke,
BackgroundColor = Theme.Current.Surface,
StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(8) },
Content = stack
};
}
private void RefreshAccountStatus()
{
// Returns early when the account card has not been built yet.
if (accountStatusLabel == null) return;
var layanan = SumberKonten.Layanan;
accountStatusLabel.Text = LisensiPage.BarisAkun(accountLine, layanan);
// Hides the label when the account line is empty, so the card shows no blank row.
accountStatusLabel.IsVisible = accountStatusLabel.Text.Length > 0;
// Uses the warning colour only when PerluPeringatan reports that the service needs a warning.
accountStatusLabel.TextColor = LisensiPage.PerluPeringatan(layanan) ? Theme.Current.WarnAccent : Theme.Current.TextMuted;
}
private View BuildBannerView()
{
// The context holds the shell, both slides, the border and the timer that the tap, tick and load
// handlers share.
var banner = new BannerContext { Shell = this };
var slides = new Grid { HeightRequest = 132 };
banner.FirstView = BuildBannerSlide(0);
banner.SecondView = BuildBannerSlide(1);
// Both slides sit in the same grid cell, so the second one starts fully transparent behind the
// first.
banner.SecondView.Opacity = 0;
slides.Add(banner.FirstView);
slides.Add(banner.SecondView);
banner.Border = new Border
{
Content = slides,
Padding = new Thickness(0),
StrokeThickness = 1,
Stroke = Theme.Current.SurfaceStroke,
BackgroundColor = Theme.Current.Surface,
StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
MaximumWidthRequest = 980,
HorizontalOptions = LayoutOptions.Fill
};
banner.IsPulsing = true;
var tap = new TapGestureRecognizer();
tap.Tapped += banner.OpenLinkAsync;
banner.Border.GestureRecognizers.Add(tap);
// Stops any timer from an earlier build before replacing it, so a rebuilt banner does not leave
// two timers ticking; the field always keeps the latest one.
bannerTimer?.Stop();
banner.Timer = Dispatcher.CreateTimer();
bannerTimer = banner.Timer;
// Uses 6 seconds when there are no server banners, and DetikBanner otherwise.
banner.Timer.Interval = TimeSpan.FromSeconds(BannerIntervalSeconds());
banner.Timer.Tick += banner.LoadStatusAsync;
// Leaving the visual tree stops the timer, and loading hands back to StartTimerIfCurrent.
banner.Border.Unloaded += banner.StopTimer;
banner.Border.Loaded += banner.StartTimerIfCurrent;
// The timer starts at once, before the border has loaded.
banner.Timer.Start();
return banner.Border;
}
/// <summary>
/// UpdateBannerSlide relies on this structure: the image is child 0, the text stack is child 1, and
/// the stack's first two children are the title and the subtitle.
/// </summary>
private View BuildBannerSlide(int index)
{
var image = new Image { Aspect = Aspect.AspectFill, HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Fill };
var title = new Label { FontSize = 22, FontAttributes = FontAttributes.Bold, TextColor = Colors.White, CharacterSpacing = 0.5, LineBreakMode = LineBreakMode.TailTruncation };
var subtitle = new Label { FontSize = 13.5, TextColor = Color.FromArgb("#D6CBEA"), LineBreakMode = LineBreakMode.WordWrap, MaxLines = 2 };
var text = new VerticalStackLayout
{
Spacing = 7,
Padding = new Thickness(30, 0),
VerticalOptions = LayoutOptions.Center,
HorizontalOptions = LayoutOptions.Start,
MaximumWidthRequest = 520
};
text.Add(title);
text.Add(subtitle);
var slide = new Grid { BackgroundColor = Color.FromArgb("#120C1E") };
slide.Add(image);
slide.Add(text);
UpdateBannerSlide(slide, index);
return slide;
}
private static int CountBanners()
{
var count = SumberKonten.SlideBannerServer().Count;
// When the server returns no banners, the count is the number of FeatureCards.
if (count <= 0) return FeatureCards.Length;
return count;
}
private static int BannerIntervalSeconds()
{
if (SumberKonten.SlideBannerServer().Count <= 0) return 6;
return SumberKonten.DetikBanner;
}
private static string BannerLink(int index)
{
var banners = SumberKonten.SlideBannerServer();
// Any index wraps into range; for example, index -5 with 3 banners gives 5 % 3 = 2.
if (banners.Count != 0) return banners[Math.Abs(index) % banners.Count].Link;
return "";
}
private static void UpdateBannerSlide(View slide, int index)
{
// Returns silently when the view lacks the structure that BuildBannerSlide creates.
if (slide is not Grid grid || grid.Count < 2) return;
if (grid[0] is not Image image || grid[1] is not VerticalStackLayout text || text.Count < 2) return;
var banners = SumberKonten.SlideBannerServer();
if (banners.Count > 0)
{
var imageContext = new BannerImageContext { Data = banners[Math.Abs(index) % banners.Count].Gambar };
image.Source = ImageSource.FromStream(imageContext.OpenStream);
// A server banner shows only its image, so the text overlay is hidden.
text.IsVisible = false;
return;
}
// Fallback indexes are reset rather than wrapped; for example, index 7 with 3 feature cards uses
// card 0.
if (index < 0 || index >= FeatureCards.Length) index = 0;
text.IsVisible = true;
// Index 0 loads "banner_1.png".
image.Source = "banner_" + (index + 1) + ".png";
((Label)text[0]).Text = FeatureCards[index][0];
((Label)text[1]).Text = FeatureCards[index][1];
}
private View BuildStatusBar(bool withSettings = false)
{
// The connection state is read once, so the bar has to be rebuilt to show a change.
var connected = AlatTersambung;
var left = new HorizontalStackLayout { Spacing = 10, VerticalOptions = LayoutOptions.Center };
left.Add(CreateStatusLabel("ONION FIXIT", Theme.Current.TextMuted, true));
left.Add(CreateStatusLabel("|", Theme.Current.TextFaint, false));
left.Add(new Label { Text = "●", FontSize = 10, TextColor = Theme.Current.DummyGood, VerticalTextAlignment = TextAlignment.Center });
left.Add(CreateStatusLabel(Bahasa.Translate("Siap"), Theme.Current.TextDim, false));
var right = new HorizontalStackLayout { Spacing = 10, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.End };
// The theme and language chips appear only in the variant built with settings.
if (withSettings)
{
right.Add(CreateStatusLabel(Bahasa.Translate("Tema"), Theme.Current.TextDim, false));
right.Add(BuildThemeChip("LIGHT", ThemeKind.Terang));
right.Add(BuildThemeChip("DARK", ThemeKind.Gelap));
right.Add(CreateStatusLabel(Bahasa.Translate("Bahasa"), Theme.Current.TextDim, false));
right.Add(BuildLanguageChip("INDONESIA", BahasaKind.Indonesia));
right.Add(BuildLanguageChip("ENGLISH", BahasaKind.Inggris));
right.Add(CreateStatusLabel("|", Theme.Current.TextFaint, false));
}
right.Add(new Label { Text = "●", FontSize = 10, TextColor = connected ? Theme.Current.DummyGood : Theme.Current.TextFaint, VerticalTextAlignment = TextAlignment.Center });
right.Add(CreateStatusLabel(connected ? "VALRORIO Device Connected" : "VALRORIO Device Not Connected", connected ? Theme.Current.TextDim : Theme.Current.TextFaint, false));
// The extra ready label appears only while a device is connected.
if (connected)
{
right.Add(CreateStatusLabel("|", Theme.Current.TextFaint, false));
right.Add(CreateStatusLabel(Bahasa.Translate("Siap"), Theme.Current.TextDim, false));
}
right.Add(CreateStatusLabel("|", Theme.Current.TextFaint, false));
right.Add(CreateStatusLabel("v" + GetAppVersion(), Theme.Current.TextDim, false));
var bar = new Grid { Padding = new Thickness(6, 0) };
bar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
bar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
bar.Add(left, 0, 0);
bar.Add(right, 1, 0);
var divider = new BoxView { HeightRequest = 1, Color = Theme.Current.Divider, VerticalOptions = LayoutOptions.Start };
// The divider and the bar share one cell, with the 1-unit divider pinned to the top edge.
var root = new Grid { HeightRequest = 34, HorizontalOptions = LayoutOptions.Fill };
root.Add(divider);
root.Add(bar);
return root;
}
private static Label CreateStatusLabel(string text, Color color, bool strong) =>
new Label
{
Text = text,
FontSize = 11,
CharacterSpacing = strong ? 1 : 0,
FontAttributes = strong ? FontAttributes.Bold : FontAttributes.None,
TextColor = color,
VerticalTextAlignment = TextAlignment.Center
};
private static string GetAppVersion()
{
// If reading the platform version throws, a fixed version string is shown instead.
try { return AppInfo.Current.VersionString; }
catch (Exception) { return "1.10.0"; }
}
/// <summary>
/// Evaluates to 476 + 20 = 496.
/// </summary>
private static double TinggiRadial => Math.Max(340, 476) + 20;
private static double LebarRadial => 992;
private View BuildRadialView() => BuildRadialLayout(radialSize);
private View BuildRadialLayout(double scale)
{
var redraw = new GraphicsRedrawHandler();
// Stored in radialSize so that BuildRadialView rebuilds with the last scale used.
radialSize = scale;
var grid = new Grid { ColumnSpacing = 0, RowSpacing = 10 * scale, HorizontalOptions = LayoutOptions.Center };
// Column 0 holds the left items, 1 and 3 are spacers, 2 is the hub and 4 holds the right items.
for (var i = 0; i < 5; i++) grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
for (var i = 0; i < 3; i++) grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
var left = new View[3];
var right = new View[3];
for (var i = 0; i < 3; i++)
{
// The first three AllItems go on the left with the Running shape and the next three on the right
// with Finished, so AllItems needs at least six entries.
left[i] = BuildMenuItemScaled(AllItems[i], CalloutShape.Running, scale);
grid.Add(left[i], 0, i);
}
for (var i = 0; i < 3; i++)
{
right[i] = BuildMenuItemScaled(AllItems[3 + i], CalloutShape.Finished, scale);
grid.Add(right[i], 4, i);
}
// Invisible, input-transparent boxes give the spacer columns a width of 26 × scale, where the
// connector lines run.
grid.Add(CreateRadialPlaceholder(scale), 1, 1);
grid.Add(CreateRadialPlaceholder(scale), 3, 1);
var hub = BuildLogoView(scale);
var connectors = new ConnectorDrawable { LeftViews = left, RightViews = right, FromView = hub };
// Input-transparent, so taps pass through the drawing; its span over columns 1 to 3 and rows 0 to
// 2 is set just below.
redraw.View = new GraphicsView { Drawable = connectors, InputTransparent = true };
// ToView can be set only after the GraphicsView exists.
connectors.ToView = redraw.View;
grid.Add(redraw.View, 1, 0);
Grid.SetColumnSpan(redraw.View, 3);
Grid.SetRowSpan(redraw.View, 3);
// Added after the GraphicsView, so the hub is drawn on top of the connectors.
grid.Add(hub, 2, 0);
Grid.SetRowSpan(hub, 3);
// Size changes on the grid and on the hub both go to the redraw handler.
grid.SizeChanged += redraw.HandleTapRedraw;
hub.SizeChanged += redraw.HandleRedraw;
return grid;
}
private static View CreateRadialPlaceholder(double scale) => new BoxView { WidthRequest = 26 * scale, HeightRequest = 1, Opacity = 0, InputTransparent = true };
}
