/*
 * Builds a modal, dark-styled window with a title, a scrollable selectable message and a
 * right-aligned row of buttons, then reports which button closed it. With a single choice, the
 * dialog closes with true for that choice or false for Cancel. With several choices, it closes
 * with the chosen index, or null for Cancel. The static entry points choose the constructor and
 * the result type to read back.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DVDTamer.UI.Dialogs;

/// <summary>
/// A styled dialog with simple choices: a｜b｜c or OK/cancel.
/// </summary>
public sealed class MessageDialog : Window
{
    /// <summary>
    /// Wraps okText as a one-element choice array, so the bool results for single-choice dialogs
    /// apply.
    /// </summary>
    private MessageDialog(string title, string message, string okText, string? cancelText) : this(title, message, new[] { okText }, cancelText) { }

    private MessageDialog(string title, string message, string[] choices, string? cancelText)
    {
        Title = title;
        Width = 560;
        // The height follows the content up to 700, and the message's ScrollViewer stops at 520 so
        // the buttons stay visible.
        SizeToContent = SizeToContent.Height;
        MaxHeight = 700;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.Parse("#141414"));

        StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 10 };
        if (cancelText is not null)
        {
            Button cancel = new() { Content = cancelText, Padding = new Thickness(14, 6), IsCancel = true };
            // With one choice, Cancel closes with false, which ConfirmAsync reads as a bool. With
            // several choices it closes with null, which ChooseAsync's int? cast keeps as null.
            cancel.Click += (_, _) => Close(choices.Length == 1 ? false : null);
            buttons.Children.Add(cancel);
        }
        // Because the loop runs backwards, choice 0 ends up rightmost. For example, a,b,c appear
        // as Cancel, c, b, a.
        for (int index = choices.Length - 1; index >= 0; index--)
        {
            // A per-iteration copy keeps each handler from seeing the shared loop variable's final
            // value of -1.
            int i = index;
            Button button = new() { Content = choices[index], Padding = new Thickness(14, 6) };
            // Only the first choice gets the accent colour and becomes the default that Enter
            // activates.
            if (index == 0)
            {
                button.Background = new SolidColorBrush(Color.Parse("#E50914"));
                button.Foreground = Brushes.White;
                button.IsDefault = true;
            }
            button.Click += (_, _) => Close(choices.Length == 1 ? true : i);
            buttons.Children.Add(button);
        }

        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 16,
            Children =
            {
                new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeight.Bold, Foreground = Brushes.White },
                new ScrollViewer
                {
                    MaxHeight = 520,
                    Content = new SelectableTextBlock
                    {
                        Text = message,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = new SolidColorBrush(Color.Parse("#DDDDDD"))
                    }
                },
                buttons
            }
        };
    }

    /// <summary>
    /// The bool result is discarded, so the returned task only signals that the dialog has closed.
    /// </summary>
    public static Task ShowAsync(Window owner, string title, string message)
        => new MessageDialog(title, message, "OK", null).ShowDialog<bool>(owner);

    public static Task<bool> ConfirmAsync(Window owner, string title, string message, string okText = "OK")
        => new MessageDialog(title, message, okText, "Cancel").ShowDialog<bool>(owner);

    /// <summary>The index of the chosen button, or null if cancelled.</summary>
    public static async Task<int?> ChooseAsync(Window owner, string title, string message, params string[] choices)
        => await new MessageDialog(title, message, choices, "Cancel").ShowDialog<object?>(owner) as int?;
}
