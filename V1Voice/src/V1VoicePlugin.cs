/*
 * Plays voice clips from audio files in a "voices" folder beside the plugin DLL when game events
 * happen. Events arrive in two ways: Harmony patches on game methods found by name at startup, and
 * coroutines started in Awake that poll scene objects by reflection every 0.2–0.3 s and fire when
 * a value changes. Most triggers roll Random.value against a configured chance, then call
 * PlayWithCooldown, which applies a per-category cooldown, picks a random file and passes it to
 * Enqueue. Enqueue and LoadAndPlay share playToken, loading and the currentTemp* fields, so only
 * the newest request plays and unforced lines never cut into one already loading or playing. Enemy
 * taunts use a separate path with their own cooldown, and loaded clips and folder listings stay
 * cached until the reload key clears them.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

/// <summary>
/// BepInEx loads this class as a plugin; the GUID also names the config file that the Config.Bind
/// calls in Awake read and write.
/// </summary>
[BepInPlugin("com.v1voice.mod", "V1 Voice", "3.0.0")]
public class V1VoicePlugin : BaseUnityPlugin
{
    /// <summary>
    /// Set in Awake. The static Harmony handlers have no instance of their own and use it to start
    /// coroutines, and PlayWithCooldown refuses to play while it is null.
    /// </summary>
    private static V1VoicePlugin Instance;
    private static ManualLogSource Log;
    /// <summary>
    /// Root of all category folders, built from the plugin DLL's own location; each category name
    /// or per-enemy key becomes a subfolder of it.
    /// </summary>
    private static string VoicesPath;
    private static AudioSource source;
    /// <summary>
    /// Loaded clips keyed by full file path. LoadAndPlay and LoadAndSpawn fill it, CachedClipLength
    /// reads it, and the reload key empties it.
    /// </summary>
    private static Dictionary<string, AudioClip> cache = new Dictionary<string, AudioClip>();
    /// <summary>
    /// Incremented by every accepted Enqueue. A LoadAndPlay coroutine plays, and clears loading,
    /// only if its token still matches, so a newer request supersedes an older one that is still
    /// loading.
    /// </summary>
    private static int playToken;
    /// <summary>
    /// True from Enqueue until the newest LoadAndPlay finishes. While it is set, unforced requests
    /// are rejected.
    /// </summary>
    private static bool loading;
    private static ConfigEntry<float> volume;
    /// <summary>
    /// Each trigger skips when roll &gt; chance, with roll taken from Random.value in [0, 1], so a
    /// chance of 1 always passes. Each cooldown is a number of seconds compared against
    /// Time.unscaledTime.
    /// </summary>
    private static ConfigEntry<float> hurtChance, hurtCooldown;
    private static ConfigEntry<float> killChance, killCooldown;
    private static ConfigEntry<float> nailgunChance, nailgunCooldown;
    private static ConfigEntry<float> parryChance, parryCooldown;
    private static ConfigEntry<bool> parryOnlyShotgun;
    private static ConfigEntry<float> levelStartChance;
    private static ConfigEntry<float> respawnChance, respawnCooldown;
    private static ConfigEntry<float> v2EscapeChance;
    private static ConfigEntry<string> v2EscapeScene;
    private static ConfigEntry<float> tauntChance;
    private static ConfigEntry<float> tauntExclusiveChance;
    private static ConfigEntry<bool> tauntExclusiveEnabled;
    private static ConfigEntry<float> tauntExtraCooldown;
    private static ConfigEntry<float> deathChance;
    private static ConfigEntry<float> lowHpChance, lowHpThreshold, lowHpCooldown;
    private static ConfigEntry<float> bossKillChance;
    private static ConfigEntry<string> bossTypes;
    private static ConfigEntry<float> slamChance, slamCooldown;
    private static ConfigEntry<float> whiplashChance, whiplashCooldown;
    private static ConfigEntry<float> coinChance, coinCooldown;
    /// <summary>
    /// Number of kills and their time window; OnMultiKill compares recentKills against both on
    /// every counted kill.
    /// </summary>
    private static ConfigEntry<int> multiKillCount;
    private static ConfigEntry<float> multiKillWindow;
    private static ConfigEntry<float> multiKillChance, multiKillCooldown;
    private static ConfigEntry<KeyboardShortcut> reloadKey;
    /// <summary>
    /// Audio file arrays keyed by directory path, filled lazily by FilesIn. Files added to a folder
    /// after its first lookup stay invisible until the reload key clears this.
    /// </summary>
    private static Dictionary<string, string[]> fileLists = new Dictionary<string, string[]>();
    /// <summary>
    /// Category name mapped to the unscaled time of its last accepted play. It is written only when
    /// Enqueue accepts, so a rejected attempt does not start the cooldown.
    /// </summary>
    private static Dictionary<string, float> lastPlayed = new Dictionary<string, float>();
    /// <summary>
    /// Instance IDs of enemies that Post_kill has already counted.
    /// </summary>
    private static HashSet<int> killed = new HashSet<int>();
    /// <summary>
    /// Set on every scene load. KnuckleWatch's next pass then records the Punch objects already
    /// present without firing.
    /// </summary>
    private static bool knuckleBaseline;
    /// <summary>
    /// Instance IDs with a CheckKnucklePickup still pending, so repeated collision calls on one
    /// pickup start only one check.
    /// </summary>
    private static HashSet<int> pickupChecking = new HashSet<int>();
    /// <summary>
    /// Names already logged; these sets only keep the log from repeating and do not gate any
    /// trigger.
    /// </summary>
    private static HashSet<string> pickupSeen = new HashSet<string>();
    private static HashSet<string> v2Seen = new HashSet<string>();
    /// <summary>
    /// Unscaled timestamps of recent counted kills, pruned to the multi-kill window on each kill.
    /// </summary>
    private static List<float> recentKills = new List<float>();
    /// <summary>
    /// OnSceneLoaded arms this flag and LevelStartWatch consumes it. levelStartSince is the arming
    /// time used for the 60-second cutoff.
    /// </summary>
    private static bool levelStartPending;
    private static float levelStartSince;
    /// <summary>
    /// Name of the last Single-mode level scene. If the next level load has the same name, it is
    /// treated as a restart.
    /// </summary>
    private static string lastLevelScene;
    private const string TauntDir = "enemytaunt";
    /// <summary>
    /// Unscaled time before which Pre_taunt does nothing. It is shared by all enemies, so only one
    /// taunt plays at a time.
    /// </summary>
    private static float tauntNextAllowed;
    /// <summary>
    /// The object and source of the clip LoadAndPlay started last. Enqueue checks isPlaying on the
    /// source, and a forced request destroys the object to cut the clip off.
    /// </summary>
    private static GameObject currentTempGo;
    private static AudioSource currentTempSrc;

    void Awake()
    {
        // Assigned before any patch or coroutine is set up, because both reach the plugin through
        // this field.
        Instance = this;
        Log = Logger;
        // Hiding the object and marking it DontDestroyOnLoad keeps the plugin object, and the
        // coroutines started on it below, alive across scene loads for the whole session.
        gameObject.hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(gameObject);

        // Each Bind returns the value from the config file, or writes the given default and
        // description there when the key is absent.
        volume      = Config.Bind("General", "Volume", 1.0f,
                      "Voice volume (0.0 to 1.0).");
        hurtChance  = Config.Bind("Hurt", "Chance", 0.8f,
                      "Chance (0 to 1) for V1 to speak when taking damage. 0.8 = 80%.");
        hurtCooldown= Config.Bind("Hurt", "CooldownSeconds", 3.0f,
                      "Minimum time (s) between two hurt lines.");
        killChance  = Config.Bind("Kill", "Chance", 0.25f,
                      "Chance (0 to 1) for V1 to speak when killing an enemy. 0.25 = 25%.");
        killCooldown= Config.Bind("Kill", "CooldownSeconds", 3.0f,
                      "Minimum time (s) between two kill lines.");
        nailgunChance  = Config.Bind("Nailgun", "Chance", 0.15f,
                      "Chance (0 to 1) for V1 to speak when picking up a nailgun. 0.15 = 15%.");
        nailgunCooldown= Config.Bind("Nailgun", "CooldownSeconds", 30.0f,
                      "Minimum time (s) between two nailgun lines.");
        parryChance  = Config.Bind("Parry", "Chance", 0.5f,
                      "Chance (0 to 1) for V1 to speak when parrying a shotgun pellet.");
        parryCooldown= Config.Bind("Parry", "CooldownSeconds", 2.0f,
                      "Minimum time (s) between two parry lines.");
        parryOnlyShotgun = Config.Bind("Parry", "ShotgunOnly", true,
                      "true = shotgun pellets only; false = any parried projectile.");
        levelStartChance= Config.Bind("LevelStart", "Chance", 1.0f,
                      "Chance (0 to 1) for V1 to speak when entering a level. 1 = guaranteed.");
        respawnChance   = Config.Bind("Respawn", "Chance", 1.0f,
                      "Chance (0 to 1) for V1 to speak when respawning. 1 = guaranteed.");
        respawnCooldown = Config.Bind("Respawn", "CooldownSeconds", 2.0f,
                      "Minimum time (s) between two respawn lines.");
        v2EscapeChance   = Config.Bind("V2Escape", "Chance", 1.0f,
                      "Chance (0 to 1) for V1 to speak when V2 flees. 1 = guaranteed.");
        v2EscapeScene    = Config.Bind("V2Escape", "SceneContains", "ac1675e648695a343bd064c6d0c56e57",
                      "Only speaks in scenes whose name contains this text (the 2nd V2 fight). Leave empty to apply to any level.");
        tauntChance = Config.Bind("EnemyTaunt", "Chance", 0.25f,
                      "Chance (0 to 1) for a dying enemy to play a taunt from voices/enemytaunt/default. 0.25 = 25%.");
        tauntExclusiveEnabled = Config.Bind("EnemyTaunt", "ExclusiveEnabled", true,
                      "If true, enemies with their own folder (voices/enemytaunt/<enemytype>) can use the exclusive chance below.");
        tauntExclusiveChance  = Config.Bind("EnemyTaunt", "ExclusiveChance", 1.0f,
                      "Chance (0 to 1) for an enemy-exclusive taunt to play when that enemy has its own folder.");
        tauntExtraCooldown    = Config.Bind("EnemyTaunt", "ExtraCooldown", 0.1f,
                      "Extra seconds added on top of the clip length before another enemy taunt can play.");
        deathChance = Config.Bind("Death", "Chance", 1.0f,
                      "Chance (0 to 1) for V1 to speak when dying. 1 = guaranteed.");
        lowHpChance    = Config.Bind("LowHealth", "Chance", 1.0f,
                      "Chance (0 to 1) for V1 to speak when health drops below the threshold.");
        lowHpThreshold = Config.Bind("LowHealth", "Threshold", 25.0f,
                      "Health value that triggers the line (only fires once until health goes back above it).");
        lowHpCooldown  = Config.Bind("LowHealth", "CooldownSeconds", 30.0f,
                      "Minimum time (s) between two low-health lines.");
        bossKillChance = Config.Bind("BossKill", "Chance", 1.0f,
                      "Chance (0 to 1) for V1 to speak when killing an enemy in the BossTypes list. 1 = guaranteed.");
        bossTypes      = Config.Bind("BossKill", "BossTypes", "v2,v2second,gabriel,gabrielsecond,minos,minosprime,sisyphus,sisyphusprime,fleshprison,fleshpanopticon,minotaur,leviathan,hideousmass,mandalore,geryon,cancerousrodent,verycancerousrodent",
                      "Comma-separated enemyType names (lowercase) that count as bosses.");
        slamChance   = Config.Bind("Slam", "Chance", 0.3f,
                      "Chance (0 to 1) for V1 to speak on a ground slam / slam dive.");
        slamCooldown = Config.Bind("Slam", "CooldownSeconds", 8.0f,
                      "Minimum time (s) between two slam lines.");
        whiplashChance = Config.Bind("Whiplash", "Chance", 0.3f,
                      "Chance (0 to 1) for V1 to speak when throwing the whiplash.");
        whiplashCooldown = Config.Bind("Whiplash", "CooldownSeconds", 8.0f,
                      "Minimum time (s) between two whiplash lines.");
        coinChance   = Config.Bind("Coin", "Chance", 0.3f,
                      "Chance (0 to 1) for V1 to speak when a coin (railcoin/ricoshot) appears.");
        coinCooldown = Config.Bind("Coin", "CooldownSeconds", 5.0f,
                      "Minimum time (s) between two coin lines.");
        multiKillCount  = Config.Bind("MultiKill", "Kills", 3,
                      "How many kills inside the window count as a multi-kill.");
        multiKillWindow = Config.Bind("MultiKill", "WindowSeconds", 1.0f,
                      "Time window (s) the kills must happen in.");
        multiKillChance = Config.Bind("MultiKill", "Chance", 1.0f,
                      "Chance (0 to 1) for V1 to speak on a multi-kill. 1 = guaranteed.");
        multiKillCooldown = Config.Bind("MultiKill", "CooldownSeconds", 15.0f,
                      "Minimum time (s) between two multi-kill lines.");
        reloadKey   = Config.Bind("General", "ReloadKey", new KeyboardShortcut(KeyCode.F9),
                      "Hotkey to rescan the voices folders and clear the clip cache (for adding/swapping audio without restarting).");

        // Info.Location is the path of the plugin DLL, so voices/ sits next to it.
        VoicesPath = Path.Combine(Path.GetDirectoryName(Info.Location), "voices");

        // A 2D AudioSource (spatialBlend 0) that does not play by itself when the object wakes.
        source = gameObject.AddComponent<AudioSource>();
        source.spatialBlend = 0f;
        source.playOnAwake = false;

        // Every trigger is patched by name through Hook, HookSlam, HookV2Escape or HookPickups. A
        // class or method that cannot be found only logs a message, and that trigger stays
        // inactive.
        Harmony harmony = new Harmony("com.v1voice.mod");
        Hook(harmony, "NewMovement", "GetHurt", "Post_hurt");
        Hook(harmony, "EnemyIdentifier", "Death", "Post_kill");
        HookSlam(harmony);
        // The same Death method also gets Post_kill as a postfix. This prefix runs before Death's
        // body, so it can read the enemy's dead flag as it was before the call.
        Hook(harmony, "EnemyIdentifier", "Death", "Pre_taunt", prefix: true);
        Hook(harmony, "Punch", "ParryProjectile", "Post_parry");
        Hook(harmony, "NewMovement", "Respawn", "Post_respawn");
        Hook(harmony, "SubtitleController", "DisplaySubtitle", "Post_subtitle");
        HookV2Escape(harmony);
        HookPickups(harmony);
        // Scene loads drive the levelstart and respawn lines and reset the knuckleblaster
        // baseline.
        SceneManager.sceneLoaded += OnSceneLoaded;
        // Each watcher resolves its game type first and ends with a log message if that type is
        // missing; otherwise it loops for as long as the plugin object lives.
        StartCoroutine(NailgunWatch());
        StartCoroutine(LevelStartWatch());
        StartCoroutine(V2Watch());
        StartCoroutine(KnuckleWatch());
        StartCoroutine(LowHpWatch());
        StartCoroutine(CoinWatch());
        StartCoroutine(DeathWatch());
        StartCoroutine(WhiplashWatch());

        Log.LogInfo("Voices folder: " + VoicesPath);
        // Creates each category folder (CreateDirectory does nothing for an existing one), so
        // users can see where to drop files. "enemytaunt/default" creates the nested default taunt
        // pool.
        string[] cats = { "hurt", "kill", "nailgun", "parry", "levelstart", "respawn", "v2escape", "knuckleblaster", "death", "lowhp", "boss", "slam", "whiplash", "coin", "multikill", TauntDir, "enemytaunt/default" };
        foreach (string cat in cats)
        {
            string dir = Path.Combine(VoicesPath, cat);
            Directory.CreateDirectory(dir);
            // This count searches subfolders (AllDirectories), whereas FilesIn reads only the top
            // level. For example, the boss count includes files in boss/minos as well as those
            // directly in boss/.
            int n = Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Count(IsAudio);
            Log.LogInfo("Category '" + cat + "': " + (n < 0 ? "FOLDER MISSING" : n + " audio(s)"));
        }
        // Creates one boss/<name> folder per trimmed, lowercased entry, such as boss/v2 and
        // boss/gabriel from the default list. Empty entries, as from ",,", are skipped.
        foreach (string b in bossTypes.Value.Split(','))
        {
            string s = b.Trim().ToLower();
            if (s.Length > 0) Directory.CreateDirectory(Path.Combine(VoicesPath, "boss", s));
        }
    }

    void Update()
    {
        // IsDown is true only in the frame the shortcut is pressed, so holding the key rescans
        // once.
        if (reloadKey.Value.IsDown())
        {
            // After both caches are cleared, the next FilesIn call reads the folder again and the
            // next play loads the file from disk again.
            fileLists.Clear();
            cache.Clear();
            Log.LogInfo("Voice folders rescanned; clip cache cleared.");
            // FilesIn repopulates each listed category's cache right away. It counts only
            // top-level files, so per-enemy taunt subfolders are not included in the "enemytaunt"
            // count.
            string[] cats = { "hurt", "kill", "nailgun", "parry", "levelstart", "respawn", "v2escape", "knuckleblaster", "death", "lowhp", "boss", "slam", "whiplash", "coin", "multikill", TauntDir };
            foreach (string cat in cats)
            {
                string dir = Path.Combine(VoicesPath, cat);
                Log.LogInfo("Category '" + cat + "': " + FilesIn(dir).Length + " audio(s)");
            }
        }
    }

    static bool IsAudio(string f)
    {
        // The extension is lowercased, so ".OGG" is accepted. These three are the extensions
        // LoadAndPlay maps to an AudioType.
        string e = Path.GetExtension(f).ToLower();
        return e == ".ogg" || e == ".wav" || e == ".mp3";
    }

    // Files are cached per folder; the reload key clears the cache.
    static string[] FilesIn(string dir)
    {
        // The array is cached per directory, even when empty. A missing folder yields an empty
        // array that stays cached until the reload key, even if the folder is created later.
        string[] list;
        if (!fileLists.TryGetValue(dir, out list))
        {
            // Top-level files only; subfolders are not searched.
            list = Directory.Exists(dir)
                ? Directory.GetFiles(dir).Where(IsAudio).ToArray()
                : new string[0];
            fileLists[dir] = list;
        }
        return list;
    }

    void Hook(Harmony harmony, string typeName, string methodName, string handlerName, bool prefix = false)
    {
        // AccessTools looks the name up across the loaded assemblies. A null result means the game
        // has no such class, and the trigger is skipped without throwing.
        Type type = AccessTools.TypeByName(typeName);
        if (type == null)
        {
            Log.LogWarning("Class not found: " + typeName);
            return;
        }

        // The name may resolve to more than one overload; each one is patched.
        List<MethodInfo> all = AccessTools.GetDeclaredMethods(type).Where(m => m.Name == methodName).ToList();
        if (all.Count == 0)
        {
            Log.LogWarning("Method not found: " + typeName + "." + methodName);
            return;
        }

        // The handler is a private static method of this class found by name. Harmony fills its
        // parameters by their special names (__instance, __args, __originalMethod).
        HarmonyMethod pm = new HarmonyMethod(typeof(V1VoicePlugin).GetMethod(handlerName,
            BindingFlags.Static | BindingFlags.NonPublic));

        foreach (MethodInfo m in all)
        {
            // Prefixes run before the original body and postfixes after it. Every overload gets
            // the same handler.
            if (prefix) harmony.Patch(m, prefix: pm);
            else harmony.Patch(m, postfix: pm);
        }
        Log.LogInfo("Trigger active: " + typeName + "." + methodName + " (" + all.Count + " overload(s), " + (prefix ? "prefix" : "postfix") + ")");
    }

    // ---------------- Triggers ----------------
    static void Post_hurt()
    {
        // For example, with a chance of 0.8, a roll of 0.85 gives no line, while a roll of 0.40
        // reaches PlayWithCooldown. That call is unforced, so it is also dropped if another clip
        // is loading or playing.
        float roll = UnityEngine.Random.value;
        if (roll > hurtChance.Value) return;
        Log.LogInfo("Trigger fired: hurt (roll " + roll.ToString("0.00") + ")");
        PlayWithCooldown("hurt", hurtCooldown.Value);
    }

    // Fires on any scene load. Picks the respawn line when the scene name matches the
    // previously loaded level, otherwise arms the levelstart line.
    void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Guards against a null scene name so the ToLower and Contains calls below have a string
        // to work on.
        string name = scene.name ?? "";
        Log.LogInfo("Scene loaded: " + name + " (" + mode + ")");
        // Reset even for additive loads, so KnuckleWatch rebaselines whenever any scene arrives.
        knuckleBaseline = true;
        // Only Single-mode loads are treated as level changes; additive loads stop here.
        if (mode != LoadSceneMode.Single) return;
        string n = name.ToLower();
        // Menu, bootstrap, intro or unnamed scenes clear lastLevelScene. Going back to the same
        // level after a menu therefore counts as a level start, not a restart.
        if (n.Contains("menu") || n.Contains("bootstrap") || n.Contains("intro") || n.Length == 0)
        {
            lastLevelScene = null;
            levelStartPending = false;
            return;
        }
        // For example, loading "Level A" twice in a row makes the second load a respawn, while
        // loading "Level A" and then "Level B" arms the levelstart line.
        bool restart = (name == lastLevelScene);
        lastLevelScene = name;
        float roll = UnityEngine.Random.value;
        if (restart)
        {
            levelStartPending = false;
            Log.LogInfo("Trigger fired: respawn (level restarted, roll " + roll.ToString("0.00") + ")");
            // Forced, so the respawn line cuts off whatever is currently playing.
            if (roll <= respawnChance.Value) PlayWithCooldown("respawn", respawnCooldown.Value, force: true);
        }
        else
        {
            levelStartPending = true;
            // Unscaled time, so pausing or slowing the game does not stretch the 60-second wait in
            // LevelStartWatch.
            levelStartSince = Time.unscaledTime;
            Log.LogInfo("Level loaded; waiting for V1 to appear in the scene...");
        }
    }

    // V2 "escape" signal: a V2 field or method whose name mentions escape/flee.
    private static void OnV2Escape(string signal)
    {
        // The filter is a case-insensitive substring of the active scene name, and an empty filter
        // allows any scene.
        string scene = SceneManager.GetActiveScene().name ?? "";
        Log.LogInfo("V2 started fleeing (" + signal + ") in scene '" + scene + "'");
        string filter = v2EscapeScene.Value;
        if (!string.IsNullOrEmpty(filter) && scene.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
        {
            Log.LogInfo("Ignored: the scene does not contain '" + filter + "'");
            return;
        }
        float roll = UnityEngine.Random.value;
        if (roll > v2EscapeChance.Value) return;
        // A fixed 20-second cooldown under "v2escape", shared by the method patches, the V2Watch
        // field changes and the subtitle trigger. Several signals for one escape therefore yield
        // at most one line.
        PlayWithCooldown("v2escape", 20f, force: true);
    }

    // Patches every V2 method whose name mentions escape/flee. Each called method is logged once.
    private void HookV2Escape(Harmony harmony)
    {
        Type v2 = AccessTools.TypeByName("V2");
        if (v2 == null) return;
        // Name prefixes that mark queries or per-frame checks rather than the escape itself. For
        // example, a method named CanEscape or UpdateFlee is not patched.
        string[] skip = { "update", "check", "can", "should", "is", "get", "set" };
        HarmonyMethod pm = new HarmonyMethod(typeof(V1VoicePlugin).GetMethod("Post_v2method",
            BindingFlags.Static | BindingFlags.NonPublic));
        int count = 0;
        foreach (MethodInfo m in AccessTools.GetDeclaredMethods(v2))
        {
            string n = m.Name.ToLower();
            if (!n.Contains("escap") && !n.Contains("flee")) continue;
            if (skip.Any(k => n.StartsWith(k))) continue;
            harmony.Patch(m, postfix: pm);
            Log.LogInfo("Trigger active: V2." + m.Name);
            count++;
        }
        if (count == 0) Log.LogInfo("V2: no escape method found (no such trigger).");
    }

    /// <summary>
    /// One postfix serves every patched V2 method; __originalMethod tells which one ran.
    /// </summary>
    static void Post_v2method(MethodBase __originalMethod)
    {
        string name = __originalMethod.Name;
        if (v2Seen.Add(name)) Log.LogInfo("V2 method called: " + name);
        OnV2Escape("method " + name);
    }

    /// <summary>
    /// __args holds the arguments passed to DisplaySubtitle, and the first string among them is
    /// taken as the subtitle text.
    /// </summary>
    static void Post_subtitle(object[] __args)
    {
        if (__args == null) return;
        string text = null;
        foreach (object a in __args)
        {
            if (a is string s) { text = s; break; }
        }
        if (text == null) return;
        Log.LogInfo("Subtitle: " + text);
        // The non-greedy pattern strips rich-text tags. For example, "<color=red>You're</color>
        // not getting away this time" becomes "you're not getting away this time" and matches the
        // phrase below.
        string clean = System.Text.RegularExpressions.Regex.Replace(text, "<.*?>", "").Trim().ToLower();
        if (clean.Contains("not getting away this time"))
        {
            float roll = UnityEngine.Random.value;
            Log.LogInfo("Trigger fired: v2escape via subtitle (roll " + roll.ToString("0.00") + ")");
            if (roll <= v2EscapeChance.Value) PlayWithCooldown("v2escape", 20f, force: true);
        }
    }

    /// <summary>
    /// Covers checkpoint respawns through NewMovement.Respawn. It shares the "respawn" category
    /// with the restart path in OnSceneLoaded, so if both fire within respawnCooldown, only one
    /// line plays.
    /// </summary>
    static void Post_respawn()
    {
        float roll = UnityEngine.Random.value;
        Log.LogInfo("Trigger fired: respawn (checkpoint, roll " + roll.ToString("0.00") + ")");
        if (roll <= respawnChance.Value) PlayWithCooldown("respawn", respawnCooldown.Value, force: true);
    }

    static void Post_parry(object[] __args)
    {
        // Takes the name of the first argument that is a Component or GameObject as the parried
        // projectile's name.
        string nm = null;
        if (__args != null)
        {
            foreach (object o in __args)
            {
                Component c = o as Component;
                if (c != null) { nm = c.gameObject.name; break; }
                GameObject g = o as GameObject;
                if (g != null) { nm = g.name; break; }
            }
        }
        Log.LogInfo("Parry on projectile: " + (nm ?? "(unknown name)"));
        // The filter runs only when a name was found. With no name, the parry counts even when
        // ShotgunOnly is true; a name such as "ShotgunPellet(Clone)" passes.
        if (parryOnlyShotgun.Value && nm != null)
        {
            string l = nm.ToLower();
            if (!l.Contains("shotgun") && !l.Contains("pellet")) return;
        }
        float roll = UnityEngine.Random.value;
        if (roll > parryChance.Value) return;
        Log.LogInfo("Trigger fired: parry (roll " + roll.ToString("0.00") + ")");
        PlayWithCooldown("parry", parryCooldown.Value);
    }

    // EnemyIdentifier.Death may be called more than once per enemy.
    // Dedupe by instance so each enemy fires the kill trigger only once.
    static void Post_kill(object __instance)
    {
        // __instance is the EnemyIdentifier whose Death just ran. Anything that is not a Unity
        // object is ignored.
        UnityEngine.Object o = __instance as UnityEngine.Object;
        if (o == null) return;
        // Caps the set's size by emptying it. After a clear, an enemy whose Death runs again is
        // counted again.
        if (killed.Count > 2000) killed.Clear();
        if (!killed.Add(o.GetInstanceID())) return;
        float roll = UnityEngine.Random.value;
        if (roll <= killChance.Value)
        {
            Log.LogInfo("Trigger fired: kill (roll " + roll.ToString("0.00") + ")");
            PlayWithCooldown("kill", killCooldown.Value);
        }
        // The multi-kill and boss checks run for every first death, whether or not the kill roll
        // passed.
        OnMultiKill();
        OnBossKill(o);
    }

    // Enough kills in a short window -> special line.
    static void OnMultiKill()
    {
        float now = Time.unscaledTime;
        // Timestamps older than the window are dropped before the new one is added. With 3 kills
        // in 1 s, kills at 10.0, 10.4 and 11.2 leave only 10.4 and 11.2 at the last kill, so it
        // does not fire; kills at 10.0, 10.4 and 10.9 do fire.
        recentKills.RemoveAll(t => now - t > multiKillWindow.Value);
        recentKills.Add(now);
        if (recentKills.Count < multiKillCount.Value) return;
        // Emptied on reaching the count, whether or not the roll below succeeds, so the next
        // multi-kill needs that many new kills.
        recentKills.Clear();
        float roll = UnityEngine.Random.value;
        if (roll > multiKillChance.Value) return;
        Log.LogInfo("Trigger fired: multikill (" + multiKillCount.Value + " in " + multiKillWindow.Value + "s)");
        PlayWithCooldown("multikill", multiKillCooldown.Value, force: true);
    }

    static void OnBossKill(UnityEngine.Object enemy)
    {
        Component c = enemy as Component;
        if (c == null) { Log.LogInfo("BossKill: killed object is not a Component, skipped."); return; }
        object et = null;
        // Looks for enemyType as a field first and then as a property, on the runtime type of the
        // killed component, including non-public members.
        FieldInfo f = c.GetType().GetField("enemyType", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (f != null) et = f.GetValue(c);
        else
        {
            PropertyInfo p = c.GetType().GetProperty("enemyType", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (p != null) et = p.GetValue(c, null);
        }
        if (et == null) { Log.LogInfo("BossKill: no enemyType on " + c.GetType().Name + " ('" + c.gameObject.name + "'), skipped."); return; }
        // Normalize makes both sides comparable: an enum value "MinosPrime" and a config entry
        // "Minos Prime" both become "minosprime".
        string key = Normalize(et.ToString());
        // The config string is parsed on every kill, so edits to BossTypes apply without a
        // restart.
        List<string> list = bossTypes.Value.Split(',').Select(s => Normalize(s)).Where(s => s.Length > 0).ToList();
        bool isBoss = list.Contains(key);
        Log.LogInfo("BossKill check: enemyType='" + et + "' (key '" + key + "'), in BossTypes: " + isBoss);
        if (!isBoss) return;
        float roll = UnityEngine.Random.value;
        if (roll > bossKillChance.Value)
        {
            Log.LogInfo("BossKill: roll " + roll.ToString("0.00") + " lost against chance " + bossKillChance.Value);
            return;
        }
        string dir = BossDirFor(key);
        Log.LogInfo("Trigger fired: bosskill (" + key + ") -> " + dir);
        // The dir override selects the per-boss folder, but the cooldown is stored under the
        // single "boss" category, so any boss line blocks every other boss line for 5 seconds.
        PlayWithCooldown("boss", 5f, force: true, dirOverride: dir);
    }

    // Per-boss folder voices/boss/<key> if it has clips, otherwise the boss/ root.
    static string BossDirFor(string key)
    {
        // Folder names are normalized too, so a folder named "Minos_Prime" matches the key
        // "minosprime". A matching folder with no audio falls back to the boss/ root, and only the
        // root's top-level files are used there.
        string root = Path.Combine(VoicesPath, "boss");
        if (Directory.Exists(root))
        {
            foreach (string d in Directory.GetDirectories(root))
            {
                if (Normalize(Path.GetFileName(d)) == key && FilesIn(d).Length > 0) return d;
            }
        }
        return root;
    }

    static string Normalize(string s)
    {
        // Keeps only letters and digits, lowercased with invariant culture. For example, "Very
        // Cancerous-Rodent" becomes "verycancerousrodent".
        var sb = new System.Text.StringBuilder();
        foreach (char c in s)
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    // NewMovement.dead flips false -> true when V1 dies. Polled.
    private IEnumerator DeathWatch()
    {
        // The field is read by reflection each poll. WaitForSecondsRealtime keeps polling even
        // when the game's time scale is 0.
        Type type = AccessTools.TypeByName("NewMovement");
        if (type == null) { Log.LogWarning("Class not found: NewMovement (death disabled)"); yield break; }
        FieldInfo deadField = type.GetField("dead", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (deadField == null) { Log.LogWarning("NewMovement.dead not found (death disabled)"); yield break; }
        bool wasDead = false;
        while (true)
        {
            yield return new WaitForSecondsRealtime(0.2f);
            Component player = FindObjectOfType(type) as Component;
            // With no active player, wasDead is reset, so a player that reappears already dead
            // still produces one death line.
            if (player == null || !player.gameObject.activeInHierarchy) { wasDead = false; continue; }
            bool dead;
            // If the field cannot be read as a bool, that poll is skipped.
            try { dead = (bool)deadField.GetValue(player); } catch { continue; }
            // Fires only on a false-to-true edge. For example, polls that read false, true, true
            // fire once, on the second poll.
            if (dead && !wasDead)
            {
                float roll = UnityEngine.Random.value;
                Log.LogInfo("Trigger fired: death (roll " + roll.ToString("0.00") + ")");
                if (roll <= deathChance.Value) PlayWithCooldown("death", 5f, force: true);
            }
            wasDead = dead;
        }
    }

    // Ground slam / slam dive: patches every NewMovement method whose name mentions slam or dive.
    // The log shows exactly which ones.
    void HookSlam(Harmony harmony)
    {
        Type type = AccessTools.TypeByName("NewMovement");
        if (type == null) return;
        // The V2 skip list plus "stop" and "end", so methods such as StopSlam or EndDive are not
        // patched. Matching is by substring, so any name containing "dive" counts.
        string[] skip = { "update", "check", "can", "should", "is", "get", "set", "stop", "end" };
        HarmonyMethod pm = new HarmonyMethod(typeof(V1VoicePlugin).GetMethod("Post_slam",
            BindingFlags.Static | BindingFlags.NonPublic));
        int count = 0;
        foreach (MethodInfo m in AccessTools.GetDeclaredMethods(type))
        {
            string n = m.Name.ToLower();
            if (!n.Contains("slam") && !n.Contains("dive")) continue;
            if (skip.Any(k => n.StartsWith(k))) continue;
            harmony.Patch(m, postfix: pm);
            Log.LogInfo("Trigger active: NewMovement." + m.Name + " (slam)");
            count++;
        }
        if (count == 0) Log.LogInfo("NewMovement: no slam method found (slam line disabled).");
    }

    static void Post_slam()
    {
        // Unforced, so a slam line is dropped while another clip is loading or playing.
        float roll = UnityEngine.Random.value;
        if (roll > slamChance.Value) return;
        Log.LogInfo("Trigger fired: slam");
        PlayWithCooldown("slam", slamCooldown.Value);
    }

    // Whiplash: HookArm.state enters a throw/hook state. Polled per HookArm, edge-detected.
    private IEnumerator WhiplashWatch()
    {
        Type type = AccessTools.TypeByName("HookArm");
        if (type == null) { Log.LogInfo("HookArm class not found (whiplash line disabled)."); yield break; }
        FieldInfo stField = type.GetField("state", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (stField == null) { Log.LogWarning("HookArm.state not found (whiplash disabled)"); yield break; }
        // The last seen state string for each HookArm instance ID, so each arm is edge-detected
        // separately.
        Dictionary<int, string> whiplashState = new Dictionary<int, string>();
        while (true)
        {
            yield return new WaitForSecondsRealtime(0.2f);
            foreach (UnityEngine.Object h in FindObjectsOfType(type))
            {
                int id = h.GetInstanceID();
                string st;
                // The state value (whatever its type) is lowercased through ToString, and null
                // becomes "". A failed read skips that arm for this poll.
                try { object v = stField.GetValue(h); st = v != null ? v.ToString().ToLower() : ""; } catch { continue; }
                string prev;
                whiplashState.TryGetValue(id, out prev);
                whiplashState[id] = st;
                // For example, "idle" to "throwing" fires, but "throwing" to "hooked" does not,
                // because both match. An arm seen for the first time already throwing also fires,
                // because its previous state is null.
                bool throwing = st.Contains("throw") || st.Contains("hook");
                bool wasThrowing = prev != null && (prev.Contains("throw") || prev.Contains("hook"));
                if (throwing && !wasThrowing)
                {
                    float roll = UnityEngine.Random.value;
                    Log.LogInfo("Trigger fired: whiplash (state " + st + ", roll " + roll.ToString("0.00") + ")");
                    if (roll <= whiplashChance.Value) PlayWithCooldown("whiplash", whiplashCooldown.Value);
                }
            }
        }
    }

    // HP drops below threshold -> a line (once until HP recovers above the threshold).
    private IEnumerator LowHpWatch()
    {
        Type type = AccessTools.TypeByName("NewMovement");
        if (type == null) { Log.LogWarning("Class not found: NewMovement (lowhp disabled)"); yield break; }
        FieldInfo hpField = type.GetField("hp", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (hpField == null) { Log.LogWarning("NewMovement.hp not found (lowhp disabled)"); yield break; }
        bool wasLow = false;
        while (true)
        {
            yield return new WaitForSecondsRealtime(0.25f);
            Component player = FindObjectOfType(type) as Component;
            if (player == null || !player.gameObject.activeInHierarchy) continue;
            float hp;
            // Convert.ToSingle accepts both integer and float hp fields.
            try { hp = Convert.ToSingle(hpField.GetValue(player)); } catch { continue; }
            // hp > 0 keeps death out of the low range. With a threshold of 25: 100 → 20 fires, 20
            // → 15 does not, 15 → 0 leaves the range, and a later drop from full health to 20
            // fires again.
            bool low = hp <= lowHpThreshold.Value && hp > 0f;
            if (low && !wasLow)
            {
                float roll = UnityEngine.Random.value;
                Log.LogInfo("Trigger fired: lowhp (" + hp.ToString("0") + " hp, roll " + roll.ToString("0.00") + ")");
                if (roll <= lowHpChance.Value) PlayWithCooldown("lowhp", lowHpCooldown.Value, force: true);
            }
            wasLow = low;
        }
    }

    // A new Coin instance in the scene counts as a toss.
    private IEnumerator CoinWatch()
    {
        Type type = AccessTools.TypeByName("Coin");
        if (type == null) { Log.LogInfo("Coin class not found (coin line disabled)."); yield break; }
        // Instance IDs found on the previous poll. Any ID not found then counts as a new coin.
        HashSet<int> previous = new HashSet<int>();
        while (true)
        {
            yield return new WaitForSecondsRealtime(0.3f);
            HashSet<int> current = new HashSet<int>();
            bool newlyActive = false;
            foreach (UnityEngine.Object o in FindObjectsOfType(type))
            {
                int id = o.GetInstanceID();
                current.Add(id);
                if (!previous.Contains(id)) newlyActive = true;
            }
            previous = current;
            // Several new coins in one poll still produce a single roll. On the first poll, every
            // coin already in the scene counts as new.
            if (!newlyActive) continue;
            float roll = UnityEngine.Random.value;
            Log.LogInfo("Coin tossed (roll " + roll.ToString("0.00") + ")");
            if (roll > coinChance.Value) continue;
            PlayWithCooldown("coin", coinCooldown.Value);
        }
    }

    // Enemy taunt: runs as a PREFIX on EnemyIdentifier.Death so an enemy that is already dead
    // is skipped. Picks a clip for the enemy's type and plays it on its own temporary source.
    private static void Pre_taunt(object __instance)
    {
        Component c = __instance as Component;
        if (c == null) return;
        FieldInfo etField = c.GetType().GetField("enemyType", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        // The enemy type is lowercased but not normalized and is used directly as a folder name;
        // for example, a type "Filth" looks in enemytaunt/filth.
        string et = etField != null && etField.GetValue(c) != null ? etField.GetValue(c).ToString().ToLower() : null;
        FieldInfo deadField = c.GetType().GetField("dead", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        // The dead flag is checked only when it exists as a bool. An enemy already dead when Death
        // is called again gets no second taunt.
        if (deadField != null && deadField.FieldType == typeof(bool) && (bool)deadField.GetValue(c)) return;
        float now = Time.unscaledTime;
        if (now < tauntNextAllowed) return;
        string file = PickTauntFile(et);
        if (file == null) return;
        // An uncached clip's length is unknown here, so 1 s is used. For example, an unloaded 3.5
        // s clip blocks taunts for 1.1 s, and the same clip once cached blocks them for 3.6 s.
        float lenSec = CachedClipLength(file);
        tauntNextAllowed = now + lenSec + tauntExtraCooldown.Value;
        Log.LogInfo("Trigger fired: enemy taunt (" + (et ?? "unknown") + ")");
        // Runs on the plugin object, because this handler is static.
        Instance.StartCoroutine(Instance.LoadAndSpawn(file));
    }

    // Picks a taunt file from voices/enemytaunt/<enemyType>/* (exclusive, chance-gated) or falls back to
    // voices/enemytaunt/default/*. Returns null when nothing should / can play.
    private static string PickTauntFile(string enemyKey)
    {
        string root = Path.Combine(VoicesPath, TauntDir);
        // The exclusive pool needs the feature enabled and a known enemy type. If its chance roll
        // fails, or the folder has no audio, the default pool is tried with its own tauntChance
        // roll.
        if (tauntExclusiveEnabled.Value && enemyKey != null)
        {
            string[] perEnemy = FilesIn(Path.Combine(root, enemyKey));
            // For example, with ExclusiveChance 1 and files present, the enemy's own folder is
            // always used.
            if (perEnemy.Length > 0 && UnityEngine.Random.value <= tauntExclusiveChance.Value)
                return perEnemy[UnityEngine.Random.Range(0, perEnemy.Length)];
        }
        string[] pool = FilesIn(Path.Combine(root, "default"));
        if (pool.Length == 0 || UnityEngine.Random.value > tauntChance.Value) return null;
        // Random.Range with integer arguments excludes the maximum, so the index stays within the
        // pool.
        return pool[UnityEngine.Random.Range(0, pool.Length)];
    }

    // Loads the taunt file (cached) and spawns a temp AudioSource at the current camera.
    private IEnumerator LoadAndSpawn(string path)
    {
        AudioClip clip;
        // Also reloads when a cached clip has been destroyed, because a destroyed Unity object
        // compares equal to null.
        if (!cache.TryGetValue(path, out clip) || clip == null)
        {
            string ext = Path.GetExtension(path).ToLower();
            AudioType type = ext == ".ogg" ? AudioType.OGGVORBIS : (ext == ".mp3" ? AudioType.MPEG : AudioType.WAV);
            // UnityWebRequest needs a file URI, so the absolute local path is converted to one.
            string uri = new Uri(path).AbsoluteUri;
            Log.LogInfo("Loading: " + uri);
            using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(uri, type))
            {
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Log.LogError("Failed to load " + path + ": " + req.error);
                    yield break;
                }
                clip = DownloadHandlerAudioClip.GetContent(req);
            }
            if (clip == null || clip.length <= 0f) { Log.LogError("Empty/invalid clip: " + path); yield break; }
            clip.name = Path.GetFileNameWithoutExtension(path);
            cache[path] = clip;
        }
        // Without a main camera the clip stays cached, but nothing plays.
        if (Camera.main == null) yield break;

        GameObject go = new GameObject("TempAudio_" + Path.GetFileNameWithoutExtension(path));
        go.transform.position = Camera.main.transform.position;
        AudioSource src = go.AddComponent<AudioSource>();
        src.clip = clip;
        src.spatialBlend = 0f;
        src.volume = volume != null ? volume.Value : 1f;
        src.Play();
        Log.LogInfo("Playing taunt: " + Path.GetFileName(path) + " (" + clip.length.ToString("0.00") + "s)");
        // The temporary object removes itself 0.2 s after the clip ends. It is not stored in
        // currentTempGo, so a taunt can overlap a V1 line and is never cut off by a forced one.
        Destroy(go, clip.length + 0.2f);
    }

    private static float CachedClipLength(string file)
    {
        AudioClip clip;
        // Returns the real length only for a clip already loaded by either loader, and the
        // 1-second default otherwise.
        if (cache.TryGetValue(file, out clip) && clip != null) return clip.length;
        return 1f;
    }

    // levelstart: OnSceneLoaded arms the wait after each new level load; this watcher fires once when
    // V1 (NewMovement) is present, active and activated, then disarms. 60s watchdog in case V1 never appears.
    private IEnumerator LevelStartWatch()
    {
        Type type = AccessTools.TypeByName("NewMovement");
        if (type == null) { Log.LogWarning("Class not found: NewMovement (levelstart disabled)"); yield break; }
        FieldInfo activatedField = type.GetField("activated", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        // An "activated" field that is not a bool is ignored, and then presence and activity alone
        // decide.
        if (activatedField != null && activatedField.FieldType != typeof(bool)) activatedField = null;
        while (true)
        {
            yield return new WaitForSecondsRealtime(0.2f);
            if (!levelStartPending) continue;
            // If V1 has not appeared within 60 s of unscaled time after arming, the pending line
            // is dropped.
            if (Time.unscaledTime - levelStartSince > 60f)
            {
                levelStartPending = false;
                Log.LogWarning("V1 did not appear in the scene within 60s; levelstart line cancelled.");
                continue;
            }
            Component player = FindObjectOfType(type) as Component;
            if (player == null || !player.gameObject.activeInHierarchy) continue;
            if (activatedField != null && !(bool)activatedField.GetValue(player)) continue;
            // Disarmed before the roll, so each level load gives at most one attempt.
            levelStartPending = false;
            float roll = UnityEngine.Random.value;
            Log.LogInfo("V1 appeared in the scene; levelstart trigger (roll " + roll.ToString("0.00") + ")");
            if (roll <= levelStartChance.Value) PlayWithCooldown("levelstart", 2.0f, force: true);
        }
    }

    // Plays a knuckleblaster line. Shared by the in-hand detection and the pickup patch.
    static void PlayKnuckle()
    {
        // No chance roll here. The 10-second cooldown under "knuckleblaster" is shared by the
        // in-hand and pickup detections, so both seeing the same event yields one line.
        PlayWithCooldown("knuckleblaster", 10f, force: true);
    }

    // Pickup patches: any Component in Assembly-CSharp whose name contains "pickup", on its
    // pickup/collision methods. Each touched item name is logged once.
    private void HookPickups(Harmony harmony)
    {
        // Looks only in the assembly named Assembly-CSharp; without it, the pickup trigger is off.
        Assembly asm = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => a.GetName().Name == "Assembly-CSharp");
        if (asm == null) { Log.LogWarning("Assembly-CSharp not found (pickup trigger disabled)"); return; }
        Type[] types;
        // If some types fail to load, the exception still carries the loadable ones, and the nulls
        // are filtered out.
        try { types = asm.GetTypes(); }
        catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }

        // Method names are matched whole after lowercasing; for example, OnTriggerEnter and PickUp
        // match, but OnTriggerStay does not.
        HashSet<string> names = new HashSet<string>
        {
            "pickup", "pickedup", "collect", "ontriggerenter", "oncollisionenter",
        };
        HarmonyMethod pm = new HarmonyMethod(typeof(V1VoicePlugin).GetMethod("Post_pickup",
            BindingFlags.Static | BindingFlags.NonPublic));
        int count = 0;
        foreach (Type t in types)
        {
            // The class name must contain "pickup" in any case, and the class must derive from
            // Component so Post_pickup can cast __instance.
            if (!t.Name.ToLower().Contains("pickup")) continue;
            if (!typeof(Component).IsAssignableFrom(t)) continue;
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(t))
            {
                // Abstract and generic methods are skipped.
                if (!names.Contains(m.Name.ToLower()) || m.IsAbstract || m.IsGenericMethod) continue;
                // Each patch is wrapped on its own, so one method that Harmony rejects does not
                // stop the rest.
                try { harmony.Patch(m, postfix: pm); count++; Log.LogInfo("Trigger active: " + t.Name + "." + m.Name + " (pickup)"); }
                catch (Exception e) { Log.LogWarning("Failed to hook " + t.Name + "." + m.Name + ": " + e.Message); }
            }
        }
        if (count == 0)
            Log.LogWarning("No pickup class (*PickUp*) found; only arm-in-hand detection applies.");
    }

    static void Post_pickup(object __instance)
    {
        Component c = __instance as Component;
        if (c == null) return;
        // Name + child names + parent name.
        System.Text.StringBuilder sb = new System.Text.StringBuilder(c.gameObject.name);
        foreach (Transform t in c.GetComponentsInChildren<Transform>(true)) sb.Append(' ').Append(t.name);
        if (c.transform.parent != null) sb.Append(' ').Append(c.transform.parent.name);
        string nm = sb.ToString().ToLower();
        if (pickupSeen.Add(c.gameObject.name)) Log.LogInfo("Pickup item touched: " + c.gameObject.name);
        if (!nm.Contains("knuckle")) return;
        // Check shortly afterwards whether the pickup is gone (collected).
        int id = c.GetInstanceID();
        // Only one delayed check per pickup instance while one is pending.
        if (!pickupChecking.Add(id)) return;
        Instance.StartCoroutine(Instance.CheckKnucklePickup(c, id));
    }

    private IEnumerator CheckKnucklePickup(Component comp, int id)
    {
        // Waits 0.25 s of real time, long enough for a collected pickup to be removed or disabled.
        yield return new WaitForSecondsRealtime(0.25f);
        pickupChecking.Remove(id);
        // A destroyed component compares equal to null in Unity; an inactive object also counts as
        // collected.
        bool gone = comp == null || !comp.gameObject.activeInHierarchy;
        if (!gone) yield break;
        Log.LogInfo("Knuckleblaster collected from the ground.");
        PlayKnuckle();
    }

    // ---------------- Knuckleblaster ----------------
    // Polls Punch objects. A NEW Punch whose object name mentions "knuckle" or whose "type" field
    // mentions "heavy" is the knuckleblaster appearing in hand.
    private IEnumerator KnuckleWatch()
    {
        Type type = AccessTools.TypeByName("Punch");
        if (type == null) { Log.LogWarning("Class not found: Punch (knuckleblaster line disabled)"); yield break; }
        // The "type" field is optional. Without it, only the object's name can identify the
        // knuckleblaster.
        FieldInfo typeField = type.GetField("type", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        // Instance IDs of every Punch seen so far. Nothing is ever removed, so each Punch instance
        // fires at most once.
        HashSet<int> seen = new HashSet<int>();
        while (true)
        {
            yield return new WaitForSecondsRealtime(0.3f);
            if (knuckleBaseline)
            {
                // First pass after a scene load: Punch objects already present are treated as known.
                foreach (UnityEngine.Object o in FindObjectsOfType(type)) seen.Add(o.GetInstanceID());
                knuckleBaseline = false;
                continue;
            }
            foreach (UnityEngine.Object o in FindObjectsOfType(type))
            {
                Component c = o as Component;
                if (c == null) continue;
                int id = o.GetInstanceID();
                if (!seen.Add(id)) continue;                     // already seen
                string nm = c.gameObject.name;
                string pt = "?";
                if (typeField != null) { object v = typeField.GetValue(o); if (v != null) pt = v.ToString(); }
                Log.LogInfo("Active punch: object '" + nm + "', type " + pt);
                // For example, an object named "Arm Knuckleblaster" or a type value "Heavy"
                // counts.
                bool isKnuckle = nm.ToLower().Contains("knuckle") || pt.ToLower().Contains("heavy");
                if (isKnuckle)
                {
                    Log.LogInfo("Knuckleblaster appeared in hand during the level.");
                    PlayKnuckle();
                }
            }
        }
    }

    // ---------------- V2 escape ----------------
    // Polls V2's bool fields whose name mentions escape/flee and fires when one flips false -> true.
    private IEnumerator V2Watch()
    {
        Type type = AccessTools.TypeByName("V2");
        if (type == null) { Log.LogWarning("Class not found: V2 (escape line disabled)"); yield break; }
        BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        // Every bool field of V2 is logged, and only those whose names contain "escap" or "flee"
        // are watched.
        FieldInfo[] bools = type.GetFields(flags).Where(f => f.FieldType == typeof(bool)).ToArray();
        Log.LogInfo("V2: bool fields = " + string.Join(", ", bools.Select(f => f.Name).ToArray()));
        FieldInfo[] fields = bools.Where(f => { string n = f.Name.ToLower(); return n.Contains("escap") || n.Contains("flee"); }).ToArray();
        if (fields.Length == 0) { Log.LogWarning("V2: no escape field found (see the list above)."); yield break; }
        Log.LogInfo("V2: watching = " + string.Join(", ", fields.Select(f => f.Name).ToArray()));
        Dictionary<string, bool> prev = new Dictionary<string, bool>();
        while (true)
        {
            yield return new WaitForSecondsRealtime(0.3f);
            foreach (UnityEngine.Object v in FindObjectsOfType(type))
            {
                int id = v.GetInstanceID();
                foreach (FieldInfo f in fields)
                {
                    // The key combines the instance ID and the field name, so each V2 and each
                    // field is tracked separately.
                    string key = id + ":" + f.Name;
                    bool val = (bool)f.GetValue(v);
                    bool was;
                    // The first sighting only records the value. A line fires only on a
                    // false-to-true change observed between two polls.
                    if (prev.TryGetValue(key, out was) && !was && val) OnV2Escape(f.Name);
                    prev[key] = val;
                }
            }
        }
    }

    // ---------------- Nailgun ----------------
    private IEnumerator NailgunWatch()
    {
        Type type = AccessTools.TypeByName("Nailgun");
        if (type == null) { Log.LogWarning("Class not found: Nailgun"); yield break; }
        Log.LogInfo("Watching the Nailgun class");
        // Same pattern as CoinWatch: any Nailgun instance not present on the previous poll counts
        // as newly equipped, and several in one poll give one roll.
        HashSet<int> previous = new HashSet<int>();
        while (true)
        {
            yield return new WaitForSecondsRealtime(0.3f);
            HashSet<int> current = new HashSet<int>();
            bool newlyActive = false;
            foreach (UnityEngine.Object n in FindObjectsOfType(type))
            {
                int id = n.GetInstanceID();
                current.Add(id);
                if (!previous.Contains(id)) newlyActive = true;
            }
            previous = current;
            if (!newlyActive) continue;
            float roll = UnityEngine.Random.value;
            Log.LogInfo("Nailgun equipped (roll " + roll.ToString("0.00") + ")");
            if (roll > nailgunChance.Value) continue;
            PlayWithCooldown("nailgun", nailgunCooldown.Value);
        }
    }

    // ---------------- Playback ----------------
    static void PlayWithCooldown(string category, float cooldown, bool force = false, string dirOverride = null)
    {
        // Bail out cleanly if the plugin object was destroyed.
        if (Instance == null) { Log.LogWarning("Play('" + category + "') ignored: plugin object was destroyed."); return; }
        // For example, with a 3 s hurt cooldown and the last line at 10.0, a request at 12.5 (2.5
        // s later) is dropped, while one at 13.2 goes ahead.
        float now = Time.unscaledTime;
        float last;
        if (lastPlayed.TryGetValue(category, out last) && now - last < cooldown) return;

        // The dir override is used only by boss kills to point at a per-boss folder; every other
        // call uses voices/<category>.
        string dir = dirOverride ?? Path.Combine(VoicesPath, category);
        string[] files = FilesIn(dir);
        // An empty or missing folder logs this warning on every attempt and does not start the
        // cooldown.
        if (files.Length == 0) { Log.LogWarning("No .ogg/.wav/.mp3 in: " + dir); return; }

        string file = files[UnityEngine.Random.Range(0, files.Length)];
        // The cooldown starts only when Enqueue accepts the file, even if loading it fails later.
        if (Enqueue(file, force)) lastPlayed[category] = now;
    }

    static bool Enqueue(string file, bool force = false)
    {
        // An unforced request is refused while any clip is loading or the last V1 clip is still
        // playing. A forced request always proceeds.
        if (!force && (loading || (currentTempSrc != null && currentTempSrc.isPlaying))) return false;
        // Destroying the previous temporary object stops its sound at once.
        if (force && currentTempGo != null) Destroy(currentTempGo);
        // Bumping the token makes any older LoadAndPlay still loading drop its clip instead of
        // playing it over this one.
        playToken++;
        loading = true;
        Instance.StartCoroutine(Instance.LoadAndPlay(file, playToken));
        return true;
    }

    private IEnumerator LoadAndPlay(string path, int token)
    {
        // The finally block runs when the coroutine completes or exits early through yield break,
        // so loading is cleared on failed loads too.
        try
        {
            AudioClip clip;
            // The first play of a file loads it from disk, and later plays reuse the cached clip.
            if (!cache.TryGetValue(path, out clip))
            {
                string ext = Path.GetExtension(path).ToLower();
                AudioType type = ext == ".ogg" ? AudioType.OGGVORBIS : (ext == ".mp3" ? AudioType.MPEG : AudioType.WAV);
                string uri = new Uri(path).AbsoluteUri;
                Log.LogInfo("Loading: " + uri);
                using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(uri, type))
                {
                    yield return req.SendWebRequest();
                    if (req.result != UnityWebRequest.Result.Success)
                    {
                        Log.LogError("Failed to load " + path + ": " + req.error);
                        yield break;
                    }
                    clip = DownloadHandlerAudioClip.GetContent(req);
                }
                if (clip == null || clip.length <= 0f) { Log.LogError("Empty/invalid clip: " + path); yield break; }
                clip.name = Path.GetFileNameWithoutExtension(path);
                cache[path] = clip;
            }

            // A newer Enqueue has superseded this request while it was loading. The clip stays
            // cached, but nothing plays.
            if (token != playToken) yield break;
            Log.LogInfo("Playing: " + Path.GetFileName(path) + " (" + clip.length.ToString("0.00") + "s)");

            GameObject go = new GameObject("TempAudio_" + Path.GetFileNameWithoutExtension(path));
            // Falls back to the plugin object's position when there is no main camera. The source
            // is 2D, so position does not change what is heard.
            go.transform.position = Camera.main != null ? Camera.main.transform.position : Instance.transform.position;
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.spatialBlend = 0f;
            src.volume = volume != null ? volume.Value : 1f;
            src.Play();
            // Recorded so Enqueue can tell whether this clip is still playing or destroy it for a
            // forced line.
            currentTempGo = go;
            currentTempSrc = src;
            Destroy(go, clip.length + 0.2f);
        }
        finally
        {
            // Only the newest request clears the flag, so an older coroutine finishing late cannot
            // release it while a newer one is still loading.
            if (token == playToken) loading = false;
        }
    }
}
