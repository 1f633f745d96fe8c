// The start: a console program standing in for the game with BepInEx inside. It loads the game's
// classes (Assembly-CSharp), then every plugin under <game folder>/BepInEx/plugins through the
// BepInEx stand-in's chainloader, then runs one game event a line from standard input, each in a
// frame of its own.
using System;
using System.Globalization;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

public static class StandInGame
{
    private static StyleHUD hud;
    private static NewMovement v1;
    private static Punch arm;
    private static HookArm whiplash;
    private static V2 v2;

    public static void Main(string[] args)
    {
        Load(args.Length > 0 ? args[0] : "game");
        string line;
        while ((line = Console.ReadLine()) != null) Handle(line);
    }

    public static void Load(string gameFolder)
    {
        AppDomain.CurrentDomain.Load("Assembly-CSharp");
        Chainloader.Start(gameFolder);
    }

    /// <summary>
    /// Runs one typed event, then one frame ("wait" runs its own frames). An unknown or malformed
    /// event, or one with nothing in the scene to act on, prints one line on standard error.
    /// </summary>
    public static void Handle(string line)
    {
        string[] words = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        string arg = words.Length > 1 ? words[1].Trim() : "";
        try
        {
            switch (words[0] == "rank" || words[0] == "v2" ? (words[0] + " " + arg).Trim() : words[0])
            {
                case "scene": LoadScene(Named(arg)); break;
                case "rank up": Present(hud).AscendRank(); break;
                case "rank down": Present(hud).DescendRank(); break;
                case "hurt": Present(v1).GetHurt(int.Parse(arg, CultureInfo.InvariantCulture)); break;
                case "respawn": Present(v1).Respawn(); break;
                case "slam": Present(v1).Slam(); break;
                case "whiplash": Present(whiplash).Throw(); break;
                case "kill":
                    EnemyIdentifier enemy = Spawn<EnemyIdentifier>(Named(arg));
                    enemy.enemyType = arg;
                    enemy.Death();
                    break;
                case "parry": Present(arm).ParryProjectile(new GameObject(Named(arg))); break;
                case "coin": Spawn<Coin>("Coin"); break;
                case "nailgun": Spawn<Nailgun>("Nailgun"); break;
                case "knuckleblaster": InHand<Punch>("Arm").type = FistType.Heavy; break;
                case "pickup": Spawn<ItemPickUp>(Named(arg)).PickUp(); break;
                case "v2": v2 = Spawn<V2>("V2"); break;
                case "v2 escape": Present(v2).Escape(); break;
                case "subtitle":
                    SubtitleController subtitles = Object.FindObjectOfType(typeof(SubtitleController)) as SubtitleController;
                    (subtitles ?? Spawn<SubtitleController>("Subtitles")).DisplaySubtitle(Named(arg));
                    break;
                case "press": StandInEngine.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), arg, true)); break;
                case "wait":
                    double frames = Math.Ceiling(double.Parse(arg, CultureInfo.InvariantCulture) / StandInEngine.FrameSeconds);
                    for (int i = 0; i < frames; i++) StandInEngine.RunFrame();
                    return;
                default:
                    Console.Error.WriteLine("Unknown event: " + line);
                    return;
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("Event '" + line + "' failed: " + e.Message);
        }
        StandInEngine.RunFrame();
    }

    // Every scene has a main camera; one whose name does not contain "menu" also holds the style
    // HUD and V1 with its arm and whiplash arm.
    private static void LoadScene(string name)
    {
        SceneManager.LoadScene(name, LoadSceneMode.Single);
        Spawn<Camera>("Main Camera");
        if (name.ToLowerInvariant().Contains("menu")) return;
        hud = Spawn<StyleHUD>("StyleHUD");
        v1 = Spawn<NewMovement>("V1");
        arm = InHand<Punch>("Arm");
        whiplash = InHand<HookArm>("Whiplash");
    }

    private static T Spawn<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

    private static T InHand<T>(string name) where T : Component
    {
        T part = Spawn<T>(name);
        part.transform.SetParent(Present(v1).transform);
        return part;
    }

    private static T Present<T>(T obj) where T : Object =>
        obj != null ? obj : throw new InvalidOperationException("no " + typeof(T).Name + " in this scene");

    private static string Named(string arg) => arg.Length > 0 ? arg : throw new FormatException("a name is missing");
}
