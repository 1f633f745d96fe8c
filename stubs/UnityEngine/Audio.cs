// The engine stand-in (Unity is not to be had here): audio clips loaded from files through a web
// request, and an audio source that prints what it plays, since there is no sound device here.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public class AudioClip : Object
    {
        internal string file;
        public float length { get; internal set; }
    }

    public class AudioSource : Component
    {
        private double playingUntil = double.MinValue;

        public AudioClip clip { get; set; }
        /// <summary>
        /// Unity clamps volume to the range 0 to 1, but this stub keeps any value that is set.
        /// </summary>
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isPlaying => StandInEngine.now < playingUntil;

        public void Play() => Print(clip);
        public void PlayOneShot(AudioClip oneShot) => Print(oneShot);

        private void Print(AudioClip c)
        {
            // A null clip throws here, whereas Unity's AudioSource does not throw when it is given
            // no clip.
            playingUntil = StandInEngine.now + c.length;
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[Audio] {0}: {1} ({2:0.00} s, volume {3:0.00})",
                name, Path.GetFileName(c.file), c.length, volume));
        }
    }
}

namespace UnityEngine.Networking
{
    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, audioType);
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }

    /// <summary>Reads file:// addresses only; the file is decoded when the request is sent.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private readonly string uri;
        private readonly AudioType audioType;
        internal AudioClip clip;

        internal UnityWebRequest(string uri, AudioType audioType)
        {
            this.uri = uri;
            this.audioType = audioType;
        }

        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string path = new Uri(uri).LocalPath;
            if (!File.Exists(path))
            {
                result = Result.ConnectionError;
                error = "Cannot read file " + path;
            }
            else
            {
                try
                {
                    clip = new AudioClip { file = path, length = Length(path, audioType) };
                    result = Result.Success;
                }
                catch (Exception e)
                {
                    result = Result.DataProcessingError;
                    error = "Cannot decode " + Path.GetFileName(path) + " as " + audioType + ": " + e.Message;
                }
            }
            // The operation is already done when it is returned, so the request finishes inside
            // SendWebRequest, whereas in Unity it completes on later frames.
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose()
        {
        }

        // The clip's real duration in seconds. UNKNOWN is told from the file's first bytes.
        private static float Length(string path, AudioType type)
        {
            if (type == AudioType.UNKNOWN)
            {
                string magic;
                using (var r = new BinaryReader(File.OpenRead(path))) magic = Tag(r);
                type = magic == "RIFF" ? AudioType.WAV : magic == "OggS" ? AudioType.OGGVORBIS : AudioType.MPEG;
            }
            if (type == AudioType.OGGVORBIS)
            {
                using (var reader = new NVorbis.VorbisReader(path)) return (float)reader.TotalTime.TotalSeconds;
            }
            if (type == AudioType.MPEG)
            {
                using (var mp3 = new NLayer.MpegFile(path)) return (float)mp3.Duration.TotalSeconds;
            }
            using (var r = new BinaryReader(File.OpenRead(path)))
            {
                bool riff = Tag(r) == "RIFF";
                r.ReadInt32();
                if (!riff || Tag(r) != "WAVE") throw new InvalidDataException("not a RIFF WAVE file");
                int byteRate = 0;
                while (true)
                {
                    string id = Tag(r);
                    int size = r.ReadInt32();
                    if (id == "data")
                    {
                        if (byteRate <= 0) throw new InvalidDataException("no fmt chunk");
                        return (float)Math.Min(size, r.BaseStream.Length - r.BaseStream.Position) / byteRate;
                    }
                    long next = r.BaseStream.Position + size + (size & 1);
                    if (id == "fmt ")
                    {
                        r.ReadBytes(8);
                        byteRate = r.ReadInt32();
                    }
                    r.BaseStream.Position = next;
                }
            }
        }

        private static string Tag(BinaryReader r) => Encoding.ASCII.GetString(r.ReadBytes(4));
    }
}
