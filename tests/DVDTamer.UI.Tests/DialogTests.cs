/*
 * Opens each of the program's dialogs through the main view model and the dialogs' own static
 * calls, answering every one on the headless UI thread. Each call is started without being
 * awaited. The test then waits for the dialog to appear among the owner's owned windows, checks
 * that it shows an expected text, presses a button by its label, and awaits the call. A bare
 * window is made the main window by writing Application's private lifetime field through
 * reflection. The finally block shuts down the view model, deletes the files written, clears that
 * field and closes the owner.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using DVDTamer.Core.Ripping;
using DVDTamer.UI.Dialogs;
using DVDTamer.UI.ViewModels;

namespace DVDTamer.UI.Tests;

[Collection("Avalonia")]
public class DialogTests
{
    [Fact]
    public void DestinationWelcomeAboutPresetImportAndToolDialogsOpenFromTheProgramAndDoTheirJob() => Ui.Run(async () =>
    {
        // The dialogs need the program's main window as their owner; the test session starts with no desktop lifetime.
        var owner = new Window();
        // The null-forgiving operator means the test throws at once if Application has no private
        // field by this name.
        var lifetime = typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!;
        lifetime.SetValue(Application.Current, new ClassicDesktopStyleApplicationLifetime { MainWindow = owner });
        owner.Show();
        // XDG_CONFIG_HOME is set to the run's temp folder by Ui.KeepSettingsAway, so this preset
        // file never lands in a real user's config.
        var presets = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "ghb", "presets.json");
        var vm = new MainWindowViewModel();
        var folder = Directory.CreateTempSubdirectory("dvdtamer-dest-").FullName;
        try
        {
            // A newly opened disc asks where it goes; OK hands the typed folder to the disc.
            var load = vm.LoadDiscAsync(TestDisc.Root);
            var destination = await OpenedAsync<DestinationDialog>(owner, "Where should");
            // The first text box in the dialog is taken to be the folder field.
            destination.GetLogicalDescendants().OfType<TextBox>().First().Text = folder;
            Press(destination, "OK");
            await load;
            // The typed folder becomes the output root of the first disc group in the queue.
            Assert.Equal(folder, vm.QueueGroups[0].OutputRoot);

            var about = vm.ShowAboutCommand.ExecuteAsync(null);
            Press(await OpenedAsync<AboutWindow>(owner, "Built with"), "OK");
            await about;
            var welcome = vm.ShowWelcomeCommand.ExecuteAsync("2");
            Press(await OpenedAsync<WelcomeWizard>(owner, "Naming power-ups"), "Skip the tour");
            await welcome;
            // HandBrake's own preset file is found and its presets join the output choices.
            Directory.CreateDirectory(Path.GetDirectoryName(presets)!);
            // One folder, "Web", holds one child preset, so the import reports exactly one preset.
            File.WriteAllText(presets, """{"PresetList":[{"Folder":true,"PresetName":"Web","ChildrenArray":[{"PresetName":"Fast 480p","FileFormat":"av_mkv","Type":1}]}]}""");
            await vm.ImportHandBrakePresetsCommand.ExecuteAsync(null);
            Assert.StartsWith("Imported 1 HandBrake presets", vm.Status);
            // OutputFormats.ForPreset turns the preset name into the key that the output choices
            // use.
            Assert.Contains(vm.OutputChoices, o => o.Key == OutputFormats.ForPreset("Fast 480p"));

            // A missing tool's dialogs close with true once the tool (installed here) is found again.
            var install = LinuxInstallDialog.RequireHandBrakeAsync(owner);
            Press(await OpenedAsync<LinuxInstallDialog>(owner, "sudo apt install handbrake-cli"), "Check again");
            Assert.True(await install);
            var missing = ToolMissingDialog.ShowAsync(owner, "ffmpeg", "The built-in MP4 output needs ffmpeg, which wasn't found.");
            Press(await OpenedAsync<ToolMissingDialog>(owner, "ffmpeg needed"), "I've installed it");
            Assert.True(await missing);
        }
        finally
        {
            vm.Shutdown();
            File.Delete(presets);
            Directory.Delete(folder);
            File.Delete(HandBrakePresets.ImportedFile);
            // Put back to null so the next test starts, as this one did, with no desktop lifetime.
            lifetime.SetValue(Application.Current, null);
            owner.Close();
        }
    });

    /// <summary>Waits for the owner's dialog of that type and checks it shows the text.</summary>
    static async Task<T> OpenedAsync<T>(Window owner, string text) where T : Window
    {
        // Polls every 50 ms for up to 20 seconds; Assert.Single then fails if no dialog, or more
        // than one, of that type is open.
        for (var end = DateTime.UtcNow.AddSeconds(20); !owner.OwnedWindows.OfType<T>().Any() && DateTime.UtcNow < end;) await Task.Delay(50);
        var dialog = Assert.Single(owner.OwnedWindows.OfType<T>());
        // Only TextBlock and TextBox texts are collected; other controls give null, which the
        // check below skips.
        var texts = dialog.GetLogicalDescendants().Select(c => c switch { TextBlock b => b.Text, TextBox b => b.Text, _ => null });
        Assert.Contains(texts, t => t?.Contains(text) == true);
        return dialog;
    }

    /// <summary>
    /// Raises the Click event itself, so the button's click handlers run as they would for a real
    /// press. Single fails if the label is missing or appears on two buttons.
    /// </summary>
    static void Press(Window dialog, string label) =>
        dialog.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, label)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
}
