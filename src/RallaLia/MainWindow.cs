/*
 * Builds and runs a desktop window with two pages, one timing party presence and one for the
 * warehouse view. On the party page a timer captures a stored screen region and reads the party
 * nicks by OCR away from the UI thread. The nicks are steadied over several frames and mapped onto
 * the saved roster, and the mapped list goes to the time tracker, which feeds both lists and the
 * status bar. Start opens a named session with a new id; Stop, and a checkpoint every 30 seconds,
 * write it to an outbox on disk that is flushed to the remote service after Stop, at startup and
 * on close. Every roster change passes through one method that saves it and resyncs the tracker.
 */
using System.Drawing;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using RallaLia.Capture;
using RallaLia.Ocr;
using RallaLia.Party;
using RallaLia.Settings;
using RallaLia.Ui;
using RallaLia.Warehouse;
using SkiaSharp;

namespace RallaLia;

public sealed class MainWindow : Window
{
    /// <summary>
    /// Start/Stop toggle; its label and its "primary" or "danger" class are swapped by
    /// ToggleScanningAsync and StopScanning, so the same button both opens and ends a session.
    /// </summary>
    private readonly Button _startStopButton = AppTheme.IconButton(
        "Start", AppTheme.Icons.Play, "primary");
    private readonly Button _selectPartyRegionButton = AppTheme.IconButton(
        "Wybierz obszar…",
        AppTheme.Icons.Region);
    private readonly TextBlock _partyRegionLabel = new() { Classes = { "muted" }, Margin = new Thickness(16, 0, 0, 0) };
    private readonly Button _editCpButton = MakeButton("Edytuj party CP");
    private readonly Button _refreshCpButton = AppTheme.IconButton(
        "Pobierz z Kuźni", AppTheme.Icons.Refresh);
    private readonly Button _saveCpButton = MakeButton("Zapisz wybranych do CP");
    private readonly Button _exportCsvButton = MakeButton("Eksportuj CSV…");
    private readonly Button _sendTimeButton = AppTheme.IconButton(
        "Wyślij czas do Kuźni",
        AppTheme.Icons.Link);
    /// <summary>
    /// Pending session reports loaded from disk at construction, so sessions left unsent by an
    /// earlier run are retried when the window opens.
    /// </summary>
    private readonly PartyOutbox _outbox = PartyOutbox.Load(PartyOutbox.DefaultPath);
    /// <summary>
    /// Id of the current session, set on each Start; Guid.Empty until the first Start, which makes
    /// CheckpointSession a no-op before then.
    /// </summary>
    private Guid _sessionId;
    private string _sessionName = "";
    /// <summary>
    /// Time of the last periodic checkpoint; ScanOnceAsync compares it against 30 seconds.
    /// </summary>
    private DateTime _lastCheckpointUtc;
    /// <summary>
    /// Set by the first Closing pass so that the Close() it issues after flushing goes through
    /// without being cancelled again.
    /// </summary>
    private bool _closeReady;
    private readonly Button _settingsButton = AppTheme.IconButton(
        "Ustawienia…",
        AppTheme.Icons.Gear);
    private readonly ListBox _nicksList = new();
    private readonly TextBlock _cpHeaderLabel = new() { Text = "Party CP (czasy)", Classes = { "muted" }, VerticalAlignment = VerticalAlignment.Center };
    private readonly ListBox _cpList = new();
    private readonly TextBlock _statusLabel = new() { Classes = { "muted" }, TextWrapping = TextWrapping.Wrap, Text = "Idle" };
    private readonly Image _preview = new() { Stretch = Stretch.Uniform };

    private readonly ContentControl _page = new();
    private readonly Button _navParty = NavButton("Party", AppTheme.Icons.Party);
    private readonly Button _navWarehouse = NavButton("Magazyn", AppTheme.Icons.Warehouse);
    private Control _partyPage = null!;
    /// <summary>
    /// Starts at -1 so the constructor's first ShowPage(0) is not skipped by the same-index check.
    /// </summary>
    private int _pageIndex = -1;
    private readonly DispatcherTimer _timer = new();
    private readonly NickStabilizer _nickStabilizer = new();
    private readonly NameBoundsStabilizer _boundsStabilizer = new();
    private readonly PartyTimeTracker _timeTracker = new();
    private readonly PartyRoster _roster;
    private readonly AppSettings _settings;
    private IReadOnlyList<MonitorInfo> _monitors = [];
    /// <summary>
    /// Stable, non-blank OCR nicks from the last scan; SaveCpRosterFromOcr filters this list by the
    /// ticked nicks.
    /// </summary>
    private IReadOnlyList<string> _lastNicks = [];
    /// <summary>
    /// Ticked nicks from the OCR list, compared case-insensitively; kept across scans, so a tick
    /// survives even though the list's items are rebuilt on every scan.
    /// </summary>
    private readonly HashSet<string> _pickedNicks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// OCR nicks already mapped onto roster names by the last scan; RefreshCpList uses it to mark
    /// who is present.
    /// </summary>
    private IReadOnlyList<string> _lastMappedRoster = [];
    private SKBitmap? _lastAnnotated;
    /// <summary>
    /// True between Start and Stop; ScanOnceAsync ignores timer ticks when it is false unless
    /// forced.
    /// </summary>
    private bool _scanning;
    /// <summary>
    /// Guards against overlapping scans: the timer tick handler awaits the OCR, so a new tick can
    /// fire while the previous scan is still running.
    /// </summary>
    private bool _scanInProgress;
    private readonly WarehouseView _warehouse;

    /// <summary>
    /// The monitor index from settings is clamped into range, so a stale index still picks a
    /// monitor, e.g. index 3 with two monitors gives the second one; null only when no monitors are
    /// known.
    /// </summary>
    private MonitorInfo? SelectedMonitor =>
        _monitors.Count == 0 ? null : _monitors[Math.Clamp(_settings.MonitorIndex, 0, _monitors.Count - 1)];

