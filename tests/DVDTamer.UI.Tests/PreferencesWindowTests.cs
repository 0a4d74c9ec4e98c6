/*
 * Gives every field in PreferencesWindow a new value through its controls and saves with the
 * window's Save button. It then reloads SettingsService from the file and opens a second window.
 * The values in the second window's controls are compared, in logical-tree order, with those in
 * the first. The comparison relies on both windows building the same controls in the same order.
 */
using Avalonia.Controls;
using Avalonia.LogicalTree;
using DVDTamer.Core.Services;
using DVDTamer.UI.Dialogs;
using DVDTamer.UI.ViewModels;

namespace DVDTamer.UI.Tests;

[Collection("Avalonia")]
public class PreferencesWindowTests
{
    [Fact]
    public void EveryFieldTypedInTheWindowIsSavedAndReadBack() => Ui.Run(() =>
    {
        using var errors = new BindingErrors();
        var first = Open();
        // Every text box and check box gets a new value through the window itself; of the
        // pickers, the menu level and the OCR engine (the naming preset follows the templates).
        var boxes = first.GetLogicalDescendants().OfType<TextBox>().ToList();
        // Appending v and the box's index gives each box a changed value that differs from every
        // other box's, even when the box started empty.
        for (int i = 0; i < boxes.Count; i++) boxes[i].Text = (boxes[i].Text ?? "") + $"v{i}";
        var checks = first.GetLogicalDescendants().OfType<CheckBox>().ToList();
        // Inverts each check box; an unset (null) box becomes ticked.
        foreach (var check in checks) check.IsChecked = check.IsChecked != true;
        var pickers = Pickers(first);
        // Mirrors the selection within the list; with three items, index 0 becomes index 2.
        foreach (var picker in pickers) picker.SelectedIndex = picker.ItemCount - 1 - picker.SelectedIndex;
        var typed = boxes.Select(b => b.Text).ToList();
        var ticked = checks.Select(c => c.IsChecked).ToList();
        var picked = pickers.Select(p => p.SelectedItem).ToList();

        first.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, "Save")).Command!.Execute(null);
        // Rereads the file, so the second window shows what was saved rather than values still
        // held in memory.
        SettingsService.Load();
        var again = Open();

        Assert.Equal(typed, again.GetLogicalDescendants().OfType<TextBox>().Select(b => b.Text));
        Assert.Equal(ticked, again.GetLogicalDescendants().OfType<CheckBox>().Select(c => c.IsChecked));
        Assert.Equal(picked, Pickers(again).Select(p => p.SelectedItem));
        Assert.Empty(errors.Seen);
    });

    static PreferencesWindow Open()
    {
        var window = new PreferencesWindow { DataContext = new PreferencesViewModel() };
        window.Show();
        return window;
    }

    /// <summary>
    /// Pickers whose items are naming presets are left out, because their choice follows the
    /// templates.
    /// </summary>
    static List<ComboBox> Pickers(Window window) =>
        window.GetLogicalDescendants().OfType<ComboBox>().Where(c => c.ItemsSource is not IEnumerable<NamingPresetItem>).ToList();
}
