/*
 * Two Avalonia dialogs connect the scanned warehouse to the Kuźnia API. KuzniaSettingsWindow edits
 * the URL and token stored in AppSettings.Kuznia, can test them with a read-only item count, and
 * saves through SettingsStore. KuzniaWindow builds the payload once from the inventory and the
 * item map, loads the character list after it opens, and then sends either an update or a full
 * replace for the chosen character. Both dialogs create AppSettings.Kuznia on demand if it is
 * missing, and both report the outcome to the caller through Close(true) or Close(false).
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using RallaLia.Settings;
using RallaLia.Ui;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace RallaLia.Warehouse;

public sealed class KuzniaSettingsWindow : Window
{
    public KuzniaSettingsWindow(AppSettings appSettings)
    {
        Title = "Ustawienia Kuźni C1";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // ??= creates and attaches a default KuzniaSettings when none is stored, so the save below
        // always has an object to write into and persist.
        var settings = appSettings.Kuznia ??= new KuzniaSettings();
        var url = new TextBox { Text = settings.Url };
        var token = new TextBox
        {
            Text = settings.Token,
            PasswordChar = '•',
            PlaceholderText = "kz_… (Kuźnia → Twój nick → Token API)",
        };
        var showToken = new CheckBox { Content = "Pokaż token" };
        // In Avalonia a PasswordChar of '\0' turns masking off, so checking the box shows the
        // token in plain text and unchecking it restores the bullets.
        showToken.IsCheckedChanged += (_, _) => token.PasswordChar = showToken.IsChecked == true ? '\0' : '•';
        var result = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, IsVisible = false };
        var check = new Button { Content = "Sprawdź połączenie" };
        ToolTip.SetTip(check, "Tylko odczyt (GET) — nie zmienia magazynu w Kuźni.");
        check.Click += async (_, _) =>
        {
            // The button stays disabled while the request runs so repeated clicks can't start
            // parallel checks; the finally block turns it back on after both success and a handled
            // failure.
            check.IsEnabled = false;
            try
            {
                // The check uses whatever is in the text boxes now, not the saved settings, so the
                // user can test before saving; the token is trimmed here as it is on save, but the
                // URL is not.
                var count = await Kuznia.CountInventoryAsync(url.Text ?? "", token.Text?.Trim() ?? "");
                result.Foreground = AppTheme.Success;
                result.Text = $"Połączenie działa · w Kuźni jest {count} przedmiotów.";
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException or UriFormatException or JsonException)
            {
                result.Foreground = AppTheme.Danger;
                // Only the listed network, URL and JSON exception types are shown in the window;
                // any other exception propagates out of the handler.
                result.Text = exception.Message;
            }
            finally
            {
                result.IsVisible = true;
                check.IsEnabled = true;
            }
        };
        var save = new Button { Content = "Zapisz", IsDefault = true };
        save.Classes.Add("primary");
        save.Click += (_, _) =>
        {
            // A blank URL falls back to the default from a fresh KuzniaSettings instead of storing
            // an empty endpoint; an empty token is stored as is.
            settings.Url = string.IsNullOrWhiteSpace(url.Text) ? new KuzniaSettings().Url : url.Text.Trim();
            settings.Token = token.Text?.Trim() ?? "";
            SettingsStore.Save(appSettings);
            // true tells the owner that the settings were written; Anuluj closes with false and
            // writes nothing.
            Close(true);
        };
        var cancel = new Button { Content = "Anuluj", IsCancel = true };
        cancel.Click += (_, _) => Close(false);

        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(14),
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = "Endpoint API Kuźni" },
                url,
                new TextBlock { Text = "Token API" },
                token,
                showToken,
                new TextBlock { Text = $"Zapis do: {SettingsStore.SettingsPath}", Classes = { "muted" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                result,
                new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                    Margin = new Avalonia.Thickness(0, 8, 0, 0),
                    Children = { check, save, cancel },
                },
            },
        };
    }
}

public sealed class KuzniaWindow : Window
{
    /// <summary>Komunikat po udanym wysłaniu; null gdy anulowano lub się nie udało.</summary>
    public string? Result { get; private set; }

    public KuzniaWindow(AppSettings appSettings, WarehouseInventory inventory)
    {
        Title = "Wyślij do Kuźni C1";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var settings = appSettings.Kuznia ??= new KuzniaSettings();
        // The payload is built once, so the preview, the problem check and both send paths all use
        // the same Items; Skipped holds scanned entries the map could not place in Kuźnia.
        var payload = Kuznia.BuildPayload(inventory.Entries, Kuznia.LoadMap());
        // Names are deduplicated, so an item scanned in several slots appears and counts only once
        // in the skipped list.
        var skipped = payload.Skipped.Select(e => e.Name).Distinct().ToList();
        // The preview lists at most 12 skipped names: with 15 skipped it shows the count 15, the
        // first 12 names and then ", …".
        var preview = new TextBlock
        {
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Text = $"Do wysłania: {payload.Items.Count} przedmiotów.\n\n"
                + "• Aktualizuj — ustawia ilości zeskanowanych przedmiotów (bez sumowania); reszta magazynu w Kuźni zostaje.\n"
                + "• Zastąp — magazyn tej postaci w Kuźni staje się dokładnie tym skanem; wszystko, czego nie zeskanowałeś, zniknie."
                + (skipped.Count == 0 ? "" : $"\n\nPominięte ({skipped.Count}, brak w Kuźni): {string.Join(", ", skipped.Take(12))}{(skipped.Count > 12 ? ", …" : "")}"),
        };
        var error = new TextBlock { Classes = { "error" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap, IsVisible = false };
        var update = new Button { Content = "Aktualizuj zeskanowane", IsDefault = true };
        update.Classes.Add("primary");
        var replace = new Button { Content = "Zastąp cały magazyn" };
        replace.Classes.Add("danger");
        var cancel = new Button { Content = "Anuluj", IsCancel = true };

        // Czego brakuje, żeby wysyłka była możliwa — od razu, nie dopiero po kliknięciu.
        var problem = payload.Items.Count == 0
            ? "Brak przedmiotów znanych Kuźni — nic nie wyślę."
            : string.IsNullOrWhiteSpace(settings.Token)
                ? "Brak tokenu — ustaw go w menu Ustawienia → Kuźnia C1."
                : null;
        // An empty payload is reported ahead of a missing token; with either problem the buttons
        // stay disabled and the character list is never requested.
        if (problem is not null)
        {
            error.Text = problem;
            error.IsVisible = true;
        }

        var who = new ComboBox { PlaceholderText = "Wczytuję postacie z Kuźni…", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        who.IsEnabled = false;
        // null means the list has not loaded or failed to load, which keeps both buttons disabled;
        // an empty list is a valid loaded state.
        IReadOnlyList<string>? characters = null;
        var sending = false;

        // Aktualizuj zawsze działa (nawet na liście jednej postaci — to Twoja skrzynka); Zastąp wymaga
        // świadomego wyboru, bo kasuje wszystko, czego skan nie pokrył.
        var refresh = () => update.IsEnabled = replace.IsEnabled =
            problem is null && !sending && characters is not null && (characters.Count == 0 || who.SelectedItem is string);
        // Enablement is recomputed, not bound, so every state change must call refresh. Example:
        // three characters with none selected gives false, selecting one gives true, and an empty
        // list gives true with no selection.
        who.SelectionChanged += (_, _) => refresh();
        refresh();

        // The list is fetched only after the window is shown, so the dialog appears at once with
        // the loading placeholder while the request runs.
        Opened += async (_, _) =>
        {
            if (problem is not null)
            {
                return;
            }

            try
            {
                characters = await Kuznia.GetCharactersAsync(settings.Url, settings.Token);
                who.ItemsSource = characters;
                // With no characters the combo box is hidden and the send goes out with a null
                // character; with exactly one character it is preselected and stays disabled, so
                // the user picks only when there are two or more.
                who.IsVisible = characters.Count > 0;
                who.IsEnabled = characters.Count > 1;
                if (characters.Count == 1)
                {
                    who.SelectedIndex = 0;
                }
                else
                {
                    who.PlaceholderText = "Wybierz postać, której magazyn zeskanowałeś";
                }
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException or UriFormatException or JsonException)
            {
                // Bez listy nie wiadomo, do kogo wysłać — bezpieczniej blokować niż zgadywać postać.
                who.PlaceholderText = "Brak listy postaci";
                error.Text = "Nie udało się pobrać postaci z Kuźni: " + exception.Message;
                error.IsVisible = true;
            }

            // This runs after both success and a handled failure; after a failure characters is
            // still null, so the buttons stay disabled.
            refresh();
        };

        async Task Send(bool replaceAll)
        {
            // sending is set before the await, which disables both buttons so a second click can't
            // start another request while this one runs.
            sending = true;
            refresh();
            error.IsVisible = false;
            // The target is read once before the await; it is null when the character list was
            // empty.
            var selected = who.SelectedItem as string;
            try
            {
                if (replaceAll)
                {
                    await Kuznia.ReplaceInventoryAsync(settings.Url, settings.Token, selected, payload.Items);
                }
                else
                {
                    await Kuznia.UpdateInventoryAsync(settings.Url, settings.Token, selected, payload.Items);
                }

                // Example: an update of 40 items for a selected character with 3 skipped gives
                // "Zaktualizowano w Kuźni (name): 40 przedmiotów · pominięto 3 spoza Kuźni."; the
                // owner reads it through Result after the dialog closes.
                Result = $"{(replaceAll ? "Zastąpiono magazyn w Kuźni" : "Zaktualizowano w Kuźni")}{(selected is null ? "" : $" ({selected})")}: {payload.Items.Count} przedmiotów"
                    + (skipped.Count > 0 ? $" · pominięto {skipped.Count} spoza Kuźni." : ".");
                Close(true);
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException or UriFormatException)
            {
                error.Text = exception.Message;
                error.IsVisible = true;
                // sending is cleared only on failure, so the user can retry; on success the window
                // closes with it still set.
                sending = false;
                refresh();
            }
        }

        update.Click += async (_, _) => await Send(false);
        replace.Click += async (_, _) => await Send(true);
        cancel.Click += (_, _) => Close(false);

        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(14),
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = $"Cel: {Kuznia.InventoryUrl(settings.Url)}", Classes = { "muted" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                who,
                preview,
                error,
                new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                    Margin = new Avalonia.Thickness(0, 8, 0, 0),
                    Children = { update, replace, cancel },
                }
            }
        };
    }
}
