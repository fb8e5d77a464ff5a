/*
 * Builds the application's dark look in two layers: CreateFluent recolors the Fluent theme's dark
 * palette so stock control templates pick up the shared colors, and CreateStyles returns a Styles
 * collection that restyles common controls and defines named classes such as panel, section,
 * primary and nav. Both read the same static Color and brush fields, so changing one field changes
 * every place that uses it. The public builder helpers create small control trees that only set
 * class names, so they look right only once CreateStyles' output has been added to the application
 * styles.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace RallaLia.Ui;

/// <summary>
/// Dark, minimal tool look: monochrome with one amber accent and line icons.
/// </summary>
public static class AppTheme
{
    // Dark palette: neutral grays with a single amber accent.
    public static readonly Color SidebarColor = Color.Parse("#0B0D12");
    /// <summary>
    /// The palette keeps Color values next to the brushes because CreateFluent's palette takes
    /// Color while styles take IBrush; the brushes built from a named Color wrap that same value.
    /// </summary>
    public static readonly Color BackgroundColor = Color.Parse("#12151C");
    public static readonly Color SurfaceColor = Color.Parse("#1A1E27");
    public static readonly Color InputColor = Color.Parse("#242935");
    public static readonly Color HoverColor = Color.Parse("#2D3342");
    public static readonly Color AccentColor = Color.Parse("#F5A623");

    /// <summary>
    /// Each brush is created once and shared by every style and control that references it.
    /// </summary>
    public static readonly IBrush Sidebar = new SolidColorBrush(SidebarColor);
    public static readonly IBrush Background = new SolidColorBrush(BackgroundColor);
    public static readonly IBrush Surface = new SolidColorBrush(SurfaceColor);
    public static readonly IBrush Input = new SolidColorBrush(InputColor);
    public static readonly IBrush Hover = new SolidColorBrush(HoverColor);
    public static readonly IBrush Foreground = new SolidColorBrush(Color.Parse("#ECEFF4"));
    public static readonly IBrush Muted = new SolidColorBrush(Color.Parse("#8A93A6"));
    public static readonly IBrush Accent = new SolidColorBrush(AccentColor);
    /// <summary>
    /// OnAccent reuses the dark background color, so text drawn on amber fills (primary buttons,
    /// the active nav button, default-button hover) is dark.
    /// </summary>
    public static readonly IBrush OnAccent = new SolidColorBrush(BackgroundColor);
    public static readonly IBrush Success = new SolidColorBrush(Color.Parse("#2ECC71"));
    public static readonly IBrush Warning = new SolidColorBrush(Color.Parse("#E67E22"));
    public static readonly IBrush Danger = new SolidColorBrush(Color.Parse("#E74C3C"));
    public static readonly IBrush PreviewBackground = new SolidColorBrush(Color.Parse("#07080B"));

    /// <summary>
    /// Returns a new FluentTheme per call whose dark palette is mapped onto this class's colors, so
    /// built-in templates such as list selection and input chrome match the custom styles.
    /// </summary>
    public static FluentTheme CreateFluent()
    {
        var theme = new FluentTheme();
        // Only the Dark variant's palette is replaced; the Light palette keeps Fluent's defaults.
        theme.Palettes[ThemeVariant.Dark] = new ColorPaletteResources
        {
            Accent = AccentColor,
            RegionColor = BackgroundColor,
            AltHigh = BackgroundColor,
            ChromeMediumLow = SurfaceColor,
            ChromeMedium = InputColor,
            ChromeLow = SurfaceColor,
            ListLow = InputColor,
            ListMedium = HoverColor,
            ErrorText = Color.Parse("#E74C3C")
        };
        // ErrorText repeats the Danger hex so validation text and the "error" TextBlock class
        // share one red.
        return theme;
    }

    /// <summary>
    /// Builds a fresh Styles collection on each call; where two styles here set the same property
    /// on the same element, the one added later wins.
    /// </summary>
    public static Styles CreateStyles()
    {
        // One 3-unit radius is shared by inputs, list items and buttons, while panels set their
        // own radius of 4.
        var radius = new CornerRadius(3);

        // Type-wide styles come first and class styles after, so a class style such as panel or
        // nav replaces a value the type style also set, for example the Button background Input.
        var styles = new Styles
        {
            Style<Window>(Setter(TemplatedControl.BackgroundProperty, Background), Setter(TemplatedControl.FontSizeProperty, 13d)),
            Style<TextBox>(Setter(TemplatedControl.CornerRadiusProperty, radius), Setter(TemplatedControl.BackgroundProperty, Input), Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)), Setter(Layoutable.MinHeightProperty, 34d), Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center)),
            Style<ComboBox>(Setter(TemplatedControl.CornerRadiusProperty, radius), Setter(TemplatedControl.BackgroundProperty, Input), Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)), Setter(Layoutable.MinHeightProperty, 34d)),
            Style<NumericUpDown>(Setter(TemplatedControl.CornerRadiusProperty, radius), Setter(TemplatedControl.BackgroundProperty, Input), Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)), Setter(Layoutable.MinHeightProperty, 34d), Setter(NumericUpDown.VerticalContentAlignmentProperty, VerticalAlignment.Center)),
            Style<AutoCompleteBox>(Setter(TemplatedControl.CornerRadiusProperty, radius)),
            Style<ListBox>(Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent), Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0))),
            Style<ListBoxItem>(Setter(TemplatedControl.PaddingProperty, new Thickness(10, 7)), Setter(TemplatedControl.CornerRadiusProperty, radius)),
            Style<Button>(Setter(TemplatedControl.CornerRadiusProperty, radius), Setter(TemplatedControl.PaddingProperty, new Thickness(14, 7)), Setter(Layoutable.MinHeightProperty, 34d), Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center), Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center), Setter(TemplatedControl.BackgroundProperty, Input), Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)), Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium)),
            Class<Border>("panel", Setter(Border.BackgroundProperty, Surface), Setter(Border.CornerRadiusProperty, new CornerRadius(4)), Setter(Decorator.PaddingProperty, new Thickness(16))),
            Class<Border>("sidebar", Setter(Border.BackgroundProperty, Sidebar)),
            Class<Border>("statusbar", Setter(Border.BackgroundProperty, Sidebar), Setter(Decorator.PaddingProperty, new Thickness(20, 8))),
            Class<Border>("divider", Setter(Border.BackgroundProperty, Hover), Setter(Layoutable.WidthProperty, 2d), Setter(Layoutable.MarginProperty, new Thickness(6, 8))),
            Class<TextBlock>("h1", Setter(TextBlock.FontSizeProperty, 24d), Setter(TextBlock.FontWeightProperty, FontWeight.Bold)),
            Class<TextBlock>("subtitle", Setter(TextBlock.ForegroundProperty, Muted), Setter(Layoutable.MarginProperty, new Thickness(0, 2, 0, 0))),
            Class<TextBlock>("section", Setter(TextBlock.FontSizeProperty, 11d), Setter(TextBlock.FontWeightProperty, FontWeight.Bold), Setter(TextBlock.ForegroundProperty, Muted), Setter(TextBlock.LetterSpacingProperty, 1.2)),
            Class<TextBlock>("muted", Setter(TextBlock.ForegroundProperty, Muted)),
            Class<TextBlock>("label", Setter(TextBlock.ForegroundProperty, Muted), Setter(TextBlock.FontSizeProperty, 11.5), Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold)),
            Class<TextBlock>("colhead", Setter(TextBlock.ForegroundProperty, Muted), Setter(TextBlock.FontSizeProperty, 11d), Setter(TextBlock.FontWeightProperty, FontWeight.Bold), Setter(TextBlock.LetterSpacingProperty, 0.8)),
            Class<TextBlock>("stat", Setter(TextBlock.FontSizeProperty, 26d), Setter(TextBlock.FontWeightProperty, FontWeight.Bold)),
            Class<TextBlock>("error", Setter(TextBlock.ForegroundProperty, Danger))
        };

        // Primary and danger leave selectorClass at its empty-string default, so each selector is
        // Button with that class; hover and pressed get a lighter and a darker shade of the base
        // fill.
        AddButtonVariant(styles, "primary", Accent, new SolidColorBrush(Color.Parse("#FFB940")), new SolidColorBrush(Color.Parse("#D98E10")), OnAccent, FontWeight.Bold);
        AddButtonVariant(styles, "danger", Danger, new SolidColorBrush(Color.Parse("#F0604F")), new SolidColorBrush(Color.Parse("#C0392B")), Brushes.White, FontWeight.Bold);
        // Passing null for selectorClass makes the selector match every Button without the
        // primary, danger or nav class, so the "default" name is never matched; those buttons turn
        // amber with OnAccent text on hover.
        AddButtonVariant(styles, "default", Input, Accent, new SolidColorBrush(Color.Parse("#D98E10")), Foreground, FontWeight.Medium, null, OnAccent);
        // Nav buttons stretch across their container with left-aligned content and a transparent
        // fill, and they are kept out of the default variant above so its amber hover does not
        // apply to them.
        styles.Add(Class<Button>("nav", Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent), Setter(TemplatedControl.ForegroundProperty, Muted), Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch), Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left), Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(3)), Setter(TemplatedControl.PaddingProperty, new Thickness(14, 10)), Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold)));
        styles.Add(StateStyle("nav", ":pointerover", Surface, Foreground));
        styles.Add(StateStyle("nav", ":pressed", Hover, Foreground));
        // These active styles are added after the nav styles, so an active nav button keeps the
        // amber fill on pointer-over; there is no active pressed style, so pressing it shows nav's
        // Hover brush.
        styles.Add(Class<Button>("active", Setter(TemplatedControl.BackgroundProperty, Accent), Setter(TemplatedControl.ForegroundProperty, OnAccent)));
        styles.Add(StateStyle("active", ":pointerover", Accent, OnAccent));

        return styles;
    }

    /// <summary>
    /// Adds one base style setting background, foreground and weight, then one style each for
    /// pointer-over and pressed. A null selectorClass selects "all other buttons", and any other
    /// value selects Button.cls. stateForeground overrides the text color only in the two state
    /// styles.
    /// </summary>
    private static void AddButtonVariant(
        Styles styles,
        string cls,
        IBrush normal,
        IBrush hover,
        IBrush pressed,
        IBrush foreground,
        FontWeight weight,
        string? selectorClass = "",
        IBrush? stateForeground = null)
    {
        // The base setters go on the Button itself and feed its template bindings, so they show
        // whenever no state style overrides the presenter.
        styles.Add(With(
            new Style(x => selectorClass is null
                ? x.OfType<Button>().Not(y => y.Class("primary")).Not(y => y.Class("danger")).Not(y => y.Class("nav"))
                : x.OfType<Button>().Class(cls)),
            Setter(TemplatedControl.BackgroundProperty, normal),
            Setter(TemplatedControl.ForegroundProperty, foreground),
            Setter(TemplatedControl.FontWeightProperty, weight)));

        // Each tuple pairs a pseudo-class with the brush for that state, giving two styles per
        // variant.
        foreach (var (state, brush) in new[] { (":pointerover", hover), (":pressed", pressed) })
        {
            // The selector logic is rebuilt as a function so each state style can append its
            // pseudo-class and template path to the same class match.
            var selector = (Selector x) => selectorClass is null
                ? x.OfType<Button>().Not(y => y.Class("primary")).Not(y => y.Class("danger")).Not(y => y.Class("nav"))
                : x.OfType<Button>().Class(cls);
            // State colors target the template's PART_ContentPresenter rather than the Button, so
            // they replace the presenter-level state styling from the Fluent template instead of
            // being hidden under it.
            styles.Add(new Style(x => selector(x!).Class(state).Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, brush),
                    new Setter(ContentPresenter.ForegroundProperty, stateForeground ?? foreground)
                }
            });
        }
    }

    /// <summary>
    /// Same template-part targeting as AddButtonVariant, but for a single class and state with
    /// explicit background and foreground, used for nav and active.
    /// </summary>
    private static Style StateStyle(string cls, string state, IBrush background, IBrush foreground)
    {
        return new Style(x => x.OfType<Button>().Class(cls).Class(state).Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, background),
                new Setter(ContentPresenter.ForegroundProperty, foreground)
            }
        };
    }

    /// <summary>
    /// Matches every control of type T, including subclasses, because OfType is used.
    /// </summary>
    private static Style Style<T>(params Setter[] setters) where T : Control =>
        With(new Style(x => x.OfType<T>()), setters);

    /// <summary>
    /// Matches T carrying the class cls; the class name is a plain string, and a typo silently
    /// matches nothing.
    /// </summary>
    private static Style Class<T>(string cls, params Setter[] setters) where T : Control =>
        With(new Style(x => x.OfType<T>().Class(cls)), setters);

    private static Setter Setter(AvaloniaProperty property, object value) => new(property, value);

    /// <summary>
    /// Adds the setters to the given style and returns that same instance, which lets the helpers
    /// above stay single expressions.
    /// </summary>
    private static Style With(Style style, params Setter[] setters)
    {
        foreach (var s in setters) style.Setters.Add(s);
        return style;
    }

    /// <summary>
    /// Wraps content in a "panel" Border. With no title the content becomes the Border's child
    /// directly, and trailing is ignored even if given.
    /// </summary>
    public static Border Panel(Control content, string? title = null, Control? trailing = null)
    {
        Control body = content;
        if (title is not null)
        {
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            // The trailing control is added before the title because a DockPanel gives its last
            // child the remaining space; added the other way round, the title would take the right
            // slot.
            if (trailing is not null)
            {
                DockPanel.SetDock(trailing, Dock.Right);
                header.Children.Add(trailing);
            }
            // The title is upper-cased here so callers can pass normal case, for example
            // "Inventory" shows as "INVENTORY".
            header.Children.Add(new TextBlock { Text = title.ToUpperInvariant(), Classes = { "section" }, VerticalAlignment = VerticalAlignment.Center });
            // Row 0 sizes to the header and row 1 takes the remaining height, so content that
            // stretches fills the panel below the title.
            var stack = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
            // This sets the Grid.Row attached property on the caller's control; content already
            // parented elsewhere cannot be added here.
            Grid.SetRow(content, 1);
            stack.Children.Add(header);
            stack.Children.Add(content);
            body = stack;
        }
        return new Border { Classes = { "panel" }, Child = body };
    }

    /// <summary>
    /// Builds a header with the h1 title and subtitle on the left and the action controls in a
    /// right-docked row; with no actions the row is empty and takes no width.
    /// </summary>
    public static Control PageHeader(string title, string subtitle, params Control[] actions)
    {
        var actionPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        actionPanel.Children.AddRange(actions);
        // The action row is docked right and added first, so the title stack, added last, fills
        // the space that remains.
        DockPanel.SetDock(actionPanel, Dock.Right);
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 18) };
        header.Children.Add(actionPanel);
        header.Children.Add(new StackPanel { Children =
        {
            new TextBlock { Text = title, Classes = { "h1" } },
            new TextBlock { Text = subtitle, Classes = { "subtitle" } }
        }});
        return header;
    }

    /// <summary>A line icon from an SVG path data string (24x24 grid), colored by the surrounding text foreground.</summary>
    public static Control Icon(string data, double size = 16)
    {
        // Icon path data is written on a 24-unit grid, so the geometry is scaled by size/24: at
        // the default 16 the factor is 0.667, and a point at 24 lands at 16, the edge of the icon.
        var path = Geometry.Parse(data);
        path.Transform = new ScaleTransform(size / 24, size / 24);
        // No Fill is set, so only the outline is drawn with a 2-unit stroke and rounded caps and
        // joins.
        var icon = new Avalonia.Controls.Shapes.Path
        {
            Data = path,
            Width = size,
            Height = size,
            StrokeThickness = 2,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The stroke follows the inherited TextElement.Foreground, so an icon inside a button
        // changes color together with its text, for example turning OnAccent when a default button
        // is hovered.
        icon.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, icon.GetObservable(TextElement.ForegroundProperty));
        return icon;
    }

    /// <summary>
    /// With a null icon this returns a bare TextBlock; otherwise the icon and text sit side by
    /// side, 8 units apart and vertically centered.
    /// </summary>
    public static Control Label(string text, string? icon) =>
        icon is null
            ? new TextBlock { Text = text }
            : new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    Icon(icon),
                    new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center }
                }
            };

    /// <summary>
    /// cls adds at most one style class, such as "primary" or "danger"; a null cls leaves the
    /// button to the default variant.
    /// </summary>
    public static Button IconButton(string text, string? icon = null, string? cls = null)
    {
        var button = new Button { Content = Label(text, icon) };
        if (cls is not null) button.Classes.Add(cls);
        return button;
    }

    /// <summary>
    /// The divider class gives a 2-unit-wide Hover strip with side margins, which works as a
    /// vertical separator in a horizontal row.
    /// </summary>
    public static Border Divider() => new() { Classes = { "divider" } };

    /// <summary>
    /// Stacks an upper-cased "label" caption 6 units above the control, so forms share one caption
    /// style.
    /// </summary>
    public static Control Field(string label, Control control) =>
        new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = label.ToUpperInvariant(), Classes = { "label" } },
                control
            }
        };

    /// <summary>Stroke icon paths (24x24 grid), used for consistent line icons on cards and buttons.</summary>
    public static class Icons
    {
        /// <summary>
        /// Each constant is path data meant for Icon, which draws only the stroke, so even closed
        /// shapes appear as outlines.
        /// </summary>
        public const string Party = "M12.5,8 a3.5,3.5 0 1 0 -7,0 a3.5,3.5 0 1 0 7,0 M2.5,20 a6.5,6.5 0 0 1 13,0 M16,4.6 a3.5,3.5 0 0 1 0,6.8 M18,14 a6,6 0 0 1 3.5,6";
        public const string Warehouse = "M3,7.5 L12,3 L21,7.5 L21,16.5 L12,21 L3,16.5 Z M3,7.5 L12,12 L21,7.5 M12,12 L12,21";
        public const string Upload = "M12,15 V3 M7,8 L12,3 L17,8 M4,15 V20 H20 V15";
        public const string Play = "M7,4 L19,12 L7,20 Z";
        public const string Eraser = "M7,21 L2.7,16.7 C1.7,15.7 1.7,14.2 2.7,13.3 L12.3,3.7 C13.3,2.7 14.8,2.7 15.7,3.7 L21.3,9.3 C22.3,10.3 22.3,11.8 21.3,12.7 L13,21 M22,21 H7 M5,11 L14,20";
        public const string Stop = "M6,6 H18 V18 H6 Z";
        public const string Region = "M4,9 V4 H9 M15,4 H20 V9 M20,15 V20 H15 M9,20 H4 V15";
        public const string Refresh = "M20,11 A8,8 0 1 0 18,17 M20,4 V11 H13";
        public const string Gear = "M9,12 a3,3 0 1 0 6,0 a3,3 0 1 0 -6,0 M5,12 a7,7 0 1 0 14,0 a7,7 0 1 0 -14,0 M12,2 V5 M12,19 V22 M2,12 H5 M19,12 H22 M4.9,4.9 L7,7 M17,17 L19.1,19.1 M4.9,19.1 L7,17 M17,7 L19.1,4.9";
        public const string Link = "M10,14 a4,4 0 0 0 5.7,0 l3,-3 a4,4 0 0 0 -5.7,-5.7 l-1,1 M14,10 a4,4 0 0 0 -5.7,0 l-3,3 a4,4 0 0 0 5.7,5.7 l1,-1";
    }
}