    /// <summary>
    /// Row of the OCR list: a non-null Nick renders as a checkbox that can be picked for saving, a
    /// null Nick renders as plain informational text.
    /// </summary>
    private sealed record OcrRow(string? Nick, string Text);

    public MainWindow()
    {
        _settings = SettingsStore.Load();
        // Makes sure a region object exists, since later code writes its fields directly without a
        // null check.
        _settings.PartyRegion ??= new PartyRegionSettings();
        _roster = PartyRoster.Load();
        // OCR settings are handed over before any scan can run.
        NickOcr.Settings = _settings.Ocr;
        // Gives the tracker an entry for each saved roster nick so the CP list can show times
        // before the first Start.
        _timeTracker.EnsureRoster(_roster.Nicks);
        _warehouse = new WarehouseView(_settings);
        Title = "CP Drama Manager";
        Width = 1320;
        Height = 820;
        MinWidth = 1180;
        MinHeight = 720;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Shortcut modifier: Command on macOS and Control elsewhere.
        var command = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;
        KeyDown += (_, e) =>
        {
            // Modifiers must match exactly, so Ctrl+Shift+1 does not switch pages.
            if (e.KeyModifiers != command)
            {
                return;
            }

            if (e.Key == Key.D1)
            {
                ShowPage(0);
                e.Handled = true;
            }
            else if (e.Key == Key.D2)
            {
                ShowPage(1);
                e.Handled = true;
            }
        };

        // Each checkbox takes its initial state from _pickedNicks and writes changes back there,
        // so picks are held by nick rather than by list item.
        _nicksList.ItemTemplate = new FuncDataTemplate<OcrRow>((row, _) =>
        {
            var nick = row?.Nick;
            if (nick is null)
            {
                return new TextBlock { Text = row?.Text };
            }

            var box = new CheckBox { Content = row!.Text, IsChecked = _pickedNicks.Contains(nick) };
            box.IsCheckedChanged += (_, _) =>
            {
                if (box.IsChecked == true)
                {
                    _pickedNicks.Add(nick);
                }
                else
                {
                    _pickedNicks.Remove(nick);
                }
            };
            return box;
        });

        // Builds a three-column row (nick, session, total) and applies the row's weight, style and
        // optional colour to each text cell.
        _cpList.ItemTemplate = new FuncDataTemplate<CpRow>((row, _) =>
        {
            if (row is null)
            {
                return null;
            }

            var grid = WarehouseCatalogWindow.Row(
                (row.Nick, "*"),
                (row.Session, "70"),
                (row.Total, "80"));

            foreach (var text in grid.Children.OfType<TextBlock>())
            {
                text.FontWeight = row.Weight;
                text.FontStyle = row.Style;
                if (row.Foreground is not null)
                {
                    text.Foreground = row.Foreground;
                }
            }

            return grid;
        });

        // Header built with the same Row helper and column widths as the item rows, so the columns
        // line up.
        var cpHeader = WarehouseCatalogWindow.Row(("NICK CP", "*"), ("SESJA", "70"), ("RAZEM", "80"));
        cpHeader.Margin = new Thickness(10, 0, 10, 4);
        foreach (var control in cpHeader.Children.OfType<TextBlock>())
        {
            control.Classes.Add("colhead");
        }

        var cpBody = new DockPanel();
        DockPanel.SetDock(cpHeader, Dock.Top);
        cpBody.Children.AddRange(new Control[] { cpHeader, _cpList });

        // Star rows share the height in a 220:260 ratio with a fixed 16-pixel gap between the OCR
        // panel and the CP panel.
        var lists = new Grid
        {
            RowDefinitions = new RowDefinitions("220*,16,260*")
        };
        Place(lists, AppTheme.Panel(_nicksList, "Party (OCR)"), 0);
        Place(lists, AppTheme.Panel(cpBody, "Party CP",
            new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children = { _cpHeaderLabel, _refreshCpButton }
            }), 2);

