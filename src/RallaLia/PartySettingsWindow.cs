/*
 * Builds a settings dialog in code that edits the capture monitor, scan interval, absence grace
 * and OCR crop parameters of a shared AppSettings instance. The constructor lays out a two-column
 * Grid row by row through local helpers that share a running row counter, then fills the controls
 * from the settings, clamping each value into its control's range. Save writes the values back
 * into that same AppSettings and its Ocr object, hands the Ocr object to NickOcr.Settings and
 * persists through SettingsStore. The window closes with true after saving and false on cancel,
 * while the reset button only refills the OCR controls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using RallaLia.Capture;
using RallaLia.Ocr;
using RallaLia.Settings;

namespace RallaLia;

/// <summary>Ustawienia zachowania party bez edytowania plików ręcznie.</summary>
public sealed class PartySettingsWindow : Window
{
    /// <summary>
    /// Items are monitor names in the order of the monitors list, so SelectedIndex maps directly to
    /// MonitorIndex.
    /// </summary>
    private readonly ComboBox _monitor;
    private readonly NumericUpDown _interval;
    /// <summary>
    /// Whole seconds from 0 to 600, stored as int on save.
    /// </summary>
    private readonly NumericUpDown _presenceGrace;

    /// <summary>
    /// The six OCR inputs come from Num: integer steps, cast to int when saved.
    /// </summary>
    private readonly NumericUpDown _scaleSmall;
    private readonly NumericUpDown _scaleNormal;
    private readonly NumericUpDown _smallHeight;
    private readonly NumericUpDown _padding;
    private readonly NumericUpDown _maxChroma;
    private readonly NumericUpDown _stabilityFrames;
    private readonly CheckBox _whiteOnly;

    /// <summary>
    /// Save mutates this instance in place, so the caller's reference sees the new values.
    /// </summary>
    private readonly AppSettings _appSettings;

    public PartySettingsWindow(AppSettings appSettings, IReadOnlyList<MonitorInfo> monitors)
    {
        _appSettings = appSettings;

        Title = "Ustawienia party";
        Width = 500;
        // Width stays fixed at 500 while the height grows with the number of rows added below.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _monitor = new ComboBox { MinWidth = 120, HorizontalAlignment = HorizontalAlignment.Stretch };

        // Decimal seconds from 0.5 to 30 in 0.5 steps, shown with one decimal.
        _interval = new NumericUpDown
        {
            Minimum = 0.5m,
            Maximum = 30m,
            FormatString = "0.0",
            Increment = 0.5m,
            MinWidth = 120
        };
        _presenceGrace = new NumericUpDown
        {
            Minimum = 0m,
            Maximum = 600m,
            FormatString = "0",
            Increment = 5m,
            MinWidth = 120
        };

        _scaleSmall = Num(1m, 12m);
        _scaleNormal = Num(1m, 12m);
        _smallHeight = Num(8m, 40m);
        _padding = Num(0m, 32m);
        _maxChroma = Num(0m, 255m);
        _stabilityFrames = Num(1m, 20m);

        _whiteOnly = new CheckBox { Content = "Tylko biały tekst (filtr koloru)" };

        // Proportional columns: labels take 55% on the left, inputs 45% on the right.
        var root = new Grid
        {
            Margin = new Thickness(12),
            ColumnDefinitions = new ColumnDefinitions("55*,45*"),
            RowSpacing = 6
        };

        // Running row index shared by the Labeled and Section closures; each call adds one Auto
        // row and increments it, so rows must be added in visual order.
        var row = 0;
        Section("SKANOWANIE");

        Labeled("Monitor", _monitor,
            "Monitor z grą. Zmiana monitora wymaga ponownego zaznaczenia obszaru Party.");
        Labeled("Interwał (s)", _interval,
            "Interwał skanowania w sekundach.\nJak często robiony jest zrzut ekranu i OCR panelu party.");
        Labeled("Grace nieobecności (s)", _presenceGrace,
            "Ile sekund nieobecności (DC / chwilowy błąd OCR) nadal liczy się jako obecność.\n0 = bez grace — zatrzymaj natychmiast gdy nick znika z party.");

        Section("OCR (RapidOCR / PP-OCRv5)");

        Labeled("Scale (mały crop)", _scaleSmall,
            "Mnożnik powiększenia wycinka nicku, gdy wysokość cropu jest mniejsza niż „Próg wysokości small”.\nRapidOCR lepiej znosi umiarkowane powiększenie (typowo 3–5×) niż agresywne binaryzowanie.");
        Labeled("Scale (normalny)", _scaleNormal,
            "Mnożnik powiększenia dla wyższych wycinków nicku (powyżej progu small).");
        Labeled("Próg wysokości small", _smallHeight,
            "Jeśli wysokość wycinka nicku (px) jest poniżej tej wartości, używany jest „Scale (mały crop)”.");
        Labeled("Padding", _padding,
            "Czarne obramowanie (px) doklejane wokół powiększonego wycinka przed RapidOCR.\nPomaga, gdy litery stykają się z krawędzią cropu.");
        Labeled("Max chroma (biały tekst)", _maxChroma,
            "Maksymalna różnica między R/G/B uznawana za „biały” piksel litery.\nOdfiltrowuje kolorowy bleed z tła (ikony, Private Store). Typowo 30–50.");
        Labeled("Stabilność nicków (klatki)", _stabilityFrames,
            "Ile kolejnych identycznych odczytów OCR musi się powtórzyć, zanim wyświetlany nick się zmieni.\nPierwszy odczyt slotu jest przyjmowany od razu.");

        // The checkbox has no separate label, so it is placed by hand across both columns instead
        // of through Labeled.
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        Grid.SetRow(_whiteOnly, row);
        Grid.SetColumnSpan(_whiteOnly, 2);
        root.Children.Add(_whiteOnly);
        ToolTip.SetTip(_whiteOnly,
            "Zostawia tylko jasne piksele o niskiej chromie (prawie białe) na czarnym tle.\nOdrzuca kolorowe ikony / bleed — główna ochrona przy busy scenach.");
        row++;

        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        var hint = new TextBlock
        {
            Text = "Plik: " + SettingsStore.SettingsPath,
            Classes = { "muted" },
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetRow(hint, row);
        Grid.SetColumnSpan(hint, 2);
        root.Children.Add(hint);
        ToolTip.SetTip(hint, "Ścieżka pliku data/settings.json, do którego trafiają zapisane ustawienia.");
        row++;

        var reset = new Button { Content = "Domyślne OCR", MinWidth = 100 };
        var save = new Button { Content = "Zapisz", MinWidth = 110, IsDefault = true, Classes = { "primary" } };
        var cancel = new Button { Content = "Anuluj", MinWidth = 100, IsCancel = true };
        ToolTip.SetTip(reset, "Przywraca fabryczne wartości OCR w formularzu.");
        ToolTip.SetTip(save, "Stosuje ustawienia i zapisuje je do data/settings.json.");
        ToolTip.SetTip(cancel, "Zamyka okno bez zmian.");

        // Only the OCR controls are reset; monitor, interval and grace keep their values, and
        // nothing is written until Save.
        reset.Click += (_, _) => LoadIntoUi(new OcrSettings());
        save.Click += (_, _) =>
        {
            // Save runs before Close, so if it throws, the window stays open and no true result is
            // returned.
            Save();
            Close(true);
        };
        // No write-back happens here, so any reset made in the form is discarded too.
        cancel.Click += (_, _) => Close(false);

        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 10, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        buttons.Children.Add(reset);
        buttons.Children.Add(save);
        buttons.Children.Add(cancel);
        Grid.SetRow(buttons, row);
        Grid.SetColumnSpan(buttons, 2);
        root.Children.Add(buttons);

        Content = root;

        _monitor.ItemsSource = monitors.Select(m => m.Name).ToList();
        // With no monitors the selection stays at -1, which Save later stores as index 0.
        if (monitors.Count > 0)
        {
            // A stored index beyond the list is pulled back, e.g. MonitorIndex 3 with two monitors
            // selects index 1.
            _monitor.SelectedIndex = Math.Clamp(appSettings.MonitorIndex, 0, monitors.Count - 1);
        }

        // Out-of-range stored values are clamped for display, e.g. 45 s shows as 30.
        _interval.Value = Math.Clamp(appSettings.IntervalSeconds, _interval.Minimum, _interval.Maximum);
        // A stored grace of 900 s shows as 600; saving then writes 600.
        _presenceGrace.Value = Math.Clamp(appSettings.PresenceGraceSeconds, _presenceGrace.Minimum, _presenceGrace.Maximum);

        LoadIntoUi(appSettings.Ocr);

        // Puts the label in column 0 and the control in column 1 of a new row, with the same
        // tooltip on both.
        void Labeled(string label, Control control, string tip)
        {
            root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var header = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(header, row);
            Grid.SetRow(control, row);
            Grid.SetColumn(control, 1);
            root.Children.Add(header);
            root.Children.Add(control);
            ToolTip.SetTip(header, tip);
            ToolTip.SetTip(control, tip);
            row++;
        }

        // Only the section in row 0 gets no top margin; later sections get 12 px of space above
        // them.
        void Section(string text)
        {
            root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var tb = new TextBlock
            {
                Text = text,
                Classes = { "section" },
                Margin = new Thickness(0, row == 0 ? 0 : 12, 0, 2)
            };
            Grid.SetRow(tb, row);
            Grid.SetColumnSpan(tb, 2);
            root.Children.Add(tb);
            row++;
        }
    }

    /// <summary>
    /// Shared by the constructor and the reset button; each int is clamped into its control's
    /// range, e.g. ScaleSmall 20 becomes 12.
    /// </summary>
    private void LoadIntoUi(OcrSettings ocr)
    {
        _scaleSmall.Value = Clamp(_scaleSmall, ocr.ScaleSmall);
        _scaleNormal.Value = Clamp(_scaleNormal, ocr.ScaleNormal);
        _smallHeight.Value = Clamp(_smallHeight, ocr.SmallCropHeight);
        _padding.Value = Clamp(_padding, ocr.Padding);
        _maxChroma.Value = Clamp(_maxChroma, ocr.MaxChroma);
        _stabilityFrames.Value = Clamp(_stabilityFrames, ocr.StabilityFrames);
        _whiteOnly.IsChecked = ocr.WhiteTextOnly;
    }

    /// <summary>
    /// An emptied field has a null Value and falls back: interval 1.0, grace 0, scales and small
    /// height to OcrSettings defaults, padding and chroma 0, stability 1. The int casts drop any
    /// fraction.
    /// </summary>
    private void Save()
    {
        // SelectedIndex -1 (nothing selected) is stored as 0.
        _appSettings.MonitorIndex = Math.Max(0, _monitor.SelectedIndex);
        _appSettings.IntervalSeconds = _interval.Value ?? 1.0m;
        _appSettings.PresenceGraceSeconds = (int)(_presenceGrace.Value ?? 0m);

        // The existing Ocr object is edited rather than replaced, so anything else holding it sees
        // the change.
        var ocr = _appSettings.Ocr;
        var defaults = new OcrSettings();
        ocr.ScaleSmall = (int)(_scaleSmall.Value ?? defaults.ScaleSmall);
        ocr.ScaleNormal = (int)(_scaleNormal.Value ?? defaults.ScaleNormal);
        ocr.SmallCropHeight = (int)(_smallHeight.Value ?? defaults.SmallCropHeight);
        ocr.Padding = (int)(_padding.Value ?? 0);
        ocr.MaxChroma = (int)(_maxChroma.Value ?? 0);
        ocr.StabilityFrames = (int)(_stabilityFrames.Value ?? 1);
        ocr.WhiteTextOnly = _whiteOnly.IsChecked == true;

        // The live OCR settings switch before the file is written.
        NickOcr.Settings = ocr;
        SettingsStore.Save(_appSettings);
    }

    private static NumericUpDown Num(decimal min, decimal max) =>
        new()
        {
            Minimum = min,
            Maximum = max,
            Increment = 1,
            FormatString = "0",
            MinWidth = 120
        };

    /// <summary>
    /// Widens the int to decimal so it can be clamped against the control's decimal Minimum and
    /// Maximum.
    /// </summary>
    private static decimal Clamp(NumericUpDown control, int value) =>
        Math.Clamp(value, control.Minimum, control.Maximum);
}
