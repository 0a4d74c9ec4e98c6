using System;
using System.Collections.Generic;
using System.Linq;
using DVDTamer.Core.Menus;

namespace DVDTamer.UI.ViewModels;

/// <summary>
/// One selectable menu export level. <c>Label</c> is the display text
/// shown by the ComboBox.
/// </summary>
public sealed record MenuLevelChoice(MenuExportLevel Level, string Label)
{
    /// <summary>
    /// Built once, in the order MenuExportLevels.Choices yields, with each label taken from
    /// MenuExportLevels.Choice; For relies on every normalized level appearing here.
    /// </summary>
    public static IReadOnlyList<MenuLevelChoice> All { get; } =
        MenuExportLevels.Choices
            .Select(l => new MenuLevelChoice(l, MenuExportLevels.Choice(l)))
            .ToList();

    /// <summary>
    /// Found by VALUE, never by list index,
    /// so the options list can be reordered or extended freely.
    /// </summary>
    public static MenuLevelChoice For(MenuExportLevel l)
        => All.First(c => c.Level == MenuExportLevels.Normalize(l));

    /// <summary>
    /// ToString returns Label so a ComboBox without a display template still shows readable text.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>One naming preset, shaped for ComboBox bindings
/// (displayed by Name) and identified by Id.</summary>
public sealed record NamingPresetItem(string Id, string Name, string Description)
{
    /// <summary>
    /// ToString returns Name for the same ComboBox display reason.
    /// </summary>
    public override string ToString() => Name;
}
