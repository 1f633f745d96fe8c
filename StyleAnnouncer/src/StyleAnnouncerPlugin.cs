/*
 * Plays audio files from a folder when the game's style HUD rank changes. On load, the plugin
 * binds four config entries, sorts files from a "sounds" folder beside the plugin assembly into
 * per-rank lists, and applies the Harmony patches. The StyleHUD patches create one sound-player
 * object on Start. After each rank rise or fall, they ask SoundManager for a file for the new rank
 * index and pass it to the player, which loads it with UnityWebRequest and plays it once. Settings
 * are read through .Value at each event, so config changes apply without reloading.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine.Networking;
using UnityEngine;

namespace StyleAnnouncer
{
    [BepInPlugin("com.welreto.styleannouncer", "StyleAnnouncer", "1.0.1")]
    [BepInProcess("ULTRAKILL.exe")]
    public class StyleAnnouncerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned in Awake; SoundManager and the player log through it, so ReloadSounds must not
        /// run before this assignment.
        /// </summary>
        public static StyleAnnouncerPlugin Instance { get; private set; }
        /// <summary>
        /// Makes the protected base Logger reachable from the other classes through Instance.
        /// </summary>
        public new BepInEx.Logging.ManualLogSource Logger => base.Logger;

        public static ConfigEntry<bool> EnableSounds;
        public static ConfigEntry<bool> PlayOnDownrank;
        public static ConfigEntry<bool> PlayAlphabetical;
        public static ConfigEntry<float> Volume;

        private void Awake()
        {
            Instance = this;

            EnableSounds = Config.Bind("1. Geral", "Enable Rank Sounds", true, "Ativa ou desativa os sons de rank.");
            PlayOnDownrank = Config.Bind("1. Geral", "Play on Downrank", false, "Se ativado, também toca sons quando seu rank diminui.");
            PlayAlphabetical = Config.Bind("1. Geral", "Play Alphabetical", false, "Se ativado, toca os sons em ordem alfabética em vez de aleatória.");
            // The acceptable range limits Volume to 0..1; it is copied to the AudioSource before
            // each play.
            Volume = Config.Bind("1. Geral", "Volume", 1.0f, new ConfigDescription("Volume dos sons de rank (de 0.0 a 1.0)", new AcceptableValueRange<float>(0f, 1f)));

            // Loading happens before PatchAll, so the lists are filled before any patched rank
            // change can ask for a sound.
            SoundManager.ReloadSounds();
            var harmony = new Harmony("com.welreto.styleannouncer");
            harmony.PatchAll();
            Logger.LogInfo("StyleAnnouncer by welreto & Gemini has been loaded!");
        }
    }

    public static class SoundManager
    {
        /// <summary>
        /// Holds the file paths for one rank in one direction; cursor starts at -1 so the first
        /// ordered pick is index 0.
        /// </summary>
        private class SoundCollection
        {
            private List<string> soundPaths = new List<string>();
            private int cursor = -1;

            public void Add(string path) => soundPaths.Add(path);
            public void Clear()
            {
                soundPaths.Clear();
                cursor = -1;
            }

            public string GetNextSound()
            {
                if (soundPaths.Count == 0) return null;

                if (StyleAnnouncerPlugin.PlayAlphabetical.Value)
                {
                    // Steps through paths in the order Directory.GetFiles returned them; with 3
                    // paths the cursor goes -1, 0, 1, 2, 0. The cursor is kept when the setting is
                    // toggled.
                    cursor = (cursor + 1) % soundPaths.Count;
                    return soundPaths[cursor];
                }
                // The int overload of Random.Range excludes the upper bound, so any index from 0
                // to Count-1 can come up.
                return soundPaths[Random.Range(0, soundPaths.Count)];
            }
        }

        // Agora usamos dois dicionários, um para cada tipo de alerta
        private static readonly Dictionary<int, SoundCollection> UprankSounds;
        private static readonly Dictionary<int, SoundCollection> DownrankSounds;

        static SoundManager()
        {
            UprankSounds = new Dictionary<int, SoundCollection>();
            DownrankSounds = new Dictionary<int, SoundCollection>();
            // Indices 0 to 7 match the values in rankPrefixMap, so every mapped rank already has
            // an empty collection to add to.
            for (int i = 0; i < 8; i++)
            {
                UprankSounds[i] = new SoundCollection();
                DownrankSounds[i] = new SoundCollection();
            }
        }

        public static void ReloadSounds()
        {
            foreach (var collection in UprankSounds.Values) collection.Clear();
            foreach (var collection in DownrankSounds.Values) collection.Clear();

            string soundsPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "sounds");

            // When the folder is missing, it is created and the method returns with every list
            // empty, so nothing plays until files are added and sounds are reloaded.
            if (!Directory.Exists(soundsPath))
            {
                Directory.CreateDirectory(soundsPath);
                StyleAnnouncerPlugin.Instance.Logger.LogWarning("'sounds' folder created. Please add your audio files there.");
                return;
            }

            // Keys must match the whole file name without extension, case-sensitively: "SS.ogg"
            // maps to 5 and "downrank-A.wav" to downrank index 3. Because of this, a rank can hold
            // at most one file per extension, such as "S.wav" plus "S.ogg".
            var rankPrefixMap = new Dictionary<string, int> {
                { "D", 0 }, { "C", 1 }, { "B", 2 }, { "A", 3 },
                { "S", 4 }, { "SS", 5 }, { "SSS", 6 }, { "ULTR", 7 }
            };

            foreach (string file in Directory.GetFiles(soundsPath))
            {
                string fileName = Path.GetFileNameWithoutExtension(file);
                bool isDownrank = fileName.StartsWith("downrank-");

                // Substring(9) strips the nine-character "downrank-" prefix; names that still
                // match no key, such as "S-1.wav", are ignored.
                string baseName = isDownrank ? fileName.Substring(9) : fileName;

                if (rankPrefixMap.TryGetValue(baseName, out int rankIndex))
                {
                    if (isDownrank)
                    {
                        DownrankSounds[rankIndex].Add(file);
                    }
                    else
                    {
                        UprankSounds[rankIndex].Add(file);
                    }
                }
            }
            StyleAnnouncerPlugin.Instance.Logger.LogInfo("Sound files have been reloaded and categorized.");
        }

        /// <summary>
        /// Returns null for an index outside 0..7 or an empty collection; callers skip playing on
        /// null.
        /// </summary>
        public static string GetSoundPathForRank(int rankIndex, bool isAscending)
        {
            var rankSounds = isAscending ? UprankSounds : DownrankSounds;
            if (rankSounds.ContainsKey(rankIndex))
            {
                return rankSounds[rankIndex].GetNextSound();
            }
            return null;
        }
    }

    public class CustomSoundPlayer : MonoBehaviour
    {
        private AudioSource audioSource;

        private void Awake()
        {
            // Each player gets its own AudioSource on its own GameObject.
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
        }

        public void Play(string filePath)
        {
            // A null, empty or no-longer-existing path is dropped without logging.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return;
            StartCoroutine(PlaySoundRoutine(filePath));
        }

        private System.Collections.IEnumerator PlaySoundRoutine(string path)
        {
            // Extensions other than these three are requested with AudioType.UNKNOWN; a failed
            // load ends in the error branch below.
            AudioType audioType = AudioType.UNKNOWN;
            string extension = Path.GetExtension(path).ToLower();
            if (extension == ".wav") audioType = AudioType.WAV;
            else if (extension == ".ogg") audioType = AudioType.OGGVORBIS;
            else if (extension == ".mp3") audioType = AudioType.MPEG;

            // The using block disposes the request once the coroutine has finished with it.
            using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip("file://" + path, audioType))
            {
                yield return www.SendWebRequest();
                if (www.result == UnityWebRequest.Result.Success)
                {
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(www);
                    audioSource.volume = StyleAnnouncerPlugin.Volume.Value;
                    // PlayOneShot lets a new rank sound overlap one that is still playing.
                    audioSource.PlayOneShot(clip);
                    // Frees the loaded clip half a second after its length, once playback has
                    // ended.
                    Object.Destroy(clip, clip.length + 0.5f);
                }
                else
                {
                    StyleAnnouncerPlugin.Instance.Logger.LogError("Failed to load sound: " + www.error);
                }
            }
        }
    }

    [HarmonyPatch(typeof(StyleHUD))]
    public static class StyleHUDPatch
    {
        /// <summary>
        /// Shared by all HUD instances. It is parented to the HUD, so it is destroyed along with
        /// it, and Unity's null check then lets the next Start create a fresh one.
        /// </summary>
        private static CustomSoundPlayer soundPlayer;
        /// <summary>
        /// Written by both rank postfixes and read only by DescendRankPostfix.
        /// </summary>
        private static int lastRank = -1; // Variável para guardar o último rank

        [HarmonyPostfix]
        [HarmonyPatch("Start")]
        public static void StartPostfix(StyleHUD __instance)
        {
            if (soundPlayer == null)
            {
                GameObject playerObject = new GameObject("StyleAnnouncerSoundPlayer");
                playerObject.transform.SetParent(__instance.transform);
                soundPlayer = playerObject.AddComponent<CustomSoundPlayer>();
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch("AscendRank")]
        public static void AscendRankPostfix(StyleHUD __instance)
        {
            // There is no lastRank check here, so every AscendRank call can play a sound. With
            // sounds disabled, the early return also leaves lastRank unchanged.
            if (!StyleAnnouncerPlugin.EnableSounds.Value) return;

            string soundPath = SoundManager.GetSoundPathForRank(__instance.rankIndex, true); // true = ascendendo
            if (soundPath != null)
            {
                soundPlayer.Play(soundPath);
            }
            lastRank = __instance.rankIndex; // Atualiza o rank
        }

        [HarmonyPostfix]
        [HarmonyPatch("DescendRank")]
        public static void DescendRankPostfix(StyleHUD __instance)
        {
            if (!StyleAnnouncerPlugin.EnableSounds.Value || !StyleAnnouncerPlugin.PlayOnDownrank.Value) return;

            // Example: rising to rank 3 sets lastRank to 3, and a DescendRank that leaves
            // rankIndex at 3 plays nothing.
            if (lastRank == __instance.rankIndex) return;

            // Uses the downrank list for the new lower index, so falling to B picks from
            // "downrank-B" files.
            string soundPath = SoundManager.GetSoundPathForRank(__instance.rankIndex, false); // false = descendendo
            if (soundPath != null)
            {
                soundPlayer.Play(soundPath);
            }
            lastRank = __instance.rankIndex;
        }
    }
}
