/*
 * Builds and shows a modal, localized message box in code. Show and Confirm both go through
 * Create, which picks the flow direction from the normalized language and adds a message row plus
 * a right-aligned button row. Show discards the result, and Confirm reduces it to a bool.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Peldevik.Timing;

internal static class LocalizedDialog
{
    public static void Show(string message, string title, string language,
        Window? owner = null)
    {
        // The dialog's result is ignored, so closing the window or pressing the button has the
        // same effect.
        Create(message, title, language, false, owner, null).ShowDialog();
    }

    public static bool Confirm(string message, string title, string language,
        Window? owner = null, string? acceptLabel = null)
    {
        // ShowDialog yields null when the window is closed without a button, and that counts as
        // declining.
        return Create(message, title, language, true, owner, acceptLabel)
            .ShowDialog() ?? false;
    }

    private static Window Create(string message, string title, string language,
        bool confirm, Window? owner, string? acceptLabel)
    {
        // Normalizing first means the flow direction and the button captions use the same catalog
        // entry.
        language = LanguageCatalog.Normalize(language);
        var dialog = new Window {
            Title = title,
            Icon = Application.Current?.MainWindow?.Icon,
            Width = 620,
            MinWidth = 420,
            SizeToContent = SizeToContent.Height,
            MaxHeight = 720,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Background = new SolidColorBrush(Color.FromRgb(238, 241, 244)),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 14,
            FlowDirection = LanguageCatalog.Get(language).IsRightToLeft
                ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
        };
        // Without an explicit owner, the dialog attaches to whichever application window is
        // active, if any.
        dialog.Owner = owner
            ?? Application.Current?.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive);

        var root = new Grid { Margin = new Thickness(24) };
        // The message row takes the remaining height, and the Auto row keeps the buttons at their
        // natural size below it.
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var text = new TextBlock {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 15,
            LineHeight = 22,
            MaxWidth = 820,
            Margin = new Thickness(0, 0, 0, 24)
        };
        root.Children.Add(text);

        var actions = new StackPanel {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // Cancel is added before accept, so in left-to-right layouts the accent button ends up
        // rightmost.
        if (confirm) {
            var cancel = Button(Localization.T("Annuler", language), false);
            cancel.IsCancel = true;
            cancel.Click += (_, _) => dialog.DialogResult = false;
            actions.Children.Add(cancel);
        }
        // A null, empty or whitespace label falls back to the localized "OK".
        var accept = Button(string.IsNullOrWhiteSpace(acceptLabel)
            ? Localization.T("OK", language) : acceptLabel, true);
        accept.IsDefault = true;
        accept.Click += (_, _) => dialog.DialogResult = true;
        actions.Children.Add(accept);
        Grid.SetRow(actions, 1);
        root.Children.Add(actions);
        dialog.Content = root;
        return dialog;
    }

    /// <summary>
    /// Accent buttons get an orange background with white text; the others are grey with dark text.
    /// </summary>
    private static Button Button(string text, bool accent) => new() {
        Content = text,
        MinWidth = 105,
        Padding = new Thickness(16, 9, 16, 9),
        Margin = new Thickness(6, 0, 0, 0),
        Background = new SolidColorBrush(accent
            ? Color.FromRgb(240, 75, 36) : Color.FromRgb(215, 221, 227)),
        Foreground = new SolidColorBrush(accent
            ? Colors.White : Color.FromRgb(16, 24, 32))
    };
}
