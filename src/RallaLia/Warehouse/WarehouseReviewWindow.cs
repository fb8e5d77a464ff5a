/*
 * Shows a dialog for confirming one warehouse reading. It displays the raw text, offers the
 * enabled catalog items sorted by name, prefills the quantity parsed from the raw text, and
 * accepts an optional variant. Confirm requires a catalog selection, then stores a
 * `WarehouseObservation` in `Result` and closes with `true`. Cancel closes with `false` and leaves
 * `Result` null, so the caller should read `Result` only after the dialog has closed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Collections;
using RallaLia.Ui;

namespace RallaLia.Warehouse;

public sealed class WarehouseReviewWindow : Window
{
    /// <summary>
    /// Set only by the confirm handler after a valid selection; null otherwise.
    /// </summary>
    public WarehouseObservation? Result { get; private set; }
    /// <summary>
    /// Wraps a catalog item so the autocomplete has a display string for each entry.
    /// </summary>
    private sealed record Choice(WarehouseItem Item)
    {
        /// <summary>
        /// With `ContainsOrdinal` filtering, typed text is matched against this string, so part of
        /// the ID also finds an item.
        /// </summary>
        public override string ToString() => $"{Item.Name}   [ID {Item.Id}]";
    }

    public WarehouseReviewWindow(string raw, WarehouseCatalog catalog)
    {
        Title = "Potwierdź odczyt Warehouse";
        Width = 630;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Disabled items never appear, and the list is built once here, so later catalog changes
        // are not reflected in an open dialog.
        var choices = new AutoCompleteBox
        {
            Width = 570,
            HorizontalAlignment = HorizontalAlignment.Left,
            FilterMode = AutoCompleteFilterMode.ContainsOrdinal,
            ItemsSource = catalog.Items.Where(i => i.Enabled).OrderBy(i => i.Name).Select(i => new Choice(i)).ToList()
        };
        // A quantity that cannot be parsed from the raw text (null) falls back to 1; the minimum
        // of 0 keeps negative counts out.
        var quantity = new NumericUpDown { Minimum = 0, Maximum = long.MaxValue, Value = WarehouseReader.ReadQuantity(raw) ?? 1, Width = 240, FormatString = "N0", HorizontalAlignment = HorizontalAlignment.Left };
        var variant = new TextBox { Width = 240, PlaceholderText = "np. +3; pozostaw puste dla zwykłego przedmiotu", HorizontalAlignment = HorizontalAlignment.Left };
        var confirm = new Button { Content = "Potwierdź i zapisz", IsDefault = true };
        confirm.Classes.Add("primary");
        var cancel = new Button { Content = "Anuluj", IsCancel = true };
        confirm.Click += async (_, _) =>
        {
            // Without a selected entry the dialog stays open, and free text typed into the box
            // alone is not accepted.
            if (choices.SelectedItem is not Choice selected) { await Dialogs.Info(this, Title, "Wybierz pozycję z listy katalogu."); return; }
            // An empty quantity is stored as 0, and the variant is trimmed, with null becoming an
            // empty string. The raw text is kept alongside for reference.
            Result = new WarehouseObservation(selected.Item, (long)(quantity.Value ?? 0), variant.Text?.Trim() ?? "", raw);
            Close(true);
        };
        cancel.Click += (_, _) => Close(false);
        Content = new StackPanel
        {
            Margin = new Thickness(14), Spacing = 6,
            Children =
            {
                new TextBlock { Text = "Odczyt: " + raw, TextWrapping = TextWrapping.Wrap, MaxWidth = 575, HorizontalAlignment = HorizontalAlignment.Left },
                new TextBlock { Text = "Wybierz dokładny przedmiot z katalogu" }, choices,
                new TextBlock { Text = "Ilość" }, quantity,
                new TextBlock { Text = "Wariant / enchant" }, variant,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0), Children = { confirm, cancel } }
            }
        };
    }
}
