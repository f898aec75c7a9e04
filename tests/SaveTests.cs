/*
 * Checks where the plugin keeps its unlock data under each value of the isolated-save setting. The
 * first test starts the plugin inside the test process and reads the game's own save.dat. The
 * second test builds a fresh home directory holding a config and a regular save. It then runs the
 * example build as a separate dotnet process, with HOME and XDG_DATA_HOME pointed into that
 * directory. Finally it checks the child's log, the profile file the child wrote, and that the
 * regular save is left as it was.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using TelveNia;
using Xunit;

// The "UseIsolatedSave" setting: off in the process the tests share (no .cfg), on in another launch of the start (example/).
[Collection("game")]
public class SaveTests
{
    /// <summary>
    /// Both tests look for each of these ids as the exact text `"id": true`, including the space
    /// after the colon, in the JSON they read back.
    /// </summary>
    static readonly string[] Content = { "PersonalTimeZeroStep", "PersonalSpaceFourD", TimeWardrobe.Id, BloodRobe.Id, TimeRelics.Mend, TimeRelics.Leaky };

    [Fact]
    public void WithTheSettingOffTheGamesOwnSaveIsUsedAndGetsTheContentUnlocked()
    {
        Host.Start();
        Assert.Contains(ManualLogSource.Lines, l => l.Contains("Using the game's active save slot."));
        Assert.False(ModProfileManager.IsIsolated);
        Assert.Equal("save.dat", Path.GetFileName(GameDataManager.saveFilePath));
        string save = File.ReadAllText(GameDataManager.saveFilePath);
        Assert.All(Content, id => Assert.Contains('"' + id + "\": true", save));
        // The medal id must be absent from the save text altogether, not merely set to false.
        Assert.DoesNotContain(TimeMedal.Id, save);
    }

    [Fact]
    public void WithTheSettingOnAnotherLaunchKeepsItsDataInTheModProfileAndLeavesTheRegularSaveAlone()
    {
        // A GUID-named directory keeps each run's files apart. With XDG_DATA_HOME set to
        // home/share below, data is where the child's log reports the profile path.
        string home = Path.Combine(Path.GetTempPath(), "relic-launch-" + System.Guid.NewGuid()), data = Path.Combine(home, "share", "TelveNiaHost");
        Directory.CreateDirectory(Path.Combine(home, "BepInEx", "config")); Directory.CreateDirectory(data);
        // The config turns the setting on only for the child process; the test process itself has
        // no .cfg.
        File.WriteAllText(Path.Combine(home, "BepInEx", "config", TelveNiaPlugin.PluginId + ".cfg"), "[Saves]\nUseIsolatedSave = true\n");
        const string regular = "{\"skillDataDictionary\":{\"Fireball\":true}}";
        File.WriteAllText(Path.Combine(data, "save.dat"), regular);
        // The path climbs four directories from the test assembly to the example project's Debug
        // output, so the example must be built first. The assert that follows reports the full
        // path if it is missing.
        string start = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(SaveTests).Assembly.Location), "../../../../example/bin/Debug/net10.0/example.dll"));
        Assert.True(File.Exists(start), "the start is built with the solution: " + start);
        var run = new ProcessStartInfo("dotnet", "\"" + start + "\"") { WorkingDirectory = home, RedirectStandardOutput = true, UseShellExecute = false };
        run.Environment["HOME"] = home; run.Environment["XDG_DATA_HOME"] = Path.Combine(home, "share");
        using var launch = Process.Start(run);
        // Standard output is read to the end before WaitForExit, so a full pipe cannot stall the
        // child while the test waits on it.
        string log = launch.StandardOutput.ReadToEnd(); launch.WaitForExit();
        Assert.Contains("Using the mod profile at " + Path.Combine(data, "TelveNiaProfile.dat"), log);
        Assert.Contains("Registered time and space arcana", log);
        string profile = File.ReadAllText(Path.Combine(data, "TelveNiaProfile.dat"));
        Assert.All(Content, id => Assert.Contains('"' + id + "\": true", profile));
        // The regular save must still hold exactly the text written above, so the child wrote its
        // unlocks only into the profile.
        Assert.Equal(regular, File.ReadAllText(Path.Combine(data, "save.dat")));
    }
}
