/*
 * Drives the StyleAnnouncer plugin through Host command scripts and checks the config file it
 * writes and the [Audio] lines printed for each played clip. Most tests load a scene, wait, and
 * then change rank. Each test reads only the log text that its own Run returns, so each assert
 * covers just that step's output.
 */
using Xunit;

public class StyleAnnouncerTests
{
    /// <summary>
    /// Matches the prefix that AudioSource.Print writes, "[Audio] " plus the source's name and a
    /// colon, for the source named StyleAnnouncerSoundPlayer.
    /// </summary>
    private const string Player = "[Audio] StyleAnnouncerSoundPlayer: ";

    [Fact]
    public void Load_WritesTheConfigMakesTheSoundsFolderAndAnnouncesItself()
    {
        var (game, log) = Host.FirstStart.Value;
        string config = File.ReadAllText(Path.Combine(game, "BepInEx/config/com.welreto.styleannouncer.cfg"));
        Assert.Contains("[1. Geral]", config);
        // Write prints bools as lowercase true or false and numbers in invariant culture, so a
        // volume of 1 reads back as "Volume = 1".
        foreach (string key in new[] { "Enable Rank Sounds = true", "Play on Downrank = false", "Play Alphabetical = false", "Volume = 1" })
            Assert.Contains(key, config);
        Assert.Contains("[Warning:StyleAnnouncer] 'sounds' folder created.", log);
        Assert.True(Directory.Exists(Path.Combine(game, "BepInEx/plugins/sounds")));
        Assert.Contains("StyleAnnouncer by welreto & Gemini has been loaded!", log);
    }

    [Fact]
    public void RankUp_PlaysTheNewRanksFilesInTurnAtTheVolume()
    {
        Host.Run("scene rankup", "wait 0.5");
        // Each round moves up and then down and keeps the first played line, so a first and third
        // line that match and a second that differs show two rank C files taken in turn.
        string[] plays = Enumerable.Range(0, 3).Select(_ => Host.Run("rank up", "rank down").Split('\n').First(l => l.StartsWith(Player))).ToArray();
        Assert.All(plays, p => Assert.Matches(@"^\[Audio\] StyleAnnouncerSoundPlayer: C\.wave? \(0\.10 s, volume 0\.50\)$", p));
        Assert.NotEqual(plays[0], plays[1]);
        Assert.Equal(plays[0], plays[2]);
    }

    [Fact]
    public void RankUp_WithoutAFileOfThatExactName_PlaysNothing()
    {
        Host.Run("scene ranknames", "wait 0.5", "rank up");
        // B, A, S have no file and SS has only ss.wav.
        string log = Host.Run("rank up", "rank up", "rank up", "rank up");
        Assert.DoesNotContain(Player, log);
    }

    [Fact]
    public void RankDown_PlaysTheDownrankFileUnlessTheRankIsTheLastAnnounced()
    {
        Host.Run("scene rankdown", "wait 0.5", "rank up");
        Assert.Contains(Player + "downrank-D.wav", Host.Run("rank down"));
        // At D the rank stays D, the rank just announced.
        Assert.DoesNotContain(Player, Host.Run("rank down"));
    }

    [Fact]
    public void Switch_Off_PlaysNothing()
    {
        string game = Host.NewGame();
        // The file already says false before the plugin binds, so Bind keeps false, and its
        // rewrite of the file still holds false afterwards.
        Host.Config(game, "com.welreto.styleannouncer", "[1. Geral]\nEnable Rank Sounds = false\n");
        Host.Wav(Path.Combine(game, "BepInEx/plugins/sounds/C.wav"));
        string log = Host.Start(game, "scene level\nrank up\n");
        Assert.Contains("StyleAnnouncer by welreto & Gemini has been loaded!", log);
        Assert.DoesNotContain("[Audio]", log);
        Assert.Contains("Enable Rank Sounds = false", File.ReadAllText(Path.Combine(game, "BepInEx/config/com.welreto.styleannouncer.cfg")));
    }

    [Fact]
    public void SceneReload_GivesTheNewHudAPlayer()
    {
        Assert.Contains(Player, Host.Run("scene reload1", "wait 0.5", "rank up"));
        Assert.Contains(Player, Host.Run("scene reload2", "wait 0.5", "rank up"));
    }
}
