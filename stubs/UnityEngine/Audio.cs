// Stand-in for the Unity engine's audio (a device: nothing is heard, what plays is recorded in
// AudioSource.Played), the local-file audio request that decodes Ogg Vorbis with NVorbis, and the
// asset bundle (the placeholder bundle is a text file listing its asset names, one a line).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }
    public enum AudioType { OGGVORBIS = 14 }

    public sealed class AudioClip : Object
    {
        public float length { get; internal set; }
        public int channels { get; internal set; }
        public int frequency { get; internal set; }
    }

    public class AudioSource : Behaviour
    {
        /// <summary>Stand-in only: what was played, one line a call.</summary>
        public static readonly List<string> Played = new List<string>();

        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public bool playOnAwake { get; set; } = true;
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;

        public void Play() { Played.Add($"Play {clip?.name} loop={loop} on {name}"); }
        /// <summary>
        /// Does nothing, and Played gets no line; Unity stops the sound that is playing.
        /// </summary>
        public void Stop() { }
        public void PlayOneShot(AudioClip clip) => Played.Add($"PlayOneShot {clip.name} on {name}");
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) => Played.Add($"PlayClipAtPoint {clip.name} at {position}");
    }

    public sealed class AssetBundle : Object
    {
        private string[] _assetNames = Array.Empty<string>();

        public static AssetBundle LoadFromFile(string path) =>
            File.Exists(path) ? new AssetBundle { name = Path.GetFileName(path), _assetNames = File.ReadAllLines(path).Select(l => l.Trim()).ToArray() } : null;

        public T LoadAsset<T>(string name) where T : Object =>
            typeof(T) == typeof(GameObject) && _assetNames.Contains(name) ? new GameObject(name, true) as T : null;
    }
}

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public sealed class UnityWebRequest : IDisposable
    {
        internal AudioClip clip;
        public string url { get; }
        public string error { get; private set; }
        public bool isNetworkError => error != null;
        /// <summary>
        /// Always false here; Unity reports HTTP error codes through it.
        /// </summary>
        public bool isHttpError => false;

        internal UnityWebRequest(string url) => this.url = url;

        /// <summary>Reads the local file behind a file URL ("file:///" + absolute path) and decodes it.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var path = url.StartsWith("file://") ? url.Substring("file://".Length) : url;
            if (path.StartsWith("//")) path = path.Substring(1);
            try
            {
                using var reader = new NVorbis.VorbisReader(path);
                clip = new AudioClip { name = Path.GetFileNameWithoutExtension(path), length = (float)reader.TotalTime.TotalSeconds, channels = reader.Channels, frequency = reader.SampleRate };
            }
            catch (Exception e) { error = e.Message; }
            // The file is decoded before this returns and the operation is done at once; in Unity
            // the request completes over later frames.
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri);
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }
}
