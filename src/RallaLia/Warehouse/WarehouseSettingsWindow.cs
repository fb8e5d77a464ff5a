/*
 * Builds a dialog that edits the warehouse capture settings held in the given app settings. The
 * constructor lays out labelled inputs in a two-column grid, adds Save and Cancel buttons, and
 * then fills the inputs from the current values, clamped to each input's range. Save writes the
 * inputs back, persists the whole settings object through SettingsStore and closes with true.
 * Cancel closes with false and writes nothing.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia;
using System;
using RallaLia.Capture;
using RallaLia.Settings;
using System.Linq;

namespace RallaLia.Warehouse;

/// <summary>Warehouse capture settings: monitor, interval, confirmation, OCR scale.</summary>
public sealed class WarehouseSettingsWindow : Window
{
    private readonly ComboBox _monitor = new() { MinWidth = 120, HorizontalAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// Interval accepts 0.3 to 30 seconds in 0.1 steps.
    /// </summary>
    private readonly NumericUpDown _interval = new() { Minimum = 0.3M, Maximum = 30M, FormatString = "0.0", Increment = 0.1M, MinWidth = 120 };
    private readonly NumericUpDown _confirm = new() { Minimum = 1, Maximum = 10, FormatString = "0", MinWidth = 120 };
    private readonly NumericUpDown _scale = new() { Minimum = 2, Maximum = 6, FormatString = "0", MinWidth = 120 };

    public WarehouseSettingsWindow(AppSettings appSettings, System.Collections.Generic.IReadOnlyList<MonitorInfo> monitors)
    {
        Title = "Ustawienia magazynu";
        Width = 440;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var s = appSettings.Warehouse;
        var root = new Grid
        {
            Margin = new Thickness(12),
            ColumnDefinitions = new ColumnDefinitions("55*,45*"),
            RowSpacing = 6
        };

        // Holds the next free grid row. AddRow advances it, so after the four inputs it is 4 and
        // the button row goes below them.
        int row = 0;
        // Adds an auto-height row with the label in column 0 and the control in column 1. Both get
        // the same tooltip.
        void AddRow(string label, Control control, string tip)
        {
            root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var l = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(l, row);
            Grid.SetRow(control, row);
            Grid.SetColumn(control, 1);
            root.Children.AddRange(new Control[] { l, control });
            ToolTip.SetTip(l, tip);
            ToolTip.SetTip(control, tip);
            row++;
        }

        AddRow("Monitor", _monitor, "Monitor z grą. Zmiana monitora wymaga ponownego zaznaczenia obszaru Warehouse.");
        AddRow("Interwał (s)", _interval, "Jak często robiony jest zrzut ekranu i OCR dymka przedmiotu.");
        AddRow("Potwierdzenia", _confirm, "Ile kolejnych identycznych odczytów potrzeba, zanim przedmiot zostanie zapisany.");
        AddRow("Skala OCR", _scale, "Mnożnik powiększenia dymka przed OCR.");

        var save = new Button { Content = "Zapisz", MinWidth = 110, IsDefault = true };
        save.Classes.Add("primary");
        var cancel = new Button { Content = "Anuluj", MinWidth = 100, IsCancel = true };
        save.Click += (_, _) =>
        {
            // SelectedIndex is -1 when nothing is selected, for example with an empty monitor
            // list, and Max turns that into 0.
            s.MonitorIndex = Math.Max(0, _monitor.SelectedIndex);
            // A null input falls back to 0.7 s, 2 frames or scale 4. The int casts drop any
            // fractional part.
            s.IntervalSeconds = _interval.Value ?? 0.7M;
            s.ConfirmFrames = (int)(_confirm.Value ?? 2);
            s.OcrScale = (int)(_scale.Value ?? 4);
            SettingsStore.Save(appSettings);
            Close(true);
        };
        cancel.Click += (_, _) => Close(false);

        // This row is the one just after the last AddRow row, matching the row index given to the
        // buttons.
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        var btnRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 10, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        btnRow.Children.Add(save);
        btnRow.Children.Add(cancel);
        Grid.SetRow(btnRow, row);
        Grid.SetColumnSpan(btnRow, 2);
        root.Children.Add(btnRow);

        Content = root;

        // Names are listed in the same order as monitors, so the selected index is also the
        // monitor index.
        _monitor.ItemsSource = monitors.Select(m => m.Name).ToList();
        // With no monitors, nothing is selected. A stored index of 3 with two monitors is shown as
        // 1.
        if (monitors.Count > 0) _monitor.SelectedIndex = Math.Clamp(s.MonitorIndex, 0, monitors.Count - 1);
        // Out-of-range stored values are shown clamped, so 0.1 s appears as 0.3. The settings
        // change only if Save is pressed.
        _interval.Value = Math.Clamp(s.IntervalSeconds, _interval.Minimum, _interval.Maximum);
        _confirm.Value = Math.Clamp(s.ConfirmFrames, 1, 10);
        _scale.Value = Math.Clamp(s.OcrScale, 2, 6);
    }
}
