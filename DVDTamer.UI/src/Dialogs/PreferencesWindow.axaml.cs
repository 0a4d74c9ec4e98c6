/*
 * Code-behind for an Avalonia window; its constructor builds the XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DVDTamer.UI.Dialogs;

public partial class PreferencesWindow : Window
{
    public PreferencesWindow()
    {
        InitializeComponent();
    }
}
