/*
 * Shows the CP roster as editable text, one nick per line. On Save it parses the text back into a
 * list, stores it in Members and closes with true. Cancel or Escape closes with false and leaves
 * Members untouched. The caller must check the dialog result before reading Members.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace RallaLia;

/// <summary>Ręczna edycja rosteru party CP: jeden nick w wierszu.</summary>
public sealed class EditCpRosterWindow : Window
{
    /// <summary>
    /// Stays an empty list unless Save was clicked.
    /// </summary>
    public IReadOnlyList<string> Members { get; private set; } = [];

    public EditCpRosterWindow(IReadOnlyList<string> nicks)
    {
        Title = "Edytuj party CP";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var box = new TextBox
        {
            Text = string.Join("\n", nicks),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            VerticalContentAlignment = VerticalAlignment.Top,
            Height = 320,
        };
        var save = new Button { Content = "Zapisz", MinWidth = 110, Classes = { "primary" } };
        var cancel = new Button { Content = "Anuluj", MinWidth = 100, IsCancel = true };
        save.Click += (_, _) =>
        {
            // The text is split on '\n' only, and Trim also strips the '\r' of Windows line ends.
            // Blank lines drop out, so "Ralla\r\n\r\nLia" gives [Ralla, Lia]. Duplicates and
            // casing are kept as typed.
            Members = (box.Text ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            Close(true);
        };
        cancel.Click += (_, _) => Close(false);

        Content = new StackPanel
        {
            Margin = new Thickness(12),
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = "Nicki party CP — jeden w wierszu" },
                box,
                new TextBlock { Text = "Plik: " + PartyRoster.FilePath, Classes = { "muted" }, TextWrapping = TextWrapping.Wrap },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Margin = new Thickness(0, 10, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { save, cancel },
                },
            },
        };
    }
}
