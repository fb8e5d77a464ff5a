/*
 * Builds an editing window for a warehouse item catalog, with a searchable list on the left and an
 * edit form on the right. The constructor works on a JSON copy of the catalog's items, lays out
 * the controls and wires the buttons. On a row change, ApplyFields first writes the form back into
 * the previously selected item, and only if that succeeds does LoadFields fill the form from the
 * new one. RefreshList rebuilds the filtered, name-sorted list and reselects the current item.
 * Saving creates and writes a new catalog, sets Result and closes with true; cancelling closes
 * with false.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using RallaLia.Ui;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace RallaLia.Warehouse;

public sealed class WarehouseCatalogWindow : Window
{
    private readonly List<WarehouseItem> _items;
    private WarehouseItem? _selected;
    private readonly TextBox _search = new() { PlaceholderText = "Szukaj nazwy, aliasu lub ID…" };
    private readonly ListBox _list = new();
    private readonly TextBox _name = new();
    private readonly TextBox _aliases = new() { AcceptsReturn = true, Height = 90, TextWrapping = TextWrapping.NoWrap };
    private readonly ComboBox _type = new() { HorizontalAlignment = HorizontalAlignment.Stretch, ItemsSource = new[] { "etcitem", "weapon", "armor" } };
    private readonly CheckBox _enabled = new() { Content = "Używaj w dopasowaniu OCR" };
    private readonly TextBlock _detail = new();
    private readonly Image _icon = new()
    {
        Width = 48,
        Height = 48,
        Stretch = Stretch.Uniform,
        HorizontalAlignment = HorizontalAlignment.Left
    };

    public WarehouseCatalog? Result { get; private set; }

    public WarehouseCatalogWindow(WarehouseCatalog catalog)
    {
        // Serializing and then deserializing produces new item objects, so edits made here reach a
        // catalog only through Save.
        _items = JsonSerializer.Deserialize<List<WarehouseItem>>(
            JsonSerializer.Serialize(catalog.Items, WarehouseCatalog.JsonOptions),
            WarehouseCatalog.JsonOptions)!;

        Title = "Katalog Warehouse — Interlude";
        Width = 960;
        Height = 640;
        MinWidth = 780;
        MinHeight = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // The row template uses the same column widths as the header row below, so the cells line
        // up under their headings.
        _list.ItemTemplate = new FuncDataTemplate<WarehouseItem>((item, _) => item is null ? null : Row((item.Name, "*"), (item.Id.ToString(), "60"), (item.Grade ?? "—", "55"), (item.Enabled ? "Tak" : "Nie", "45")));

        var header = Row(("Nazwa", "*"), ("ID", "60"), ("Grade", "55"), ("OCR", "45"));
        header.Margin = new Thickness(12, 0, 12, 2);
        foreach (var column in header.Children.OfType<TextBlock>())
            column.Classes.Add("colhead");

        // The search box spans both columns of row 0, the header and list fill the left column of
        // rows 1–2, the edit panel fills the right column of rows 1–2, and the buttons sit in row
        // 3.
        var left = new Grid
        {
            Margin = new Thickness(12),
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
            ColumnDefinitions = new ColumnDefinitions("60*,40*"),
            RowSpacing = 6
        };
        Grid.SetColumnSpan(_search, 2);
        left.Children.Add(_search);
        Grid.SetRow(header, 1);
        left.Children.Add(header);
        Grid.SetRow(_list, 2);
        left.Children.Add(_list);

        var save = new Button { Content = "Zapisz katalog" };
        save.Classes.Add("primary");
        var apply = new Button { Content = "Zastosuj zmianę" };
        var cancel = new Button { Content = "Anuluj", IsCancel = true };
        var add = new Button { Content = "Dodaj przedmiot" };

        var panel = new StackPanel { Margin = new Thickness(12, 0, 0, 0), Spacing = 6 };
        panel.Children.Add(_icon);
        panel.Children.Add(_detail);
        panel.Children.Add(new TextBlock { Text = "Nazwa właściwa" });
        panel.Children.Add(_name);
        panel.Children.Add(new TextBlock { Text = "Aliasy — jedna nazwa w wierszu" });
        panel.Children.Add(_aliases);
        panel.Children.Add(new TextBlock { Text = "Rodzaj" });
        panel.Children.Add(_type);
        panel.Children.Add(_enabled);
        panel.Children.Add(apply);
        panel.Children.Add(new TextBlock
        {
            Text = "Znane nazwy z kilkoma ID wymagają ręcznego wyboru.\nNowe przedmioty serwera można dodać poniżej.",
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 300,
            HorizontalAlignment = HorizontalAlignment.Left,
            Classes = { "muted" }
        });
        var editPanel = new ScrollViewer { Content = panel };
        Grid.SetRow(editPanel, 1);
        Grid.SetRowSpan(editPanel, 2);
        Grid.SetColumn(editPanel, 1);
        left.Children.Add(editPanel);

        add.Click += async (_, _) =>
        {
            // Pending form edits are committed first; an empty name stops the add.
            if (!await ApplyFields())
                return;
            // New items get an ID one below the lowest existing ID, capped at 0 first, so they
            // stay negative. With IDs {5, 12} the result is -1, with {-1, 5} it is -2, and an
            // empty list gives -1.
            var id = Math.Min(0, _items.Select(i => i.Id).DefaultIfEmpty(0).Min()) - 1;
            var item = new WarehouseItem { Id = id, Name = "Nowy przedmiot" };
            _items.Add(item);
            // Clearing the filter makes sure the new item is in the list before it is selected.
            _search.Text = "";
            RefreshList();
            // Selecting the item raises SelectionChanged, which loads the new item into the form.
            _list.SelectedItem = item;
            _name.Focus();
            _name.SelectAll();
        };

        save.Click += async (_, _) =>
        {
            if (!await ApplyFields())
                return;
            try
            {
                // Preferred is passed through unchanged from the catalog the window was opened
                // with.
                var updated = new WarehouseCatalog(_items, catalog.Preferred);
                updated.Save();
                Result = updated;
                Close(true);
            }
            catch (Exception error)
            {
                // If writing fails, the window stays open and the edits are kept.
                await Dialogs.Info(this, "Nie udało się zapisać katalogu", error.Message);
            }
        };
        apply.Click += async (_, _) =>
        {
            if (await ApplyFields())
                RefreshList();
        };
        cancel.Click += (_, _) => Close(false);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { add, save, cancel }
        };
        Grid.SetRow(actions, 3);
        Grid.SetColumnSpan(actions, 2);
        left.Children.Add(actions);

        Content = left;
        _search.TextChanged += (_, _) => RefreshList();
        _list.SelectionChanged += async (_, _) =>
        {
            // An empty selection, or a reselection of the item already in the form (as RefreshList
            // does), is ignored. If the name is blank, the form keeps the previous item.
            if (_list.SelectedItem is not WarehouseItem next || ReferenceEquals(next, _selected))
                return;
            if (await ApplyFields())
                LoadFields(next);
        };
        RefreshList();
    }

    /// <summary>
    /// Each cell becomes one column, and the widths are joined into a definition string: the item
    /// template yields "*,60,55,45".
    /// </summary>
    internal static Grid Row(params (string Text, string Width)[] cells)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(string.Join(",", cells.Select(c => c.Width)))
        };
        for (var i = 0; i < cells.Length; i++)
        {
            var text = new TextBlock
            {
                Text = cells[i].Text,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 6, 0)
            };
            Grid.SetColumn(text, i);
            grid.Children.Add(text);
        }
        return grid;
    }

    private async Task<bool> ApplyFields()
    {
        // With no item loaded there is nothing to commit, so callers go ahead.
        if (_selected is null)
            return true;
        if (string.IsNullOrWhiteSpace(_name.Text))
        {
            await Dialogs.Info(this, "Katalog Warehouse", "Wpisz nazwę przedmiotu.");
            return false;
        }
        _selected.Name = _name.Text.Trim();
        // Each line becomes one alias. Lines are trimmed, blank lines are dropped, and
        // case-insensitive duplicates keep their first spelling: "Ab\n ab \n\nCd" becomes ["Ab",
        // "Cd"].
        _selected.Aliases = (_aliases.Text ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // An empty choice is stored as "etcitem".
        _selected.Type = _type.SelectedItem as string ?? "etcitem";
        _selected.Enabled = _enabled.IsChecked == true;
        return true;
    }

    private void LoadFields(WarehouseItem item)
    {
        _selected = item;
        _name.Text = item.Name;
        _aliases.Text = string.Join("\n", item.Aliases);
        _type.SelectedItem = item.Type;
        // A type outside the three options leaves the combo box unselected, so the first option is
        // chosen. The next ApplyFields then stores "etcitem".
        if (_type.SelectedIndex < 0)
            _type.SelectedIndex = 0;
        _enabled.IsChecked = item.Enabled;
        _detail.Text = $"ID: {item.Id}   Grade: {item.Grade ?? "—"}";
        (_icon.Source as IDisposable)?.Dispose();
        // The previous bitmap is disposed before the image is cleared. An item without an icon
        // path shows no image.
        _icon.Source = null;
        var iconPath = WarehouseCatalog.GetIconPath(item);
        if (iconPath is not null)
            _icon.Source = new Bitmap(iconPath);
    }

    private void RefreshList()
    {
        // An item matches when its name or any alias contains the query (ignoring case), or when
        // its ID text equals the query exactly.
        var query = _search.Text?.Trim() ?? "";
        _list.ItemsSource = _items
            .Where(i => query.Length == 0
                        || i.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                        || i.Id.ToString() == query
                        || i.Aliases.Any(a => a.Contains(query, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // Reselecting keeps the edited item highlighted after the list is rebuilt, provided it
        // still passes the filter.
        if (_selected is not null)
            _list.SelectedItem = _selected;
    }
}