        // Lists and preview share the width 400:680 around a 16-pixel splitter column; the minimum
        // widths stop the splitter from collapsing either side.
        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("400*,16,680*")
        };
        content.ColumnDefinitions[0].MinWidth = 260;
        content.ColumnDefinitions[2].MinWidth = 350;

        var splitter = new GridSplitter
        {
            ResizeDirection = GridResizeDirection.Columns,
            Background = Brushes.Transparent
        };

        var previewFrame = new Border
        {
            Background = AppTheme.PreviewBackground,
            CornerRadius = new CornerRadius(3),
            ClipToBounds = true,
            Child = _preview
        };
        var previewPanel = AppTheme.Panel(previewFrame, "Podgląd");
        Grid.SetColumn(splitter, 1);
        Grid.SetColumn(previewPanel, 2);

        content.Children.AddRange(new Control[] { lists, splitter, previewPanel });

        var partyPage = new Grid
        {
            Margin = new Thickness(28, 24, 28, 20),
            RowDefinitions = new RowDefinitions("Auto,Auto,16,*")
        };

        Place(partyPage, AppTheme.PageHeader(
            "Party — obecność",
            "Kto z rosteru CP jest w party i jak długo.",
            _selectPartyRegionButton, _startStopButton), 0);
        Place(partyPage, BuildControlsPanel(), 1);
        Place(partyPage, content, 3);

        // Stopka informacyjna — zwięzły pasek stanu u dołu strony Party.
        DockPanel.SetDock(_partyRegionLabel, Dock.Right);

        // The region label is docked right and the status text fills the rest of the bar.
        var footer = new Border { Classes = { "statusbar" }, Child = new DockPanel { Children = { _partyRegionLabel, _statusLabel } } };
        DockPanel.SetDock(footer, Dock.Bottom);
        // The footer is added first so the DockPanel gives it the bottom edge before the page
        // takes the remaining space.
        _partyPage = new DockPanel { Children = { footer, partyPage } };

        var kuzniaButton = NavButton("Kuźnia C1",
            AppTheme.Icons.Link);
        kuzniaButton.Click += (_, _) => OpenKuzniaSettings();
        ToolTip.SetTip(kuzniaButton, "Endpoint i token API Kuźni C1");

        _navParty.Click += (_, _) => ShowPage(0);
        _navWarehouse.Click += (_, _) => ShowPage(1);
        ToolTip.SetTip(_navParty, OperatingSystem.IsMacOS() ? "⌘1" : "Ctrl+1");
        ToolTip.SetTip(_navWarehouse, OperatingSystem.IsMacOS() ? "⌘2" : "Ctrl+2");

        var top = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(14, 22, 14, 26),
            Children =
            {
                new Border
                {
                    Width = 34, Height = 34, CornerRadius = new CornerRadius(3), Background = AppTheme.Accent,
                    Child = new TextBlock { Text = "CP", Foreground = AppTheme.OnAccent, FontWeight = FontWeight.Black, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                },
                new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children =
                {
                    new TextBlock { Text = "Drama Manager", FontWeight = FontWeight.Bold, FontSize = 14 },
                    new TextBlock { Text = "LINEAGE II · CP", Classes = { "section" }, FontSize = 9.5 }
                } }
            }
        };

        var footerNav = new StackPanel
        {
            Margin = new Thickness(10, 0, 10, 16),
            Spacing = 2,
            Children =
            {
                new TextBlock { Text = "USTAWIENIA", Classes = { "section" }, Margin = new Thickness(14, 0, 0, 6) },
                kuzniaButton
            }
        };

        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(footerNav, Dock.Bottom);

        var sidebar = new Border
        {
            Classes = { "sidebar" },
            Width = 210,
            Child = new DockPanel
            {
                Children =
                {
                    top,
                    footerNav,
                    new StackPanel
                    {
                        Margin = new Thickness(10, 0),
                        Spacing = 2,
                        Children =
                        {
                            new TextBlock { Text = "MODUŁY", Classes = { "section" }, Margin = new Thickness(14, 0, 0, 6) },
                            _navParty,
                            _navWarehouse
                        }
                    }
                }
            }
        };

        // The sidebar is docked left and the page content fills what remains.
        DockPanel.SetDock(sidebar, Dock.Left);

        Content = new DockPanel { Children = { sidebar, _page } };

        // Runs before the handlers below are attached; it only sets the page, as nothing is
        // scanning yet.
        ShowPage(0);
        ApplyPresenceGrace();
        WireToolTips();
        RefreshCpList();

        _startStopButton.Click += async (_, _) => await ToggleScanningAsync();
        _selectPartyRegionButton.Click += async (_, _) => await SelectPartyRegionAsync();
        _editCpButton.Click += (_, _) => EditCpRoster();
        _saveCpButton.Click += (_, _) => SaveCpRosterFromOcr();
        _refreshCpButton.Click += async (_, _) => await LoadRosterFromKuzniaAsync(manual: true);
        _exportCsvButton.Click += (_, _) => ExportCpTimesCsv();
        _sendTimeButton.Click += async (_, _) => await FlushOutboxAsync(auto: false);
        // Enabled only when the outbox already holds unsent sessions.
        _sendTimeButton.IsEnabled = _outbox.Count > 0;
        _settingsButton.Click += (_, _) => OpenPartySettings();
        _cpList.DoubleTapped += (_, _) => EditCpRoster();
        _timer.Tick += async (_, _) => await ScanOnceAsync();
        // Monitors are read once the window is open; after that the roster is fetched and pending
        // sessions are sent, both silently when no token is set.
        Opened += async (_, _) =>
        {
            _monitors = ScreenCapture.GetMonitors(Screens.All);
            UpdatePartyRegionControls();
            await LoadRosterFromKuzniaAsync(manual: false);
            await FlushOutboxAsync(auto: true);
        };
        // Closing waits only when a session is running or sessions are still unsent; otherwise the
        // window closes at once.
        Closing += async (_, e) =>
        {
            if (_closeReady || (!_scanning && _outbox.Count == 0))
            {
                return;
            }

            // The close is cancelled first and repeated later by Close(), which passes because
            // _closeReady is already set.
            e.Cancel = true;
            _closeReady = true;
            if (_scanning)
            {
                // sendNow is false because the flush below sends the checkpointed session under a
                // time limit.
                StopScanning(sendNow: false);
            }

            SetStatus("Zamykanie · wysyłam czas do Kuźni…");
            // Waits at most 5 seconds for the flush; if it takes longer the window still closes
            // and the sessions stay in the outbox on disk.
            await Task.WhenAny(FlushOutboxAsync(auto: true), Task.Delay(TimeSpan.FromSeconds(5)));
            Close();
        };
        // Final cleanup: stops warehouse scanning, ends a tracker session that is still open, and
        // disposes the preview bitmaps.
        Closed += (_, _) =>
        {
            _warehouse.StopScanning();
            if (_timeTracker.IsActive)
            {
                _timeTracker.Stop(DateTime.UtcNow);
            }

            CleanupBitmaps();
        };
    }

    private static Button NavButton(string text, string icon)
    {
        return AppTheme.IconButton(text, icon, "nav");
    }

    /// <summary>
    /// Switching pages always stops warehouse scanning and ends a running party session (sending
    /// it), so at most one page scans at a time.
    /// </summary>
    private void ShowPage(int index)
    {
        if (index == _pageIndex)
        {
            return;
        }

        if (_scanning)
        {
            StopScanning(sendNow: true);
        }

        _warehouse.StopScanning();
        _pageIndex = index;
        _page.Content = index == 0 ? _partyPage : _warehouse;
        // Sets the "active" class on exactly one navigation button.
        _navParty.Classes.Set("active", index == 0);
        _navWarehouse.Classes.Set("active", index == 1);
    }

    private static void Place(Grid grid, Control control, int row)
    {
        Grid.SetRow(control, row);
        grid.Children.Add(control);
    }

    private void WireToolTips()
    {
        ToolTip.SetTip(_startStopButton,
            "Start — zaczyna skan i liczy czas obecności nicków z party CP.\n" +
            "Stop — kończy sesję i dodaje czasy do sumy (w czasie działania aplikacji).");
        ToolTip.SetTip(_editCpButton,
            "Ręcznie dodaj / usuń nicki party CP (data/party_cp.json).\n" +
            "To główny sposób ustawienia rosteru — źródło prawdy dla timerów.");
        ToolTip.SetTip(_refreshCpButton,
            "Pobierz listę party CP z Kuźni (GET /api/members) i zastąp nią lokalną.\n" +
            "Dzieje się też automatycznie przy starcie aplikacji.");
        ToolTip.SetTip(_saveCpButton,
            "Zapisz do party CP nicki zaznaczone na liście Party (OCR).\n" +
            "Przy istniejącym rosterze: Zastąp / Dopisz brakujące / Anuluj.\n" +
            "Timery tylko dla obecnych członków rosteru (obcy nicki są ignorowane).");
        ToolTip.SetTip(_cpList,
            "Zapisany roster CP (podwójne kliknięcie = edycja).\n" +
            "Czas liczy się tylko gdy nick jest obecny w party (po fuzzy mapowaniu OCR→CP).\n" +
            "Sesja = od ostatniego Start; Razem = suma sesji w tej aplikacji.\n" +
            "Zielony/pogrubiony = obecnie w party.");
        ToolTip.SetTip(_nicksList,
            "Aktualny odczyt party z OCR (po stabilizacji). Zaznacz kogo zapisać do party CP.\n" +
            "Obcy nicki (poza CP) nie dostają timerów.");
        ToolTip.SetTip(_exportCsvButton,
            "Eksportuj czasy obecności party CP do CSV.\n" +
            "Kolumny: nick, minutes (pełne minuty, zaokrąglenie), start_utc, end_utc (ISO-8601 UTC).\n" +
            "minutes = suma „Razem” od pierwszego Start w tej aplikacji; okno czasowe = pierwszy Start → teraz/ostatni Stop.");
        ToolTip.SetTip(_settingsButton,
            "Ustawienia party: monitor, interwał, grace i OCR.");
        ToolTip.SetTip(_sendTimeButton,
            "Po każdym Stop czasy sesji idą same do Kuźni (zakładka „Czas party”).\n" +
            "Niewysłane sesje czekają na dysku (data/party_outbox.json) i idą przy starcie aplikacji.\n" +
            "Ten przycisk wysyła je od razu.");
    }

    /// <summary>
    /// Action buttons wrap onto extra lines in narrow windows, while the settings button stays
    /// docked at the right.
    /// </summary>
    private Control BuildControlsPanel()
    {
        var actions = new WrapPanel
        {
            ItemSpacing = 8,
            LineSpacing = 6,
            Children = { _editCpButton, _saveCpButton, _exportCsvButton, _sendTimeButton }
        };

        DockPanel.SetDock(_settingsButton, Dock.Right);
        var row = new DockPanel
        {
            Children = { _settingsButton, actions }
        };
        return AppTheme.Panel(row);
    }

    private static Button MakeButton(string text)
    {
        return new Button { Content = text };
    }

    /// <summary>
    /// Applies a saved settings dialog: the timer interval and grace period are reloaded, and a
    /// monitor change also clears the region.
    /// </summary>
    private async void OpenPartySettings()
    {
        var oldMonitor = SelectedMonitor;
        var dialog = new PartySettingsWindow(_settings, _monitors);
        var saved = await dialog.ShowDialog<bool>(this);

        if (!saved)
        {
            return;
        }
        // The stored region is relative to the old monitor, so a changed monitor stops scanning
        // and sets the size to 0×0; Start then stays disabled until a new region is chosen.
        if (SelectedMonitor != oldMonitor)
        {
            if (_scanning)
            {
                StopScanning();
            }

            _settings.PartyRegion.Width = 0;
            _settings.PartyRegion.Height = 0;
            SettingsStore.Save(_settings);
        }

        // Updated even when idle; ToggleScanningAsync sets the interval again on every Start.
        _timer.Interval = TimeSpan.FromSeconds((double)_settings.IntervalSeconds);
        ApplyPresenceGrace();
        UpdatePartyRegionControls();
        SetStatus("Zapisano ustawienia → " + SettingsStore.SettingsPath);
    }

    private async void OpenKuzniaSettings()
    {
        var dialog = new KuzniaSettingsWindow(_settings);
        if (await dialog.ShowDialog<bool>(this))
        {
            SetStatus("Zapisano ustawienia Kuźni → " + SettingsStore.SettingsPath);
        }
    }

    /// <summary>
    /// Replaces the local roster with the service's member list. With manual false (startup), a
    /// missing token is silent.
    /// </summary>
    private async Task LoadRosterFromKuzniaAsync(bool manual)
    {
        var kuznia = _settings.Kuznia;
        if (string.IsNullOrWhiteSpace(kuznia?.Token))
        {
            if (manual)
            {
                SetStatus("Brak tokena Kuźni — ustaw go w „Kuźnia C1” w pasku bocznym.");
            }

            return;
        }

        // Disabled during the request so the button cannot start a second overlapping fetch.
        _refreshCpButton.IsEnabled = false;
        try
        {
            var members = await Kuznia.GetMembersAsync(kuznia.Url, kuznia.Token);
            // An empty reply is treated as no data, so the local roster is kept rather than wiped.
            if (members.Count == 0)
            {
                SetStatus("Kuźnia zwróciła pustą listę — party CP bez zmian.");
                return;
            }

            ApplyRoster(members, replace: true);
            SetStatus($"Party CP z Kuźni ({_roster.Nicks.Count}) → {PartyRoster.FilePath}");
        }
        catch (Exception ex)
        {
            SetStatus("Nie udało się pobrać party CP z Kuźni, zostaje lokalne: " + FormatException(ex));
        }
        finally
        {
            _refreshCpButton.IsEnabled = true;
        }
    }

    private async void EditCpRoster()
    {
        var form = new EditCpRosterWindow(_roster.Nicks);
        if (!await form.ShowDialog<bool>(this))
        {
            return;
        }

        // The editor's member list replaces the whole roster.
        ApplyRoster(form.Members, replace: true);
        SetStatus($"Zapisano party CP ({_roster.Nicks.Count}) → {PartyRoster.FilePath}");
    }

    private async void SaveCpRosterFromOcr()
    {
        // Keeps only picked nicks from the last scan, normalizes each, drops those that normalize
        // to null, and removes case-insensitive duplicates.
        var fromOcr = _lastNicks
            .Where(_pickedNicks.Contains)
            .Select(PartyRoster.NormalizeMember)
            .Where(n => n is not null)
            .Cast<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (fromOcr.Count == 0)
        {
            SetStatus("Zaznacz nicki na liście Party (OCR), żeby zapisać je do party CP.");
            return;
        }

        // With an empty roster there is nothing to merge with, so the picks become the roster
        // without asking.
        if (_roster.Nicks.Count == 0)
        {
            ApplyRoster(fromOcr, replace: true);
            SetStatus($"Zapisano party CP z OCR ({_roster.Nicks.Count}) → {PartyRoster.FilePath}");
            return;
        }

        var choice = await Dialogs.Ask(
            this,
            "Zapisz wybranych do party CP",
            $"Wybrane nicki OCR:\n{string.Join(", ", fromOcr)}\n\n" +
            $"Aktualne party CP: {_roster.Nicks.Count} nicków.\n\n" +
            "Zastąp = zastąp cały roster składem z OCR\n" +
            "Dopisz = dopisz brakujące nicki z OCR (merge)\n" +
            "Anuluj = nic nie zmieniaj",
            "Zastąp", "Dopisz (merge)", "Anuluj");

        // Any other answer, including Cancel or closing the dialog, leaves the roster unchanged.
        if (choice == "Zastąp")
        {
            ApplyRoster(fromOcr, replace: true);
            SetStatus($"Zastąpiono party CP z OCR ({_roster.Nicks.Count}) → {PartyRoster.FilePath}");
        }
        else if (choice == "Dopisz (merge)")
        {
            ApplyRoster(fromOcr, replace: false);
            SetStatus($"Dopisano z OCR → party CP ({_roster.Nicks.Count}) → {PartyRoster.FilePath}");
        }
    }

    /// <summary>
    /// Single path for roster changes: replace or merge, save to disk, add tracker entries for the
    /// new roster, then redraw the CP list.
    /// </summary>
    private void ApplyRoster(IEnumerable<string> nicks, bool replace)
    {
        if (replace)
        {
            _roster.Replace(nicks);
        }
        else
        {
            _roster.Merge(nicks);
        }

        _roster.Save();
        _timeTracker.EnsureRoster(_roster.Nicks);
        RefreshCpList();
    }

    /// <summary>
    /// Export requires a roster and at least one Start since launch, because the CSV window begins
    /// at the tracker's first measurement start.
    /// </summary>
    private async void ExportCpTimesCsv()
    {
        if (_roster.Nicks.Count == 0)
        {
            SetStatus("Brak party CP do eksportu — najpierw Edytuj party CP.");
            return;
        }

        if (!_timeTracker.MeasurementStartedUtc.HasValue)
        {
            SetStatus("Brak pomiaru — naciśnij Start przynajmniej raz przed eksportem.");
            return;
        }

        var exportUtc = DateTime.UtcNow;
        var startUtc = _timeTracker.MeasurementStartedUtc.Value;
        // End of the window: the tracker decides between the export time and the last Stop.
        var endUtc = _timeTracker.GetMeasurementEndedUtc(exportUtc);

        var path = await Dialogs.SaveFile(this, "Eksportuj czasy CP do CSV",
            $"party_cp_times_{exportUtc:yyyyMMdd_HHmm}.csv", "CSV", "*.csv");
        // A null path means the save dialog was cancelled.
        if (path is null)
        {
            return;
        }

        try
        {
            CpTimesCsvExporter.WriteFile(path, _roster.Nicks, _timeTracker, startUtc, endUtc);
            SetStatus($"Wyeksportowano CSV ({_roster.Nicks.Count} nicków) → {path}");
        }
        catch (Exception ex)
        {
            SetStatus("Eksport CSV nieudany: " + FormatException(ex));
        }
    }

    private void ApplyPresenceGrace()
    {
        // Grace period in seconds, taken from settings, for which a nick that leaves the party is
        // still shown in grace.
        _timeTracker.PresenceGracePeriod = TimeSpan.FromSeconds(_settings.PresenceGraceSeconds);
    }

    /// <summary>
    /// Enables Start and Select Region and writes the region label from the stored region and the
    /// selected monitor.
    /// </summary>
    private void UpdatePartyRegionControls()
    {
        var region = _settings.PartyRegion;
        // Regions under 40×25 pixels count as not chosen; this includes the 0×0 set when the
        // monitor changes.
        var hasRegion = region.Width >= 40 && region.Height >= 25;
        var hasMonitor = SelectedMonitor is not null;
        // The region is treated as relative to the monitor's top-left, so it must fit inside a
        // rectangle at the origin of the monitor's size; e.g. X 1800 with width 200 on a 1920-wide
        // monitor ends at 2000 and fails.
        var regionFitsMonitor = hasRegion && hasMonitor &&
            new Rectangle(System.Drawing.Point.Empty, SelectedMonitor!.Bounds.Size).Contains(new Rectangle(region.X, region.Y, region.Width, region.Height));

        // Stays enabled while scanning so a running session can always be stopped, even if the
        // region no longer fits.
        _startStopButton.IsEnabled = _scanning || (hasMonitor && regionFitsMonitor);
        _selectPartyRegionButton.IsEnabled = hasMonitor;
        _partyRegionLabel.Text = hasRegion
            ? $"Obszar Party: X {region.X}, Y {region.Y} · {region.Width} × {region.Height}" +
              ((hasMonitor && !regionFitsMonitor) ? " — wybierz ponownie" : "")
            : "Obszar Party nie został wybrany. Kliknij „Wybierz obszar…”.";
    }

    private Rectangle ResolvePartyRegion()
    {
        // Throws when no monitor is known; ToggleScanningAsync calls it only to catch that failure
        // before starting.
        var monitor = SelectedMonitor ?? throw new InvalidOperationException("Wybierz monitor z grą.");
        var region = _settings.PartyRegion;
        // Passes the monitor and the stored monitor-relative rectangle to ScreenCapture, which
        // returns the rectangle that CaptureFrame captures.
        return ScreenCapture.ResolveRegion(monitor, new Rectangle(region.X, region.Y, region.Width, region.Height));
    }

    private async Task SelectPartyRegionAsync()
    {
        var monitor = SelectedMonitor;
        if (monitor is null)
        {
            return;
        }

        // Called even when idle; then it still resets the stabilizers and checkpoints the last
        // stopped session again.
        StopScanning();
        try
        {
            // The window is hidden and given 180 ms to disappear so it is not in the screenshot
            // the user selects from.
            Hide();
            await Task.Delay(180);
            using var screenshot = ScreenCapture.CaptureRegion(monitor.Bounds);
            var selector = new RegionSelectionWindow(screenshot, monitor,
                "Zaznacz panel Party razem z nickami i paskami CP/HP/MP.");
            selector.Show();
            // A null result means the selection was cancelled; the finally block still brings the
            // window back.
            if (await selector.Result is not { } selected)
            {
                return;
            }

            var settings = _settings.PartyRegion;
            settings.X = selected.X;
            settings.Y = selected.Y;
            settings.Width = selected.Width;
            settings.Height = selected.Height;
            UpdatePartyRegionControls();
            SettingsStore.Save(_settings);
            SetStatus("Obszar Party zapisany. Naciśnij Start, aby rozpocząć pomiar.");
            await Task.Delay(100);
            // A forced scan shows a preview of the new region right away without starting a
            // session.
            await ScanOnceAsync(force: true);
        }
        catch (Exception ex)
        {
            SetStatus("Nie udało się wybrać obszaru Party: " + FormatException(ex));
        }
        finally
        {
            // Runs on every path, including cancel and errors, so the hidden window is always
            // restored and focused.
            Show();
            Activate();
        }
    }

    private async Task ToggleScanningAsync()
    {
        if (_scanning)
        {
            StopScanning();
            return;
        }

        try
        {
            // The return value is discarded; only an exception matters here, stopping the start
            // before the name prompt appears.
            ResolvePartyRegion();
            NickOcr.EnsureReady();
        }
        catch (Exception ex)
        {
            SetStatus("Nie można rozpocząć skanowania: " + FormatException(ex));
            return;
        }

        var defaultName = $"Party {DateTime.Now:yyyy-MM-dd HH:mm}";
        var name = await Dialogs.Prompt(this, "Nowa sesja",
            "Nazwa sesji (widać ją w Kuźni → Czas party):", defaultName, "Start");
        // Null means the prompt was cancelled; an empty or blank name falls back to the default
        // built from local time.
        if (name is null)
        {
            return; // użytkownik anulował
        }

        _sessionName = string.IsNullOrWhiteSpace(name) ? defaultName : name.Trim();
        _scanning = true;
        _startStopButton.Content = AppTheme.Label("Stop", AppTheme.Icons.Stop);
        _startStopButton.Classes.Set("primary", false);
        _startStopButton.Classes.Set("danger", true);
        // The tracker starts before the new session id is assigned; both are set before the first
        // scan or checkpoint can use them.
        _timeTracker.Start(DateTime.UtcNow);
        _sessionId = Guid.NewGuid();
        // The first periodic checkpoint falls about 30 seconds after Start.
        _lastCheckpointUtc = DateTime.UtcNow;
        // Resyncs the tracker with the roster in case it changed while idle.
        _timeTracker.EnsureRoster(_roster.Nicks);
        RefreshCpList();
        _timer.Interval = TimeSpan.FromSeconds((double)_settings.IntervalSeconds);
        _timer.Start();
        SetStatus("Scanning… · " + _sessionName);
        // Scans at once instead of waiting one full interval for the first tick.
        await ScanOnceAsync();
    }

    /// <summary>
    /// Ends a session: stops the timer, ends the tracker's open session, clears both stabilizers
    /// and writes the final session to the outbox. sendNow controls whether it is also sent right
    /// away.
    /// </summary>
    private void StopScanning(bool sendNow = true)
    {
        _timer.Stop();
        _scanning = false;
        _startStopButton.Content = AppTheme.Label("Start", AppTheme.Icons.Play);
        _startStopButton.Classes.Set("danger", false);
        _startStopButton.Classes.Set("primary", true);
        UpdatePartyRegionControls();
        if (_timeTracker.IsActive)
        {
            _timeTracker.Stop(DateTime.UtcNow);
        }

        _nickStabilizer.Reset();
        _boundsStabilizer.Reset();
        RefreshCpList();
        SetStatus("Idle · sesja CP zapisana w sumach (razem=" +
            PartyTimeTracker.Format(_timeTracker.CumulativeSessionElapsed) + ")");

        if (_timeTracker.LastStopUtc is { } endUtc)
        {
            // Checkpoint: sesja od razu w outboxie na dysku. Jeśli Kuźnia nie łapie, jej czas
            // nie przepada — idzie przy następnej próbie (lub najbliższym starcie aplikacji).
            CheckpointSession(endUtc);
            if (sendNow)
            {
                // Fire-and-forget; a failure is reported through the status line and the session
                // stays in the outbox.
                _ = FlushOutboxAsync(auto: true);
            }
        }
    }

    /// Zapisuje aktualny stan ostatniej (lub trwającej) sesji CP w outboxie. Bezpieczny
    /// przy wielokrotnym wywoływaniu — ta sama sesja po tym samym starcie nadpisuje poprzedni
    /// checkpoint (ten sam SessionId), wywołania z checkpointu nie duplikują wpisu.
    private void CheckpointSession(DateTime endUtc)
    {
        // Nothing to record before the first Start: there is no session start or no session id
        // yet.
        if (_timeTracker.LastSessionStartedUtc is not { } startUtc || _sessionId == Guid.Empty)
        {
            return;
        }

        var report = PartySessionReport.FromTracker(_timeTracker, _sessionId, _sessionName, startUtc, endUtc);
        // A report with no per-nick seconds is not stored.
        if (report.Seconds.Count == 0)
        {
            return;
        }

        try
        {
            _outbox.Put(report);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetStatus("Nie udało się zapisać sesji na dysku: " + ex.Message);
        }

        _sendTimeButton.IsEnabled = true;
    }

    /// Wysyła oczekujące sesje CP do Kuźni (POST /api/members/time) po kolei.
    /// <paramref name="auto"/>: brak tokena nie jest zgłaszany użytkownikowi.
    private async Task FlushOutboxAsync(bool auto)
    {
        // An empty outbox returns straight away, so calls on startup, Stop and close cost nothing
        // when everything is sent.
        if (_outbox.Count == 0)
        {
            return;
        }

        var kuznia = _settings.Kuznia;
        if (string.IsNullOrWhiteSpace(kuznia?.Token))
        {
            if (!auto)
            {
                SetStatus("Brak tokena Kuźni — ustaw go w „Kuźnia C1” w pasku bocznym.");
            }

            return;
        }

        // Disabled while sending so the button cannot start a second flush; afterwards it is
        // enabled only if sessions remain.
        _sendTimeButton.IsEnabled = false;
        try
        {
            var sent = await _outbox.FlushAsync(kuznia.Url, kuznia.Token);
            SetStatus($"Czas party wysłany do Kuźni (sesje: {sent}).");
        }
        catch (Exception ex)
        {
            // On failure the reports stay in the outbox for the next Stop, startup, close or
            // button press.
            SetStatus("Nie udało się wysłać czasu do Kuźni — zostaje na dysku, pójdzie przy następnej próbie: " + FormatException(ex));
        }
        finally
        {
            _sendTimeButton.IsEnabled = _outbox.Count > 0;
        }
    }

    /// <summary>
    /// One scan pass. force lets region selection preview a frame while no session runs, and the
    /// in-progress flag drops ticks that arrive while a scan is still running.
    /// </summary>
    private async Task ScanOnceAsync(bool force = false)
    {
        if (!_scanning && !force)
        {
            return;
        }

        if (_scanInProgress)
        {
            return;
        }

        _scanInProgress = true;
        try
        {
            // The frame is disposed when the method ends, after the annotation below has drawn on
            // it.
            using var frame = CaptureFrame();
            var debugDir = AppPaths.DebugCropsDirectory;
            var result = await Task.Run(() => PartyReader.ReadAsync(frame, debugDir, _boundsStabilizer, 2));

            // The steadied nick list keeps one entry per slot; the OCR list below reads it by slot
            // index.
            var stableNicks = _nickStabilizer.Update(result.Nicks, _settings.Ocr.StabilityFrames);

            // Normalizuj nicki do rosteru party CP — timery liczą się tylko dla członków CP.
            var mapped = NickMatcher.NormalizeMany(stableNicks, _roster.Nicks);
            // Drops unmapped (blank) entries and case-insensitive duplicates, leaving the roster
            // members counted as present this frame.
            var stableRoster = mapped.Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Cast<string>()
                .ToList();
            _lastMappedRoster = stableRoster;

            if (_timeTracker.IsActive)
            {
                // Only a running session adds time; forced preview scans update the lists but not
                // the totals.
                _timeTracker.Tick(stableRoster, DateTime.UtcNow);

                // Okresowy checkpoint sesji do outboxu — przy nagłym przerwaniu pracy
                // sesja jest już zapisana na dysku (co 30 s).
                if (_timeTracker.IsActive && (DateTime.UtcNow - _lastCheckpointUtc) >= TimeSpan.FromSeconds(30))
                {
                    _lastCheckpointUtc = DateTime.UtcNow;
                    CheckpointSession(_lastCheckpointUtc);
                }
            }

            // The annotated bitmap is kept in a field because the preview image is built from it.
            ReplaceBitmap(ref _lastAnnotated, PartySlotDetector.Annotate(frame, result.Slots, stableNicks));
            // The new preview source is set before the old one is disposed, so the image never
            // holds a disposed source.
            var oldPreview = _preview.Source as IDisposable;
            _preview.Source = UiImage.From(_lastAnnotated);
            oldPreview?.Dispose();

            var rows = new List<OcrRow>();
            if (result.Slots.Count == 0)
            {
                rows.Add(new OcrRow(null, "(empty)"));
            }
            else
            {
                for (var i = 0; i < result.Slots.Count; i++)
                {
                    // Per-slot lists can be shorter than the slot count, so each read is
                    // bounds-checked and missing entries count as blank.
                    var stable = i < stableNicks.Count ? stableNicks[i] : null;
                    var raw = i < result.RawTexts.Count ? result.RawTexts[i] : string.Empty;
                    var ocrRaw = i < result.Nicks.Count ? result.Nicks[i] : null;
                    var mappedNick = i < mapped.Count ? mapped[i] : null;
                    if (!string.IsNullOrWhiteSpace(stable))
                    {
                        // e.g. stable "Abc" read raw as "Abe" and mapped to "ABC" gives "1. Abc
                        // (OCR: Abe) · CP"; mapped to "Abcd" it gives "1. Abc  (OCR: Abe) →
                        // CP:Abcd".
                        var label = !string.IsNullOrWhiteSpace(ocrRaw) && !string.Equals(ocrRaw, stable, StringComparison.Ordinal)
                            ? $"{i + 1}. {stable}  (OCR: {ocrRaw})"
                            : $"{i + 1}. {stable}";
                        if (!string.IsNullOrWhiteSpace(mappedNick) && !string.Equals(mappedNick, stable, StringComparison.OrdinalIgnoreCase))
                        {
                            label += $" → CP:{mappedNick}";
                        }
                        else if (!string.IsNullOrWhiteSpace(mappedNick))
                        {
                            label += " · CP";
                        }

                        rows.Add(new OcrRow(stable, label));
                    }
                    else
                    {
                        // Slots with no stable nick cannot be ticked: they show either no text or
                        // the raw OCR text in brackets.
                        rows.Add(string.IsNullOrWhiteSpace(raw)
                            ? new OcrRow(null, $"{i + 1}. (brak OCR)")
                            : new OcrRow(null, $"{i + 1}. ? [{raw}]"));
                    }
                }
            }

            var now = DateTime.UtcNow;
            var graceStates = _timeTracker.GetGraceStates(now);
            foreach (var (nick, remaining) in graceStates)
            {
                // Remaining grace is rounded up to whole seconds and floored at zero, e.g. 2.3 s
                // shows as 3s.
                var sec = Math.Max(0, (int)Math.Ceiling(remaining.TotalSeconds));
                rows.Add(new OcrRow(null, $"~ {nick} (grace {sec}s)"));
            }

            _nicksList.ItemsSource = rows;
            var recognized = stableNicks.Where(n => !string.IsNullOrWhiteSpace(n)).Cast<string>().ToList();
            // Only stable, non-blank nicks are kept for SaveCpRosterFromOcr.
            _lastNicks = recognized;
            RefreshCpList();

            var graceActive = graceStates.Count;
            string cpStatus;
            if (_roster.Nicks.Count == 0)
            {
                cpStatus = "CP: (brak — Edytuj party CP)";
            }
            else
            {
                cpStatus = graceActive > 0
                    ? $"CP obecni {stableRoster.Count}/{_roster.Nicks.Count} · grace {graceActive}: " +
                        (stableRoster.Count == 0 ? "—" : string.Join(", ", stableRoster))
                    : $"CP obecni {stableRoster.Count}/{_roster.Nicks.Count}: " +
                        (stableRoster.Count == 0 ? "—" : string.Join(", ", stableRoster));
            }

            // With nothing recognized the status also names the debug crop folder.
            SetStatus(recognized.Count == 0
                ? $"OCR empty · slots={result.Slots.Count} · crops→{Path.Combine("data", "debug_crops")} · {cpStatus}"
                : $"Party ({recognized.Count}): {string.Join(", ", recognized)} · {cpStatus}");
        }
        catch (Exception ex)
        {
            SetStatus("Error: " + FormatException(ex));
        }
        finally
        {
            _scanInProgress = false;
        }
    }

    /// <summary>
    /// Display row of the CP list: text for the three columns plus the colour, weight and style
    /// used for presence.
    /// </summary>
    private sealed record CpRow(string Nick, string Session, string Total,
        IBrush? Foreground, FontWeight Weight, FontStyle Style);

    /// <summary>
    /// Rebuilds the CP list and its header from the roster, the last mapped OCR roster and the
    /// tracker's grace state.
    /// </summary>
    private void RefreshCpList()
    {
        var now = DateTime.UtcNow;
        var present = new HashSet<string>(_lastMappedRoster, StringComparer.OrdinalIgnoreCase);
        var inParty = _roster.Nicks.Count(n => present.Contains(n));
        // Counts members who are not present but still inside the grace period.
        var inGrace = 0;
        foreach (var nick in _roster.Nicks)
        {
            if (!present.Contains(nick) && _timeTracker.TryGetGraceRemaining(nick, now, out _))
            {
                inGrace++;
            }
        }

        _cpHeaderLabel.Text = _roster.Nicks.Count == 0
            ? "brak rosteru"
            : (inGrace > 0
                ? $"{_roster.Nicks.Count} w rosterze · obecni {inParty} · grace {inGrace}"
                : $"{_roster.Nicks.Count} w rosterze · obecni {inParty}");

        var rows = new List<CpRow>();
        if (_roster.Nicks.Count == 0)
        {
            // Placeholder row shown when the roster is empty.
            rows.Add(new CpRow("(brak — Edytuj party CP)", "—", "—", null, FontWeight.Normal, FontStyle.Normal));
        }

        foreach (var nick in _roster.Nicks)
        {
            var session = PartyTimeTracker.Format(_timeTracker.GetSession(nick));
            var total = PartyTimeTracker.Format(_timeTracker.GetTotal(nick));
            // Present members are green and semi-bold, members in grace are amber and italic with
            // their seconds left, all others are plain.
            if (present.Contains(nick))
            {
                rows.Add(new CpRow(nick, session, total, AppTheme.Success, FontWeight.SemiBold, FontStyle.Normal));
            }
            else if (_timeTracker.TryGetGraceRemaining(nick, now, out var remaining))
            {
                var sec = Math.Max(0, (int)Math.Ceiling(remaining.TotalSeconds));
                rows.Add(new CpRow($"{nick} (grace {sec}s)", session, total,
                    AppTheme.Warning, FontWeight.Normal, FontStyle.Italic));
            }
            else
            {
                rows.Add(new CpRow(nick, session, total, null, FontWeight.Normal, FontStyle.Normal));
            }
        }

        _cpList.ItemsSource = rows;
    }

    /// <summary>
    /// Walks to the innermost exception, whose message is usually the most specific; falls back to
    /// its type name when the message is blank.
    /// </summary>
    private static string FormatException(Exception ex)
    {
        var root = ex;
        while (root.InnerException is not null)
        {
            root = root.InnerException;
        }

        return string.IsNullOrWhiteSpace(root.Message) ? root.GetType().Name : root.Message;
    }

    private SKBitmap CaptureFrame()
    {
        return ScreenCapture.CaptureRegion(ResolvePartyRegion());
    }

    private void SetStatus(string text)
    {
        _statusLabel.Text = text;
    }

    /// <summary>
    /// Disposes the bitmap being replaced before storing the new one, so only one annotated bitmap
    /// is held at a time.
    /// </summary>
    private static void ReplaceBitmap(ref SKBitmap? target, SKBitmap next)
    {
        target?.Dispose();
        target = next;
    }

    /// <summary>
    /// The timer is stopped first so no tick can reach the bitmaps after they are disposed.
    /// </summary>
    private void CleanupBitmaps()
    {
        _timer.Stop();
        (_preview.Source as IDisposable)?.Dispose();
        _preview.Source = null;
        _lastAnnotated?.Dispose();
    }
}
