/*
 * Drives the warehouse page: it captures a chosen screen region on a timer, reads each frame off
 * the UI thread with WarehouseReader, and passes the read through a stabilizer that needs several
 * matching frames before an observation counts. Confirmed observations update an inventory that is
 * saved to disk and listed newest first. Text that could not be matched goes to a review list for
 * manual correction. Three fields coordinate the work: _busy blocks overlapping frames, _running
 * keeps the timer going, and _generation lets a stop or restart drop a read still in flight. A
 * region on a detected monitor must be stored before Start is enabled.
 */
using RallaLia.Capture;
using RallaLia.Settings;
using RallaLia.Ui;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SkiaSharp;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Avalonia.Threading;
using System;
using System.Threading.Tasks;
using Rectangle = System.Drawing.Rectangle;

namespace RallaLia.Warehouse;

public sealed class WarehouseView : UserControl
{
    private readonly AppSettings _appSettings;
    /// <summary>
    /// Points at the Warehouse section of _appSettings, which is created if missing, so changes are
    /// written by saving the whole _appSettings object.
    /// </summary>
    private readonly WarehouseSettings _settings;
    /// <summary>
    /// Stays null if loading fails; scanning, catalog editing and corrections all check it first.
    /// </summary>
    private WarehouseCatalog? _catalog;
    private WarehouseInventory _inventory = new();
    /// <summary>
    /// Set only after both the catalog and the inventory load, and cleared when a save fails. While
    /// it is false, Start, Clear and Correct do nothing, so a file that could not be read or
    /// written is never overwritten.
    /// </summary>
    private bool _storageReady;
    private readonly WarehouseStabilizer _stabilizer = new();
    private readonly WarehouseFeedback _feedback = new();
    /// <summary>
    /// Empty until the control is first attached to a window, because the screen list comes from
    /// the owning window.
    /// </summary>
    private IReadOnlyList<MonitorInfo> _monitors = Array.Empty<MonitorInfo>();
    private readonly TextBlock _region = new() { Classes = { "muted" }, Margin = new Thickness(16, 0, 0, 0) };
    private readonly Button _start = AppTheme.IconButton("Start", AppTheme.Icons.Play, "primary");
    private readonly Button _select = AppTheme.IconButton("Wybierz obszar…", AppTheme.Icons.Region);
    private readonly Button _settingsButton = AppTheme.IconButton("Ustawienia…", AppTheme.Icons.Gear);
    private readonly Button _catalogButton = new() { Content = "Katalog / aliasy…" };
    private readonly Button _export = new() { Content = "Eksportuj CSV…" };
    private readonly Button _kuznia = AppTheme.IconButton("Wyślij do Kuźni…", AppTheme.Icons.Upload);
    private readonly TextBlock _countStat = new() { Classes = { "stat" } };
    private readonly TextBlock _adenaStat = new() { Classes = { "stat" } };
    private readonly ListBox _items = new();
    private readonly TextBox _search = new() { PlaceholderText = "Filtruj zapisane przedmioty…" };
    private readonly ListBox _reviews = new();
    private readonly Image _preview = new() { Stretch = Stretch.Uniform };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Classes = { "muted" } };
    /// <summary>
    /// Caches one entry per item id, including null, so a missing or unreadable icon is not looked
    /// up again on each refresh.
    /// </summary>
    private readonly Dictionary<int, Bitmap?> _icons = new();
    private readonly DispatcherTimer _timer = new();
    private bool _running;
    /// <summary>
    /// True while a frame is being processed; it blocks new scans and most dialogs until the frame
    /// is done.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Increased on every start and stop; a read that finishes under an older value is discarded.
    /// </summary>
    private int _generation;

    /// <summary>
    /// Clamps the stored index into range: MonitorIndex 3 with two monitors picks index 1, and a
    /// negative index picks 0.
    /// </summary>
    private MonitorInfo? SelectedMonitor =>
        _monitors.Count == 0 ? null : _monitors[Math.Clamp(_settings.MonitorIndex, 0, _monitors.Count - 1)];

    public bool IsRunning => _running;

    /// <summary>
    /// Casts the top level to a Window, so it is only usable while the control is hosted in one.
    /// </summary>
    private Window Owner => (Window)TopLevel.GetTopLevel(this)!;

    public WarehouseView(AppSettings appSettings)
    {
        _appSettings = appSettings;
        _settings = appSettings.Warehouse ??= new();
        // Each row lays out an icon slot, name, variant, quantity, a spacer and the local
        // confirmation time, using the same column widths as the header below.
        _items.ItemTemplate = new FuncDataTemplate<Row>((row, _) =>
        {
            if (row is null) return null;
            var entry = row.Entry;
            var grid = WarehouseCatalogWindow.Row(("", "36"), (entry.Name, "*"), (entry.Variant, "76"), (entry.Quantity.ToString("N0"), "95"), ("", "14"), (entry.ConfirmedUtc.ToLocalTime().ToString("dd.MM HH:mm"), "90"));
            ((TextBlock)grid.Children[3]).TextAlignment = TextAlignment.Right;
            // The image gets no column, so it falls into column 0, the empty 36-wide icon slot.
            var img = new Image { Source = row.Icon, Width = 32, Height = 32 };
            grid.Children.Add(img);
            ToolTip.SetTip(grid, $"{entry.Name} · ID {entry.ItemId}");
            return grid;
        });
        var header = WarehouseCatalogWindow.Row(
            ("", "36"), ("PRZEDMIOT", "*"), ("WARIANT", "76"), ("ILOŚĆ", "95"), ("", "14"), ("CZAS", "90"));
        header.Children.OfType<TextBlock>().ToList().ForEach(label => label.Classes.Add("colhead"));
        ((TextBlock)header.Children[3]).TextAlignment = TextAlignment.Right;
        header.Margin = new Thickness(10, 8, 10, 4);

        var correct = new Button { Content = "Popraw wybrany…", IsEnabled = false };
        var dismiss = new Button { Content = "Pomiń wybrany", IsEnabled = false };
        // Both buttons are enabled only while a Review is selected.
        _reviews.SelectionChanged += (_, _) => correct.IsEnabled = dismiss.IsEnabled = _reviews.SelectedItem is Review;
        correct.Click += async (_, _) => await CorrectSelected();
        // Dismissing only removes the entry from the list; nothing is written to disk.
        dismiss.Click += (_, _) => { if (_reviews.SelectedItem is not null) _reviews.Items.Remove(_reviews.SelectedItem); };

        var clear = AppTheme.IconButton("Wyczyść", AppTheme.Icons.Eraser, "danger");
        // Asks for confirmation and stops scanning first, so a pending frame cannot add to the set
        // being cleared. If Persist fails, its IOException message is shown in the status bar.
        clear.Click += async (_, _) =>
        {
            if (!_storageReady) return;
            if (await Dialogs.Ask(Owner, "Wyczyść zapisane przedmioty", "Wyczyścić zapisane wyniki Warehouse i rozpocząć nowy zbiór?", new[] { "Tak", "Nie" }) != "Tak") return;
            StopScanning();
            try { _inventory.Clear(); Persist(); _reviews.Items.Clear(); RefreshResults(); _status.Text = "Nowy zbiór — możesz rozpocząć skanowanie."; }
            catch (Exception x) { _status.Text = x.Message; }
        };

        // If either load fails, _storageReady stays false and the message states that the file was
        // not overwritten.
        try
        {
            _catalog = WarehouseCatalog.Load();
            _inventory = WarehouseInventory.Load(WarehouseInventory.DefaultPath);
            _storageReady = true;
        }
        catch (Exception x) { _status.Text = $"Nie można wczytać danych Warehouse: {x.Message} Plik nie został nadpisany."; }

        RefreshResults();
        UpdateRegionLabel();
        UpdateButtons();
        // _storageReady is only true when _catalog was assigned, so the null-forgiving access
        // holds here.
        if (_storageReady) _status.Text = $"Gotowe · katalog Interlude: {_catalog!.Items.Count:N0} pozycji. Wybierz obszar Warehouse.";
        AttachedToVisualTree += (_, _) =>
        {
            // Monitors are read once, on the first attach; later re-attachments keep the same
            // list.
            if (_monitors.Count > 0) return;
            _monitors = ScreenCapture.GetMonitors(Owner.Screens.All);
            UpdateButtons();
        };
        // A tick that arrives while the previous frame is still being processed returns at once
        // because of the _busy check.
        _timer.Tick += async (_, _) => await ScanScreenAsync();
        _start.Click += async (_, _) =>
        {
            if (_running) StopScanning();
            else await StartAsync();
        };
        _select.Click += async (_, _) => await SelectRegionAsync();
        _settingsButton.Click += async (_, _) => await OpenSettings();
        _catalogButton.Click += async (_, _) => await EditCatalog();
        _export.Click += async (_, _) => await Export();
        _kuznia.Click += async (_, _) => await SendToKuznia();
        _search.TextChanged += (_, _) => RefreshResults();

        // Leaving the page stops scanning, as the Start tooltip tells the user.
        DetachedFromVisualTree += (_, _) => StopScanning();

        var toolbar = new WrapPanel { ItemSpacing = 8, LineSpacing = 6 };
        toolbar.Children.Add(_catalogButton);
        toolbar.Children.Add(AppTheme.Divider());
        toolbar.Children.Add(_export);
        toolbar.Children.Add(_kuznia);
        DockPanel.SetDock(_settingsButton, Dock.Right);
        var top = new DockPanel();
        top.Children.Add(_settingsButton);
        top.Children.Add(toolbar);
        var controls = AppTheme.Panel(top, null, null);
        ToolTip.SetTip(_settingsButton, "Ustawienia magazynu: monitor, interwał, potwierdzenia, skala OCR.");
        ToolTip.SetTip(_start, "Wskaż przedmiot kursorem w grze i poczekaj na odczyt dymka. " +
            "Przewijaj magazyn, aby zebrać kolejne pozycje.\nPowtórzenia aktualizują ilość; schowanie dymka nie usuwa wyników. " +
            "Zmiana modułu zatrzymuje skan.");

        var leftContent = new DockPanel();
        var stats = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 28, Margin = new Thickness(0, 0, 0, 10) };
        stats.Children.Add(new StackPanel { Children = { new TextBlock { Text = "POZYCJE", Classes = { "colhead" } }, _countStat } });
        stats.Children.Add(new StackPanel { Children = { new TextBlock { Text = "ADENA", Classes = { "colhead" } }, _adenaStat } });
        foreach (var item in new Control[] { stats, _search, header })
        {
            DockPanel.SetDock(item, Dock.Top);
            leftContent.Children.Add(item);
        }
        leftContent.Children.Add(_items);

        var left = new Grid { RowDefinitions = new("3*,16,*") };
        Place(left, AppTheme.Panel(leftContent, "Zapisane przedmioty", clear), 0);
        Place(left, AppTheme.Panel(_reviews, "Do sprawdzenia", new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { correct, dismiss } }), 2);

        var preview = AppTheme.Panel(new Border { Background = AppTheme.PreviewBackground, CornerRadius = new CornerRadius(3), ClipToBounds = true, Child = _preview }, "Podgląd", null);
        // The two proportional columns start at about 610:450 and can be resized with the
        // splitter, but never below their minimum widths.
        var content = new Grid { ColumnDefinitions = new("610*,16,450*") };
        content.ColumnDefinitions[0].MinWidth = 350; content.ColumnDefinitions[2].MinWidth = 200;
        var splitter = new GridSplitter { ResizeDirection = GridResizeDirection.Columns, Background = Brushes.Transparent };
        Grid.SetColumn(splitter, 1); Grid.SetColumn(preview, 2);
        content.Children.AddRange(new Control[] { left, splitter, preview });

        var panel = new Grid { Margin = new Thickness(28, 24, 28, 20), RowDefinitions = new("Auto,Auto,16,*") };
        Place(panel, AppTheme.PageHeader("Magazyn", "Odczyt dymków przedmiotów z magazynu w grze.", new Control[] { _select, _start }), 0);
        Place(panel, controls, 1);
        Place(panel, content, 3);

        DockPanel.SetDock(_region, Dock.Right);
        var bar = new Border { Classes = { "statusbar" }, Child = new DockPanel { Children = { _region, _status } } };
        DockPanel.SetDock(bar, Dock.Bottom);
        var root = new DockPanel(); root.Children.Add(bar); root.Children.Add(panel);
        Content = root;
    }

    /// <summary>
    /// Switches the button between Play with the "primary" class and Stop with the "danger" class.
    /// </summary>
    private void SetStartButton(string text, bool running)
    {
        _start.Content = AppTheme.Label(text, running ? AppTheme.Icons.Stop : AppTheme.Icons.Play);
        _start.Classes.Set("primary", !running);
        _start.Classes.Set("danger", running);
    }

    private async Task OpenSettings()
    {
        var oldMonitor = SelectedMonitor;
        if (!await new WarehouseSettingsWindow(_appSettings, _monitors).ShowDialog<bool>(Owner)) return;
        // The stored region is relative to the monitor, so choosing a different monitor clears its
        // size, which disables Start until a new region is selected.
        if (SelectedMonitor != oldMonitor)
        {
            _settings.Width = _settings.Height = 0;
            SaveSettings();
        }
        UpdateRegionLabel();
        UpdateButtons();
        _status.Text = "Zapisano ustawienia magazynu.";
    }

    private void SaveSettings()
    {
        try { SettingsStore.Save(_appSettings); }
        catch (Exception x) { _status.Text = "Nie udało się zapisać ustawień: " + x.Message; }
        UpdateButtons();
    }

    /// <summary>
    /// Checks the stored region against the selected monitor and converts it to desktop
    /// coordinates. It must be at least 40×25 and fit inside the monitor's size. Example: a monitor
    /// at (1920,0) sized 2560×1440 with region (100,200,400,300) gives (2020,200,400,300).
    /// Otherwise it throws InvalidOperationException, and its message becomes the status text.
    /// </summary>
    private Rectangle ResolveRegion()
    {
        var monitor = SelectedMonitor ?? throw new InvalidOperationException("Wybierz monitor z grą.");
        var region = new Rectangle(_settings.X, _settings.Y, _settings.Width, _settings.Height);
        if (region.Width < 40 || region.Height < 25 || !new Rectangle(System.Drawing.Point.Empty, monitor.Bounds.Size).Contains(region))
            throw new InvalidOperationException("Wybierz obszar Warehouse na tym monitorze.");
        return new Rectangle(monitor.Bounds.Left + region.Left, monitor.Bounds.Top + region.Top, region.Width, region.Height);
    }

    /// <summary>
    /// Hides this window and waits 180 ms so the window is not in the screenshot. The user then
    /// marks a region on a frozen capture, and one test scan follows. The finally block shows the
    /// window again even on cancel or error.
    /// </summary>
    private async Task SelectRegionAsync()
    {
        StopScanning();
        if (_busy || SelectedMonitor is not { } monitor) return;
        var owner = Owner;
        try
        {
            owner.Hide();
            await Task.Delay(180);
            using var screenshot = ScreenCapture.CaptureRegion(monitor.Bounds);
            var selection = new RegionSelectionWindow(screenshot, monitor, "Zaznacz fragment Warehouse razem z dymkami przedmiotów.");
            selection.Show();
            // A null result means the selection was cancelled; the stored region is left
            // unchanged.
            if (await selection.Result is not { } region) return;
            _settings.X = region.X;
            _settings.Y = region.Y;
            _settings.Width = region.Width;
            _settings.Height = region.Height;
            SaveSettings();
            UpdateRegionLabel();
            await Task.Delay(100);
            await ScanScreenAsync(true);
        }
        catch (Exception x) { _status.Text = "Nie udało się wybrać obszaru: " + x.Message; }
        finally { owner.Show(); owner.Activate(); }
    }

    /// <summary>
    /// Only calls ResolveRegion to validate the region; ScanScreenAsync resolves it again on every
    /// tick, so later settings changes are picked up.
    /// </summary>
    private async Task StartAsync()
    {
        if (_busy || !_storageReady || _catalog is null) return;
        try { ResolveRegion(); }
        catch (Exception x) { _status.Text = x.Message; return; }
        _generation++;
        // Clears the stabilizer and feedback state so partial confirmations from an earlier run
        // cannot complete in this one.
        _stabilizer.Reset();
        _feedback.Reset();
        _running = true;
        SetStartButton("Stop", true);
        _timer.Interval = TimeSpan.FromSeconds((double)_settings.IntervalSeconds);
        _timer.Start();
        UpdateButtons();
        await ScanScreenAsync();
    }

    /// <summary>
    /// Public so the host can stop scanning when the user switches modules. Incrementing
    /// _generation makes any read still in flight be discarded when it returns.
    /// </summary>
    public void StopScanning()
    {
        _timer.Stop();
        _running = false;
        _generation++;
        _stabilizer.Reset();
        _feedback.Reset();
        SetStartButton("Start", false);
        UpdateButtons();
    }

    private async Task ScanScreenAsync(bool single = false)
    {
        // With single set, one scan runs even when not running, which is how the test scan after
        // region selection works.
        if (_busy || !(_running || single) || !_storageReady || _catalog is null) return;
        try
        {
            using var frame = ScreenCapture.CaptureRegion(ResolveRegion());
            await ProcessFrameAsync(frame, single);
        }
        catch (Exception x)
        {
            StopScanning();
            FeedbackSound.Play(false);
            _status.Text = "Skanowanie przerwane: " + x.Message;
        }
    }

    private async Task ProcessFrameAsync(SKBitmap frame, bool single)
    {
        if (_busy || _catalog is null) return;
        _busy = true;
        UpdateButtons();
        // The generation, catalog and OCR scale are copied before the background read, so later UI
        // changes do not affect this frame.
        var generation = _generation;
        var catalog = _catalog;
        var scale = _settings.OcrScale;
        try
        {
            var result = await Task.Run(() => WarehouseReader.Read(frame, catalog, scale));
            if (generation != _generation) return;
            // The outline is drawn on a copy because the caller disposes the original frame once
            // this method returns.
            using var editable = frame.Copy();
            if (result.Bounds is { } found)
            {
                using var canvas = new SKCanvas(editable);
                // Green means the reader produced an observation; orange means it found tooltip
                // bounds but no usable observation.
                using var paint = new SKPaint { Color = result.Observation is null ? SKColors.Orange : SKColors.LimeGreen, Style = SKPaintStyle.Stroke, StrokeWidth = 2 };
                canvas.DrawRect(SKRect.Create(found.X, found.Y, found.Width, found.Height), paint);
            }
            var previous = _preview.Source as IDisposable;
            _preview.Source = UiImage.From(editable);
            // The old preview image is disposed only after the new one is assigned, so the control
            // never shows a disposed image.
            previous?.Dispose();

            // A single scan needs just one frame to confirm; timed scans need ConfirmFrames
            // matching reads in a row, as the stabilizer decides.
            var observation = _stabilizer.Observe(result.Observation, single ? 1 : _settings.ConfirmFrames);
            var saved = false;
            if (observation is not null)
            {
                // Apply returns false when the inventory already held this result. Only a change
                // is saved and refreshed, and that decides between "Zapisano" and "Już zapisano".
                if (_inventory.Apply(observation, DateTime.UtcNow)) { Persist(); RefreshResults(); saved = true; }
                _status.Text = $"{(saved ? "Zapisano" : "Już zapisano")}: {observation.Item.Name} {observation.Variant} · {observation.Quantity:N0} · {result.Message}";
            }
            else if (result.Observation is { } candidate)
            {
                _status.Text = $"Potwierdzanie: {candidate.Item.Name} · {candidate.Quantity:N0}. Pozostaw kursor na przedmiocie.";
            }
            else
            {
                _status.Text = result.Message;
                // Unmatched raw text is added at most once, compared without regard to case.
                // Newest entries go on top, and the list is capped at 100 by dropping index 100.
                if (result.RawText.Length > 0 && !_reviews.Items.Cast<Review>().Any(r => string.Equals(r.Raw, result.RawText, StringComparison.OrdinalIgnoreCase)))
                {
                    _reviews.Items.Insert(0, new Review(result.RawText, result.Message));
                    if (_reviews.Items.Count > 100) _reviews.Items.RemoveAt(100);
                }
            }
            // The feedback tracker decides whether this frame plays a sound at all; only the Saved
            // kind plays the success sound.
            var feedback = _feedback.Observe(result, saved, single, Environment.TickCount64);
            if (feedback != WarehouseFeedbackKind.None) FeedbackSound.Play(feedback == WarehouseFeedbackKind.Saved);
        }
        finally
        {
            // Runs even when the read or Persist throws, so scanning is not left blocked.
            _busy = false;
            UpdateButtons();
        }
    }

    /// <summary>
    /// On failure it stops scanning and clears _storageReady, which disables further saves. It then
    /// rethrows as an IOException saying the results are still in memory, so each caller shows the
    /// message.
    /// </summary>
    private void Persist()
    {
        try { _inventory.Save(WarehouseInventory.DefaultPath); }
        catch (Exception x)
        {
            StopScanning();
            _storageReady = false;
            throw new IOException("Nie można zapisać wyników Warehouse. Wyniki są nadal w pamięci: " + x.Message, x);
        }
    }

    private async Task EditCatalog()
    {
        StopScanning();
        if (_busy || _catalog is null) return;
        var dialog = new WarehouseCatalogWindow(_catalog);
        if (!await dialog.ShowDialog<bool>(Owner) || dialog.Result is not { } catalog) return;
        _catalog = catalog;
        // Resets the stabilizer so no candidate read against the previous catalog can be confirmed
        // later.
        _stabilizer.Reset();
        _status.Text = $"Katalog zapisany · {catalog.Items.Count:N0} pozycji.";
        RefreshResults();
    }

    private async Task CorrectSelected()
    {
        // Scanning stops before the dialog opens so no timed frame changes the inventory while the
        // user corrects an item.
        if (_reviews.SelectedItem is not Review review || _catalog is null || !_storageReady) return;
        StopScanning();
        var form = new WarehouseReviewWindow(review.Raw, _catalog);
        if (!await form.ShowDialog<bool>(Owner) || form.Result is not { } observation) return;
        try
        {
            _inventory.Apply(observation, DateTime.UtcNow);
            Persist();
            // The review is removed only after Persist succeeds, so a failed save leaves it
            // available to retry.
            _reviews.Items.Remove(review);
            RefreshResults();
            FeedbackSound.Play(true);
            _status.Text = $"Potwierdzono ręcznie: {observation.Item.Name} · {observation.Quantity:N0}.";
        }
        catch (Exception x) { FeedbackSound.Play(false); _status.Text = x.Message; }
    }

    private async Task Export()
    {
        var file = await Dialogs.SaveFile(Owner, "Eksportuj Warehouse", $"warehouse_{DateTime.Now:yyyyMMdd_HHmm}.csv", "CSV", "*.csv");
        if (file is null) return;
        // Writes UTF-8 with a byte order mark, so the file declares its encoding to programs that
        // open it.
        try { File.WriteAllText(file, _inventory.ToCsv(), new UTF8Encoding(true)); _status.Text = "Wyeksportowano Warehouse: " + file; }
        catch (Exception x) { _status.Text = "Eksport nieudany: " + x.Message; }
    }

    private async Task SendToKuznia()
    {
        StopScanning();
        if (_busy) return;
        try
        {
            var dialog = new KuzniaWindow(_appSettings, _inventory);
            // The status shows the dialog's result text only when the dialog returns true.
            if (await dialog.ShowDialog<bool>(Owner)) _status.Text = dialog.Result;
        }
        catch (Exception x) { _status.Text = "Nie można przygotować wysyłki do Kuźni: " + x.Message; }
    }

    private void RefreshResults()
    {
        // The adena figure comes from the entry with item id 57 and an empty variant; the dash
        // shows when there is none.
        var adena = _inventory.Entries.FirstOrDefault(e => e.ItemId == 57 && e.Variant.Length == 0);
        _countStat.Text = _inventory.Entries.Count.ToString("N0", CultureInfo.CurrentCulture);
        _adenaStat.Text = adena is null ? "—" : adena.Quantity.ToString("N0", CultureInfo.CurrentCulture);
        var query = _search.Text?.Trim() ?? "";
        // Filters by a case-insensitive substring of the trimmed search text; an empty query keeps
        // every entry. The list then scrolls back to the top.
        _items.ItemsSource = _inventory.NewestFirst.Where(e => query.Length == 0 || e.Name.Contains(query, StringComparison.OrdinalIgnoreCase)).Select(e => new Row(e, Icon(e.ItemId))).ToList();
        _items.ScrollIntoView(0);
        UpdateButtons();
    }

    private sealed record Review(string Raw, string Reason)
    {
        public override string ToString() => Raw + " — " + Reason;
    }

    private sealed record Row(WarehouseEntry Entry, Bitmap? Icon);

    /// <summary>
    /// Finds the item in the current catalog and loads its icon file. Any load error leaves the
    /// result null, and both outcomes are cached.
    /// </summary>
    private Bitmap? Icon(int itemId)
    {
        if (_icons.TryGetValue(itemId, out var cached)) return cached;
        var item = _catalog?.Items.FirstOrDefault(i => i.Id == itemId);
        var path = item is null ? null : WarehouseCatalog.GetIconPath(item);
        Bitmap? result = null;
        try { if (path is not null) result = new Bitmap(path); } catch (Exception) { }
        return _icons[itemId] = result;
    }

    /// <summary>
    /// A width of 0 or less means no region, which is also the state OpenSettings sets after a
    /// monitor change.
    /// </summary>
    private void UpdateRegionLabel() =>
        _region.Text = _settings.Width <= 0 ? "Obszar Warehouse nie został wybrany" : $"Obszar Warehouse: X {_settings.X}, Y {_settings.Y} · {_settings.Width} × {_settings.Height}";

    private void UpdateButtons()
    {
        _select.IsEnabled = !_busy && !_running && _monitors.Count > 0;
        // Start stays enabled while running, even during a busy frame, so it always works as Stop;
        // when idle it needs no busy frame and a stored region.
        _start.IsEnabled = _storageReady && (_running || (!_busy && _settings.Width > 0));
        _settingsButton.IsEnabled = !_busy && !_running;
        _catalogButton.IsEnabled = _catalog is not null && !_busy && !_running;
        // Export depends only on there being entries, so it stays available while scanning.
        _export.IsEnabled = _inventory.Entries.Count > 0;
        _kuznia.IsEnabled = _inventory.Entries.Count > 0 && !_busy && !_running;
    }

    private static void Place(Grid grid, Control control, int row)
    {
        Grid.SetRow(control, row);
        grid.Children.Add(control);
    }
}
