using System.Diagnostics;
using Xunit;

// The plugins keep static state and Harmony patches for the life of the process, so they are loaded
// once and the tests drive them one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A game folder holding the built plugins, loaded once through the start's own code.</summary>
static class Host
{
    private static readonly StringWriter output = new();
    public static readonly string Plugins;

    static Host()
    {
        string game = NewGame();
        Plugins = Path.Combine(game, "BepInEx", "plugins");
        Config(game, "com.welreto.styleannouncer", "[1. Geral]\nPlay on Downrank = true\nPlay Alphabetical = true\nVolume = 0.5\n");
        string sections = "Hurt Kill Nailgun Parry LevelStart Respawn V2Escape EnemyTaunt Death LowHealth BossKill Slam Whiplash Coin MultiKill";
        Config(game, "com.v1voice.mod", string.Concat(sections.Split(' ').Select(s =>
            $"[{s}]\nChance = 1\nExclusiveChance = 1\nCooldownSeconds = 1\nSceneContains = arena\n")));
        foreach (string file in ("sounds/C.wav sounds/C.wave sounds/downrank-D.wav sounds/ss.wav boss/boss.wav boss/v2/v2.wav " +
            "enemytaunt/default/taunt.wav enemytaunt/filth/filth.wav hurt kill multikill parry respawn levelstart v2escape " +
            "knuckleblaster nailgun coin death lowhp slam").Split(' '))
        {
            Wav(Path.Combine(Plugins, file.StartsWith("sounds") ? file : "voices/" + (file.Contains('/') ? file : file + "/" + file + ".wav")));
        }
        File.WriteAllText(Directory.CreateDirectory(Path.Combine(Plugins, "voices/boss/minotaur")).FullName + "/bad.wav", "not audio");
        Console.SetOut(output);
        StandInGame.Load(game);
    }

    /// <summary>Types the events into the game; returns what it printed meanwhile.</summary>
    public static string Run(params string[] events)
    {
        output.GetStringBuilder().Clear();
        foreach (string e in events) StandInGame.Handle(e);
        return output.ToString();
    }

    /// <summary>How many times the file was played.</summary>
    public static int Plays(string log, string file) =>
        log.Split('\n').Count(l => l.StartsWith("[Audio]") && l.Contains(": " + file + " ("));

    /// <summary>A new game folder with the built plugins in BepInEx/plugins.</summary>
    public static string NewGame()
    {
        string game = Directory.CreateTempSubdirectory("plugins-test").FullName;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(game, true);
        string plugins = Directory.CreateDirectory(Path.Combine(game, "BepInEx", "plugins")).FullName;
        foreach (string dll in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "../../../../game/BepInEx/plugins"), "*.dll"))
            File.Copy(dll, Path.Combine(plugins, Path.GetFileName(dll)));
        return game;
    }

    public static void Config(string game, string guid, string text)
    {
        Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(game, "BepInEx", "config", guid + ".cfg"), text);
    }

    /// <summary>A silent 8 kHz, 8-bit mono WAV file of a tenth of a second.</summary>
    public static void Wav(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using BinaryWriter w = new(File.Create(path));
        w.Write("RIFF"u8);
        w.Write(36 + 800);
        w.Write("WAVEfmt "u8);
        w.Write(16);
        w.Write((short)1);
        w.Write((short)1);
        w.Write(8000);
        w.Write(8000);
        w.Write((short)1);
        w.Write((short)8);
        w.Write("data"u8);
        w.Write(800);
        w.Write(new byte[800]);
    }

    /// <summary>Runs the start as a process on the game folder with the typed input.</summary>
    public static string Start(string game, string input)
    {
        ProcessStartInfo info = new("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Game.dll"));
        info.ArgumentList.Add(game);
        using Process process = Process.Start(info)!;
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        string log = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return log;
    }

    /// <summary>The start's output on a new game folder holding only the plugins.</summary>
    public static readonly Lazy<(string Game, string Log)> FirstStart = new(() =>
    {
        string game = NewGame();
        return (game, Start(game, ""));
    });
}
