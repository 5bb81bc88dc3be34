/*
 * Builds the inspector's entire visual tree in code and wires every control to the binding context
 * by property path. BuildView fills a shared InspectorContext with converters, templates and
 * layouts, and registers two named flex panels. It then assembles a scroll view whose padded stack
 * holds a wrapping header panel of three cards (controls, summary, data assessment) and a footer
 * panel that repeats one template per section item. Colours come from LookupStaticResource, which
 * checks the view's resources and then the application's. Fixed captions pass through ProvideText
 * before display. BuildView must run before leftLayout or rightLayout is read, and it has to run
 * only once per instance.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Valrorio.Lite.App.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Controls.Xaml.Internals;
using Microsoft.Maui.Layouts;

namespace Valrorio.Lite.App.Views {
    public partial class PhoneInspectorView : ContentView
    {

        /// <summary>
        /// The attribute promises the nullable checker that leftLayout and rightLayout are set when
        /// the method returns, so the two assignments below must remain on every path; a second
        /// call would register the same names again in the same scope.
        /// </summary>
        [MemberNotNull(nameof(leftLayout), nameof(rightLayout))]
        private void BuildView() {
            // The context object holds every element that the template builders (BuildStatusBadge
            // and BuildSection) or later steps need to reach, so they share one set of instances.
            var context = new InspectorContext();
            context.view = this;
            // A single instance of each converter is used by the bindings below and is also stored
            // in Resources under a key, so a lookup by that key returns the same object.
            var inverseBool = new InverseBoolConverter();
            var availColor = new AvailabilityColorConverter();
            var badgeBg = new RowStatusBadgeBgConverter();
            var badgeFg = new RowStatusBadgeFgConverter();
            // The two templates and all the layouts are created up front and then configured
            // further down, because several of them are reached through the context object rather
            // than through locals.
            context.rowTemplate = new DataTemplate();
            context.badgeLayout = new FlexLayout();
            context.sectionStack = new VerticalStackLayout();
            context.badgeFrame = new Border();
            context.headerLayout = new FlexLayout();
            context.sectionTemplate = new DataTemplate();
            context.footerLayout = new FlexLayout();
            context.bodyStack = new VerticalStackLayout();
            context.scroller = new ScrollView();
            // view and rootView both refer to this instance; names, resources and the final
            // content are all attached to rootView.
            context.rootView = this;

            // An existing name scope on the view is reused if present, and a new one is created
            // only when none is attached, so names registered elsewhere on the same view stay
            // valid.
            INameScope scope = NameScope.GetNameScope(context.rootView);
            if (scope == null) {
                scope = new NameScope();
            }
            context.scope = scope;
            // The scope has to be attached before RegisterName so that name lookups from this view
            // resolve against it.
            NameScope.SetNameScope(context.rootView, context.scope);
            context.scope.RegisterName("papanAtas", context.headerLayout);
            // StyleId is only filled in when nothing set it already, so an existing identifier is
            // kept instead of being overwritten by the registered name.
            if (context.headerLayout.StyleId == null) {
                context.headerLayout.StyleId = "papanAtas";
            }
            context.scope.RegisterName("papanKartu", context.footerLayout);
            if (context.footerLayout.StyleId == null) {
                context.footerLayout.StyleId = "papanKartu";
            }
            // These assignments satisfy the MemberNotNull contract; leftLayout is the header panel
            // with the fixed cards and rightLayout is the footer panel that repeats sections.
            leftLayout = context.headerLayout;
            rightLayout = context.footerLayout;

            // The converters are added before any LookupStaticResource call, so a lookup for one
            // of these four keys finds it in the view's own dictionary first.
            ResourceDictionary resources = context.rootView.Resources;
            resources["InverseBool"] = inverseBool;
            resources["AvailColor"] = availColor;
            resources["BadgeBg"] = badgeBg;
            resources["BadgeFg"] = badgeFg;

            // A resource looked up this way is written once as a fixed value, so changing the
            // dictionary entry later does not repaint controls that are already built.
            context.scroller.SetValue(VisualElement.BackgroundColorProperty, LookupStaticResource("SurfaceTembus"));
            context.bodyStack.Padding = new Thickness(8d);
            context.bodyStack.Spacing = 0d;
            // With wrap enabled and row direction, the cards sit side by side and move to a new
            // line when the width runs out, each aligned to the top-left of its line.
            context.headerLayout.Wrap = FlexWrap.Wrap;
            context.headerLayout.Direction = FlexDirection.Row;
            context.headerLayout.AlignItems = FlexAlignItems.Start;
            context.headerLayout.JustifyContent = FlexJustify.Start;

            // Control card
            var controlCard = new Border();
            // Zero stroke thickness plus a rounded shape produces a filled card with no outline;
            // the same styling is repeated on the summary and assessment cards.
            controlCard.SetValue(VisualElement.BackgroundColorProperty, LookupStaticResource("ControlTembus"));
            controlCard.StrokeThickness = 0d;
            controlCard.Padding = new Thickness(10d);
            // Only the right and bottom margins are set, which leaves a 10-unit gap between cards
            // placed next to each other or wrapped under one another in the flex panel.
            controlCard.Margin = new Thickness(0d, 0d, 10d, 10d);
            controlCard.StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10d) };
            var controlStack = new VerticalStackLayout { Spacing = 8d };
            // Two star columns split the free width equally between the first two buttons, and the
            // Auto column is only as wide as the 18-unit busy indicator; the second row is for the
            // export button.
            var buttonGrid = new Grid {
                ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto)),
                RowDefinitions = new RowDefinitionCollection(new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto)),
                ColumnSpacing = 6d,
                RowSpacing = 4d
            };

            var scanButton = new Button();
            Grid.SetRow(scanButton, 0);
            Grid.SetColumn(scanButton, 0);
            // Fixed captions go through ProvideText, so the displayed string is whatever the text
            // extension returns for this key; the LOG button's caption below is assigned directly
            // and skips that step.
            scanButton.Text = ProvideText("PINDAI");
            scanButton.FontSize = 11d;
            scanButton.FontAttributes = FontAttributes.Bold;
            scanButton.HeightRequest = 30d;
            scanButton.Padding = new Thickness(0d);
            scanButton.CornerRadius = 4;
            // Each BindingExtension carries the source path, plus a converter where one is set,
            // and is passed to a helper whose returned binding is applied to the property.
            scanButton.SetBinding(Button.CommandProperty, CreateScanCommandBinding(new BindingExtension { Path = "ScanCommand" }));
            // With the inverse converter, the button is enabled only while IsBusy is false, so a
            // scan cannot be started while another operation is running.
            scanButton.SetBinding(VisualElement.IsEnabledProperty, CreateIsBusyBinding(new BindingExtension { Converter = inverseBool, Path = "IsBusy" }));
            scanButton.SetValue(VisualElement.BackgroundColorProperty, LookupStaticResource("Accent"));
            scanButton.SetValue(Button.TextColorProperty, LookupStaticResource("PageBg"));
            buttonGrid.Children.Add(scanButton);

            var diagnoseButton = new Button();
            Grid.SetRow(diagnoseButton, 0);
            Grid.SetColumn(diagnoseButton, 1);
            diagnoseButton.Text = "LOG";
            diagnoseButton.FontSize = 11d;
            diagnoseButton.FontAttributes = FontAttributes.Bold;
            diagnoseButton.HeightRequest = 30d;
            diagnoseButton.Padding = new Thickness(0d);
            diagnoseButton.CornerRadius = 4;
            diagnoseButton.SetBinding(Button.CommandProperty, CreateDiagnoseCommandBinding(new BindingExtension { Path = "DiagnoseCommand" }));
            // This uses the same IsBusy path and inverse converter as the scan button, so both
            // buttons turn off and on together.
            diagnoseButton.SetBinding(VisualElement.IsEnabledProperty, CreateIsBusyConvertedBinding(new BindingExtension { Converter = inverseBool, Path = "IsBusy" }));
            diagnoseButton.SetValue(VisualElement.BackgroundColorProperty, LookupStaticResource("Control"));
            diagnoseButton.SetValue(Button.TextColorProperty, LookupStaticResource("TextSecondary"));
            buttonGrid.Children.Add(diagnoseButton);

            // The indicator binds IsBusy without a converter for both spin and visibility, so it
            // appears exactly while the two buttons are disabled.
            var busyIndicator = new ActivityIndicator();
            Grid.SetRow(busyIndicator, 0);
            Grid.SetColumn(busyIndicator, 2);
            busyIndicator.WidthRequest = 18d;
            busyIndicator.HeightRequest = 18d;
            busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, CreateIsBusyTrackingBinding(new BindingExtension { Path = "IsBusy" }));
            busyIndicator.SetBinding(VisualElement.IsVisibleProperty, CreateIsBusyWatchBinding(new BindingExtension { Path = "IsBusy" }));
            busyIndicator.SetValue(ActivityIndicator.ColorProperty, LookupStaticResource("Accent"));
            busyIndicator.VerticalOptions = LayoutOptions.Center;
            buttonGrid.Children.Add(busyIndicator);

            var exportButton = new Button();
            Grid.SetRow(exportButton, 1);
            // Row 1 spanning all three columns stretches the export button under both buttons and
            // the indicator.
            Grid.SetColumnSpan(exportButton, 3);
            exportButton.Text = ProvideText("EKSPOR");
            exportButton.FontSize = 11d;
            exportButton.FontAttributes = FontAttributes.Bold;
            exportButton.HeightRequest = 26d;
            exportButton.Padding = new Thickness(0d);
            exportButton.CornerRadius = 4;
            exportButton.SetBinding(Button.CommandProperty, CreateExportCommandBinding(new BindingExtension { Path = "ExportCommand" }));
            // The export button stays hidden until HasResults becomes true, and a hidden button
            // takes no space in the row.
            exportButton.SetBinding(VisualElement.IsVisibleProperty, CreateHasResultsBinding(new BindingExtension { Path = "HasResults" }));
            exportButton.SetValue(VisualElement.BackgroundColorProperty, LookupStaticResource("Control"));
            exportButton.SetValue(Button.TextColorProperty, LookupStaticResource("TextSecondary"));
            buttonGrid.Children.Add(exportButton);
            controlStack.Children.Add(buttonGrid);

            var statusLabel = new Label();
            // Word wrap lets a long status message grow the card's height instead of being
            // clipped.
            statusLabel.SetBinding(Label.TextProperty, CreateStatusTextBinding(new BindingExtension { Path = "StatusText" }));
            statusLabel.SetValue(Label.TextColorProperty, LookupStaticResource("TextDim"));
            statusLabel.FontSize = 11d;
            statusLabel.LineBreakMode = LineBreakMode.WordWrap;
            controlStack.Children.Add(statusLabel);
            controlCard.Content = controlStack;
            context.headerLayout.Children.Add(controlCard);

            // Summary card
            context.badgeFrame.SetBinding(VisualElement.IsVisibleProperty, CreateHasSummaryBinding(new BindingExtension { Path = "HasSummary" }));
            // The summary card's visibility follows HasSummary; it is stored on the context
            // because its content stack is assembled from context fields below.
            context.badgeFrame.SetValue(VisualElement.BackgroundColorProperty, LookupStaticResource("ControlTembus"));
            context.badgeFrame.StrokeThickness = 0d;
            context.badgeFrame.Padding = new Thickness(10d);
            context.badgeFrame.Margin = new Thickness(0d, 0d, 10d, 10d);
            context.badgeFrame.StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10d) };
            context.sectionStack.Spacing = 6d;

            var modelLabel = new Label();
            modelLabel.SetBinding(Label.TextProperty, CreateSummaryModelBinding(new BindingExtension { Path = "SummaryModel" }));
            modelLabel.SetValue(Label.TextColorProperty, LookupStaticResource("TextPrimary"));
            modelLabel.FontAttributes = FontAttributes.Bold;
            modelLabel.FontSize = 14d;
            modelLabel.LineBreakMode = LineBreakMode.WordWrap;
            context.sectionStack.Children.Add(modelLabel);

            var modeBorder = new Border();
            modeBorder.SetValue(VisualElement.BackgroundColorProperty, LookupStaticResource("Selected"));
            modeBorder.StrokeThickness = 0d;
            // A two-value Thickness applies 8 on the left and right and 3 on the top and bottom,
            // which gives the mode text a pill-shaped badge.
            modeBorder.Padding = new Thickness(8d, 3d);
            modeBorder.HorizontalOptions = LayoutOptions.Start;
            modeBorder.StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(7d) };
            var modeLabel = new Label();
            modeLabel.SetBinding(Label.TextProperty, CreateSummaryModeBinding(new BindingExtension { Path = "SummaryMode" }));
            modeLabel.SetValue(Label.TextColorProperty, LookupStaticResource("Accent"));
            modeLabel.FontSize = 11d;
            modeLabel.FontAttributes = FontAttributes.Bold;
            modeBorder.Content = modeLabel;
            context.sectionStack.Children.Add(modeBorder);

            // Each item in SummaryChips becomes one child of this wrapping panel, and chips flow
            // onto new rows when the card is too narrow.
            context.badgeLayout.SetBinding(BindableLayout.ItemsSourceProperty, CreateSummaryChipsBinding(new BindingExtension { Path = "SummaryChips" }));
            context.badgeLayout.Wrap = FlexWrap.Wrap;
            context.badgeLayout.Direction = FlexDirection.Row;
            // LoadTemplate is called once for every chip that needs a view, so BuildStatusBadge
            // must return a new element each time; BindableLayout then sets that element's binding
            // context to the chip item.
            context.rowTemplate.LoadTemplate = context.BuildStatusBadge;
            BindableLayout.SetItemTemplate(context.badgeLayout, context.rowTemplate);
            context.sectionStack.Children.Add(context.badgeLayout);
            context.badgeFrame.Content = context.sectionStack;
            // Card order within the header panel is control, then summary, then assessment, which
            // is the order in which they wrap.
            context.headerLayout.Children.Add(context.badgeFrame);

            // Data assessment card
            var assessmentCard = new Border();
            // The whole assessment card appears or disappears with a single boolean, so each label
            // inside it can assume the assessment data is present whenever it is shown.
            assessmentCard.SetBinding(VisualElement.IsVisibleProperty, CreateAssessmentDataBinding(new BindingExtension { Path = "AdaPenilaianData" }));
            assessmentCard.SetValue(VisualElement.BackgroundColorProperty, LookupStaticResource("ControlTembus"));
            assessmentCard.StrokeThickness = 0d;
            assessmentCard.Padding = new Thickness(10d);
            assessmentCard.Margin = new Thickness(0d, 0d, 10d, 10d);
            assessmentCard.StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10d) };
            var assessmentStack = new VerticalStackLayout { Spacing = 3d };

            // The labels in this card come in caption and value pairs: fixed captions use TextDim
            // at size 10 with a 4-unit top margin, and each bound value below uses its own colour
            // resource.
            var assessmentTitle = new Label { Text = ProvideText("PENILAIAN DATA") };
            assessmentTitle.SetValue(Label.TextColorProperty, LookupStaticResource("WarnAccent"));
            assessmentTitle.FontAttributes = FontAttributes.Bold;
            assessmentTitle.FontSize = 12d;
            assessmentStack.Children.Add(assessmentTitle);

            var preservationCaption = new Label { Text = ProvideText("Preservasi") };
            preservationCaption.SetValue(Label.TextColorProperty, LookupStaticResource("TextDim"));
            preservationCaption.FontSize = 10d;
            preservationCaption.Margin = new Thickness(0d, 4d, 0d, 0d);
            assessmentStack.Children.Add(preservationCaption);

            var preservationLabel = new Label();
            preservationLabel.SetBinding(Label.TextProperty, CreateDataPreservationBinding(new BindingExtension { Path = "DataPreservation" }));
            preservationLabel.SetValue(Label.TextColorProperty, LookupStaticResource("DummyGood"));
            preservationLabel.FontSize = 12d;
            preservationLabel.FontAttributes = FontAttributes.Bold;
            preservationLabel.LineBreakMode = LineBreakMode.WordWrap;
            assessmentStack.Children.Add(preservationLabel);

            var accessCaption = new Label { Text = ProvideText("Akses data") };
            accessCaption.SetValue(Label.TextColorProperty, LookupStaticResource("TextDim"));
            accessCaption.FontSize = 10d;
            accessCaption.Margin = new Thickness(0d, 4d, 0d, 0d);
            assessmentStack.Children.Add(accessCaption);

            var accessLabel = new Label();
            accessLabel.SetBinding(Label.TextProperty, CreateDataAccessBinding(new BindingExtension { Path = "DataAccess" }));
            accessLabel.SetValue(Label.TextColorProperty, LookupStaticResource("TextPrimary"));
            accessLabel.FontSize = 12d;
            accessLabel.LineBreakMode = LineBreakMode.WordWrap;
            assessmentStack.Children.Add(accessLabel);

            var riskCaption = new Label { Text = ProvideText("Risiko") };
            riskCaption.SetValue(Label.TextColorProperty, LookupStaticResource("TextDim"));
            riskCaption.FontSize = 10d;
            riskCaption.Margin = new Thickness(0d, 4d, 0d, 0d);
            assessmentStack.Children.Add(riskCaption);

            var riskLabel = new Label();
            riskLabel.SetBinding(Label.TextProperty, CreateRiskTextBinding(new BindingExtension { Path = "RiskText" }));
            riskLabel.SetValue(Label.TextColorProperty, LookupStaticResource("TextPrimary"));
            riskLabel.FontSize = 12d;
            riskLabel.LineBreakMode = LineBreakMode.WordWrap;
            assessmentStack.Children.Add(riskLabel);

            // Section headings get an 8-unit top margin instead of 4, which separates them more
            // clearly from the field pairs above.
            var recommendationCaption = new Label { Text = ProvideText("REKOMENDASI") };
            recommendationCaption.SetValue(Label.TextColorProperty, LookupStaticResource("Accent"));
            recommendationCaption.FontAttributes = FontAttributes.Bold;
            recommendationCaption.FontSize = 11d;
            recommendationCaption.Margin = new Thickness(0d, 8d, 0d, 0d);
            assessmentStack.Children.Add(recommendationCaption);

            var recommendationLabel = new Label();
            recommendationLabel.SetBinding(Label.TextProperty, CreateRecommendationBinding(new BindingExtension { Path = "Recommendation" }));
            recommendationLabel.SetValue(Label.TextColorProperty, LookupStaticResource("TextMuted"));
            recommendationLabel.FontSize = 12d;
            recommendationLabel.LineBreakMode = LineBreakMode.WordWrap;
            assessmentStack.Children.Add(recommendationLabel);

            var explanationCaption = new Label { Text = ProvideText("PENJELASAN") };
            explanationCaption.SetValue(Label.TextColorProperty, LookupStaticResource("DummyGood"));
            explanationCaption.FontAttributes = FontAttributes.Bold;
            explanationCaption.FontSize = 11d;
            explanationCaption.Margin = new Thickness(0d, 8d, 0d, 0d);
            assessmentStack.Children.Add(explanationCaption);

            var reasonsCaption = new Label { Text = ProvideText("Alasan") };
            reasonsCaption.SetValue(Label.TextColorProperty, LookupStaticResource("TextDim"));
            reasonsCaption.FontSize = 10d;
            assessmentStack.Children.Add(reasonsCaption);

            var reasonsLabel = new Label();
            reasonsLabel.SetBinding(Label.TextProperty, CreateReasonsTextBinding(new BindingExtension { Path = "ReasonsText" }));
            reasonsLabel.SetValue(Label.TextColorProperty, LookupStaticResource("TextPrimary"));
            reasonsLabel.FontSize = 12d;
            reasonsLabel.LineBreakMode = LineBreakMode.WordWrap;
            assessmentStack.Children.Add(reasonsLabel);

            var nextStepsCaption = new Label { Text = ProvideText("Langkah aman") };
            nextStepsCaption.SetValue(Label.TextColorProperty, LookupStaticResource("TextDim"));
            nextStepsCaption.FontSize = 10d;
            nextStepsCaption.Margin = new Thickness(0d, 4d, 0d, 0d);
            assessmentStack.Children.Add(nextStepsCaption);

            var nextStepsLabel = new Label();
            nextStepsLabel.SetBinding(Label.TextProperty, CreateNextStepsTextBinding(new BindingExtension { Path = "NextStepsText" }));
            nextStepsLabel.SetValue(Label.TextColorProperty, LookupStaticResource("GoodBody"));
            nextStepsLabel.FontSize = 12d;
            nextStepsLabel.LineBreakMode = LineBreakMode.WordWrap;
            assessmentStack.Children.Add(nextStepsLabel);

            var avoidCaption = new Label { Text = ProvideText("Jangan lakukan") };
            avoidCaption.SetValue(Label.TextColorProperty, LookupStaticResource("TextDim"));
            avoidCaption.FontSize = 10d;
            avoidCaption.Margin = new Thickness(0d, 4d, 0d, 0d);
            assessmentStack.Children.Add(avoidCaption);

            var avoidLabel = new Label();
            avoidLabel.SetBinding(Label.TextProperty, CreateAvoidTextBinding(new BindingExtension { Path = "AvoidText" }));
            // The colour resources are chosen per field (GoodBody for next steps, DangerSoft for
            // things to avoid), so changing one of those keys recolours only that field.
            avoidLabel.SetValue(Label.TextColorProperty, LookupStaticResource("DangerSoft"));
            avoidLabel.FontSize = 12d;
            avoidLabel.LineBreakMode = LineBreakMode.WordWrap;
            assessmentStack.Children.Add(avoidLabel);

            assessmentCard.Content = assessmentStack;
            context.headerLayout.Children.Add(assessmentCard);
            // The header panel is added to the body before the footer panel, so fixed cards always
            // come first in the scroll content.
            context.bodyStack.Children.Add(context.headerLayout);

            // Section cards
            context.footerLayout.Wrap = FlexWrap.Wrap;
            // The footer panel uses the same wrap, direction and alignment settings as the header,
            // so section cards flow in the same way as the fixed cards.
            context.footerLayout.Direction = FlexDirection.Row;
            context.footerLayout.AlignItems = FlexAlignItems.Start;
            context.footerLayout.JustifyContent = FlexJustify.Start;
            // The footer has no fixed children; all of its content is produced from the Sections
            // collection.
            context.footerLayout.SetBinding(BindableLayout.ItemsSourceProperty, CreateSectionsBinding(new BindingExtension { Path = "Sections" }));
            // BuildSection is called once per section item that needs a view, and the resulting
            // element receives that item as its binding context.
            context.sectionTemplate.LoadTemplate = context.BuildSection;
            BindableLayout.SetItemTemplate(context.footerLayout, context.sectionTemplate);
            context.bodyStack.Children.Add(context.footerLayout);

            // The padded body stack is the scroll view's only content, so vertical scrolling
            // covers both panels together.
            context.scroller.Content = context.bodyStack;
            // Setting the content is the last step, so the view displays nothing until the whole
            // tree above has been built.
            context.rootView.SetValue(ContentView.ContentProperty, context.scroller);
        }

        /// <summary>
        /// Resolves a key by looking first in the view's own resources and then in the
        /// application's, so a key defined on the view overrides an application-wide key with the
        /// same name.
        /// </summary>
        private object LookupStaticResource(string key)
        {
            if (Resources.TryGetValue(key, out object value))
                return value;
            // When no application is running, or neither dictionary holds the key, control falls
            // through to the exception.
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            // A missing key stops BuildView with this exception instead of leaving a control
            // uncoloured, and the message names the key that failed.
            throw new KeyNotFoundException("StaticResource not found for key " + key);
        }

        /// <summary>
        /// Turns a fixed caption key into display text by running the text markup extension in the
        /// same way a XAML attribute would.
        /// </summary>
        private string ProvideText(string text)
        {
            // Calling through the generic IMarkupExtension interface makes the result come back
            // typed as string, with no cast needed.
            IMarkupExtension<string> extension = new TExtension { Teks = text };
            // The service provider is built for this view, so the extension can inspect the view
            // it is producing text for.
            return extension.ProvideValue(new XamlServiceProvider(this));
        }

     }
}
