/*
 * Builds the visual block for one queued disc: a header with a marker strip, the disc name and
 * output folder, Remove and Change buttons, and then either an empty-queue hint or the disc's
 * items. Data bindings resolve against the block's inherited DataContext, which is the disc. The
 * two buttons instead take their commands from the enclosing Window's DataContext and pass the
 * disc as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using DVDTamer.UI.ViewModels;
using System;

namespace DVDTamer.UI.Views;

public partial class MainWindow : Window
{
        /// <summary>
        /// Each call returns a fresh tree with no DataContext set, so the caller or the items host
        /// must supply the disc object for the bindings to resolve.
        /// </summary>
        private static Control BuildQueueDiscBlock()
        {
            var discPanel = new StackPanel
            {
                Spacing = 2,
                Margin = new Thickness(0, 0, 0, 12)
            };

            var header = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF161616),
                CornerRadius = new CornerRadius(4, 4, 4, 4),
                Padding = new Thickness(8, 5, 8, 5),
                BorderThickness = new Thickness(3, 0, 0, 0)
            };
            // The left edge is three pixels wide and its colour comes from IsCurrent through
            // the converter, so only the current disc is marked.
            header.Bind(Border.BorderBrushProperty, new Binding("IsCurrent")
            {
                Converter = ViewModels.Brushes.CurrentDisc
            });
            discPanel.Children.Add(header);

            var headerDock = new DockPanel();
            header.Child = headerDock;

            var removeButton = new Button
            {
                Content = "✕"
            };
            // Remove is docked right before Change, so it sits at the far right with Change just
            // to its left.
            DockPanel.SetDock(removeButton, Dock.Right);
            removeButton.Classes.Add("link");
            ToolTip.SetTip(removeButton, "Remove this disc and its items");
            // FindAncestor walks up to the Window, so the command comes from the window's view
            // model rather than the disc; outside a Window the binding finds no command.
            removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveDiscCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            });
            // A path-less Binding passes the DataContext itself, the disc, so the shared window
            // command knows which disc to act on.
            removeButton.Bind(Button.CommandParameterProperty, new Binding());
            headerDock.Children.Add(removeButton);

            var changeButton = new Button
            {
                Content = "Change..."
            };
            DockPanel.SetDock(changeButton, Dock.Right);
            changeButton.Classes.Add("link");
            ToolTip.SetTip(changeButton, "Change where this disc's files go");
            changeButton.Bind(Button.CommandProperty, new Binding("DataContext.ChangeDestinationCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            });
            changeButton.Bind(Button.CommandParameterProperty, new Binding());
            headerDock.Children.Add(changeButton);

            var titlePanel = new StackPanel();
            // The title panel is added after both docked buttons, so the DockPanel's default
            // last-child fill gives it the leftover width, and long names trim with an ellipsis
            // instead of pushing the buttons out.
            headerDock.Children.Add(titlePanel);

            var titleText = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            titleText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            titlePanel.Children.Add(titleText);

            var outputText = new TextBlock
            {
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap
            };
            outputText.Bind(TextBlock.TextProperty, new Binding("OutputFolderDisplay"));
            outputText.Classes.Add("dim");
            // The tooltip shows OutputRoot while the visible text shows OutputFolderDisplay.
            outputText.Bind(ToolTip.TipProperty, new Binding("OutputRoot"));
            titlePanel.Children.Add(outputText);

            var emptyText = new TextBlock
            {
                Margin = new Thickness(9, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                Text = "Empty. Click items on the menu, or Queue Likely Items."
            };
            emptyText.Classes.Add("dim");
            // The "!" prefix negates HasItems, so the hint shows only while the disc has no items.
            emptyText.Bind(Visual.IsVisibleProperty, new Binding("!HasItems"));
            discPanel.Children.Add(emptyText);

            var itemsList = new ItemsControl
            {
                Margin = new Thickness(6, 2, 0, 0),
                ItemTemplate = BuildJobTemplate()
            };
            // Items supplies the rows, and each one is rendered through the job template.
            itemsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
            discPanel.Children.Add(itemsList);

            return discPanel;
        }
}
