/*
 * Modal dialogs and file pickers built in code on Avalonia, each awaited against an owner window.
 * Ask and Prompt build a Window whose button handlers store a result in a captured local and close
 * it. They return that local once ShowDialog completes, so closing from the window frame yields
 * null. The pickers pass options to the owner's StorageProvider and keep only items that have a
 * local path. UiImage encodes an SKBitmap to PNG in memory and reads it back as an Avalonia
 * bitmap.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SkiaSharp;

namespace RallaLia.Ui;

/// <summary>Proste okna dialogowe.</summary>
public static class Dialogs
{
    /// <summary>
    /// Returns the clicked button's label, or null if the window is closed any other way; duplicate
    /// labels cannot be told apart.
    /// </summary>
    public static async Task<string?> Ask(Window owner, string title, string text, params string[] buttons)
    {
        string? result = null;
        var window = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            MaxWidth = 620,
        };

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        foreach (var label in buttons)
        {
            var b = new Button { Content = label, MinWidth = 80 };
            // Only the first button gets the primary class, so list the preferred choice first;
            // with no buttons the dialog can only be closed from the frame.
            if (buttonRow.Children.Count == 0) b.Classes.Add("primary");
            // Each handler captures its own label, since foreach variables are per iteration.
            b.Click += (_, _) => { result = label; window.Close(); };
            buttonRow.Children.Add(b);
        }

        window.Content = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 18,
            Children =
            {
                new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
                buttonRow,
            },
        };

        await window.ShowDialog(owner);
        return result;
    }

    /// <summary>
    /// Info discards the label and only waits for the dialog to close.
    /// </summary>
    public static Task Info(Window owner, string title, string text) => Ask(owner, title, text, "OK");

    /// <summary>Pytanie o tekst.</summary>
    public static async Task<string?> Prompt(
        Window owner, string title, string label, string value, string ok = "OK")
    {
        string? result = null;
        var box = new TextBox { Text = value };
        var window = new Window
        {
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        // IsDefault and IsCancel bind Enter and Escape to these buttons.
        var okButton = new Button { Content = ok, MinWidth = 80, IsDefault = true };
        okButton.Classes.Add("primary");
        var cancel = new Button { Content = "Anuluj", MinWidth = 80, IsCancel = true };
        // OK returns empty text instead of null, while Cancel leaves result null, so callers can
        // tell an empty entry from cancelling.
        okButton.Click += (_, _) => { result = box.Text ?? ""; window.Close(); };
        cancel.Click += (_, _) => window.Close();
        // Focusing waits for Opened so typing replaces the suggested value at once.
        window.Opened += (_, _) => { box.Focus(); box.SelectAll(); };

        window.Content = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = label },
                box,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 10, 0, 0),
                    Children = { okButton, cancel },
                },
            },
        };
        await window.ShowDialog(owner);
        return result;
    }

    /// <summary>Zapisanie pliku – zwraca ścieżkę.</summary>
    public static async Task<string?> SaveFile(
        Window owner, string title, string suggestedName, string typeName, string pattern)
    {
        IStorageProvider provider = owner.StorageProvider;
        // DefaultExtension comes from suggestedName, e.g. report.csv gives csv.
        var opts = new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            DefaultExtension = Path.GetExtension(suggestedName).TrimStart('.'),
            ShowOverwritePrompt = true,
            FileTypeChoices = new List<FilePickerFileType>
            {
                new(typeName) { Patterns = new[] { pattern } },
            },
        };
        IStorageFile? file = await provider.SaveFilePickerAsync(opts);
        // Null when cancelled or when the file has no local path.
        return file?.TryGetLocalPath();
    }

    /// <summary>Otwarcie pliku/plików (kilka na raz = multi).</summary>
    public static async Task<IReadOnlyList<string>> OpenFiles(
        Window owner, string title, bool multiple, string typeName, params string[] patterns)
    {
        IStorageProvider provider = owner.StorageProvider;
        // An all-files filter is always offered after the given patterns.
        var opts = new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = multiple,
            FileTypeFilter = new List<FilePickerFileType>
            {
                new(typeName) { Patterns = patterns },
                FilePickerFileTypes.All,
            },
        };
        var picked = await provider.OpenFilePickerAsync(opts);
        // The list can be shorter than the selection, and it is empty on cancel.
        return picked.Select(f => f.TryGetLocalPath()).Where(p => p != null).ToList()!;
    }

    /// <summary>Wybór katalogu.</summary>
    public static async Task<string?> PickFolder(Window owner, string title)
    {
        IStorageProvider provider = owner.StorageProvider;
        // Only the first folder is used; null when nothing is picked.
        var folder = (await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
        })).FirstOrDefault();
        return folder?.TryGetLocalPath();
    }
}

/// <summary>SKBitmap -> Avalonia Bitmap (PNG w pamięci).</summary>
public static class UiImage
{
    /// <summary>
    /// The Bitmap is built from the stream before the stream and data are disposed.
    /// </summary>
    public static global::Avalonia.Media.Imaging.Bitmap From(SKBitmap bitmap)
    {
        using SKData data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = data.AsStream();
        return new global::Avalonia.Media.Imaging.Bitmap(stream);
    }
}
