using Pungent_Palettes.Services;
using Xunit;

namespace Pungent_Palettes.Tests;

// One class, so its tests run one after another on the one prefs.json.
public class PrefsServiceTests
{
    /// <summary>
    /// Tests use the real per-user prefs file, not a temporary copy.
    /// </summary>
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pungent_Palettes", "prefs.json");

    [Fact]
    public void SaveThenLoadKeepsEverySetting()
    {
        PrefsService.Save(new AppPreferences
        {
            ShowTutorialOnStartup = false, AlwaysOnTop = true, PalettesGeneratedCount = 200, LastDonationPromptAt = 200
        });

        var loaded = PrefsService.Load();
        Assert.False(loaded.ShowTutorialOnStartup);
        Assert.True(loaded.AlwaysOnTop);
        Assert.Equal(200, loaded.PalettesGeneratedCount);
        Assert.Equal(200, loaded.LastDonationPromptAt);
    }

    [Fact]
    public void MalformedFileFallsBackToDefaults()
    {
        // On a fresh machine the folder may not exist yet, so create it first.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, "{ not json");

        // Unparseable JSON must load as defaults: tutorial on, not on top, count zero.
        var loaded = PrefsService.Load();
        Assert.True(loaded.ShowTutorialOnStartup);
        Assert.False(loaded.AlwaysOnTop);
        Assert.Equal(0, loaded.PalettesGeneratedCount);
    }
}
