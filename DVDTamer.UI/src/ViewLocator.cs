using Avalonia.Controls;
using Avalonia.Controls.Templates;
using DVDTamer.UI.ViewModels;

namespace DVDTamer.UI;

/// <summary>
/// Finds the view for a view model by name (…ViewModels.XViewModel → …Views.XView), so a view model
/// placed as content shows its view without a template per type.
/// </summary>
public class ViewLocator : IDataTemplate
{
    /// <summary>Builds the matching view, or a "Not Found" line naming the view it looked for.</summary>
    public Control? Build(object? data)
    {
        if (data is null) return null;
        var name = data.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = Type.GetType(name);
        if (type is not null) return (Control)Activator.CreateInstance(type)!;
        return new TextBlock { Text = "Not Found: " + name };
    }

    /// <summary>Only view models take part, so other content keeps its own templates.</summary>
    public bool Match(object? data) => data is ViewModelBase;
}
