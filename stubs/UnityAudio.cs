/*
 * Stand-in for Unity's audio and its web request loader (AudioClip, AudioSource, AudioListener,
 * AudioSettings, UnityWebRequest, UnityWebRequestMultimedia, DownloadHandlerAudioClip): not Unity's
 * code, written from the calls src/ makes. Nothing is heard, but playback positions advance with
 * the frames, and an Ogg Vorbis file is really decoded by the NVorbis package.
 */
using System;
using System.IO;
using NVorbis;

namespace UnityEngine
{
    /// <summary>
    /// A clip is built by DownloadHandlerAudioClip.Decode while SendWebRequest runs, and an
    /// AudioSource's timeSamples moves only when Frames.Run calls Advance on the sources of active
    /// objects.
    /// </summary>
    public enum AudioType { UNKNOWN = 0, OGGVORBIS = 14 }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public sealed class AudioClip : Object
    {
        internal AudioClip(int samples, int channels, int frequency, AudioDataLoadState loadState)
        {
            this.samples = samples;
            this.channels = channels;
            this.frequency = frequency;
            this.loadState = loadState;
        }

        /// <summary>Samples per channel.</summary>
        public int samples { get; }
        public int channels { get; }
        public int frequency { get; }
        public AudioDataLoadState loadState { get; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
    }

    public static class AudioSettings
    {
        public static double dspTime { get; internal set; }
    }

    public sealed class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
    }

    public sealed class AudioSource : Behaviour
    {
        private bool playing;

        public AudioClip clip { get; set; }
        public bool mute { get; set; }
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float maxDistance { get; set; } = 500f;
        public int timeSamples { get; set; }
        public bool isPlaying => playing && clip != null && !AudioListener.pause;

        public void Play()
        {
            timeSamples = 0;
            playing = clip != null;
        }

        public void Stop() => playing = false;

        /// <summary>Moves the playback position on by one frame: a loop wraps, a one-shot ends.</summary>
        internal void Advance(float deltaTime)
        {
            if (!isPlaying || clip.samples <= 0)
                return;
            long next = timeSamples + (long)Math.Round(deltaTime * clip.frequency);
            if (next < clip.samples)
                timeSamples = (int)next;
            else if (loop)
                timeSamples = (int)(next % clip.samples);
            else
            {
                timeSamples = 0;
                playing = false;
            }
        }
    }

    public class YieldInstruction
    {
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class DownloadHandler
    {
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        internal AudioClip audioClip;

        public bool compressed { get; set; }

        public static AudioClip GetContent(UnityWebRequest www) => ((DownloadHandlerAudioClip)www.downloadHandler).audioClip;

        /// <summary>
        /// Decodes every packet; data that is not Ogg Vorbis gives an empty clip whose load state
        /// is Failed, while the request itself succeeds, as Unity's does.
        /// </summary>
        internal void Decode(byte[] data)
        {
            try
            {
                using var reader = new VorbisReader(new MemoryStream(data), true);
                var buffer = new float[4096 * reader.Channels];
                long frames = 0;
                for (int read; (read = reader.ReadSamples(buffer, 0, buffer.Length)) > 0;)
                    frames += read / reader.Channels;
                audioClip = new AudioClip((int)frames, reader.Channels, reader.SampleRate,
                    frames > 0 ? AudioDataLoadState.Loaded : AudioDataLoadState.Failed);
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidDataException
                                                  or EndOfStreamException or InvalidOperationException
                                                  or IndexOutOfRangeException or NotSupportedException)
            {
                Console.WriteLine("Error: Cannot create FMOD::Sound instance: " + exception.Message);
                audioClip = new AudioClip(0, 0, 0, AudioDataLoadState.Failed);
            }
        }
    }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        internal UnityWebRequest(string uri, DownloadHandler downloadHandler)
        {
            url = uri;
            this.downloadHandler = downloadHandler;
        }

        public string url { get; }
        public DownloadHandler downloadHandler { get; }
        public Result result { get; private set; }
        public string error { get; private set; }

        /// <summary>Reads a file URI at once; the operation is done before the caller yields it.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                // Only a local file is read through the URI's path, so an http URI becomes a file
                // lookup rather than the download Unity performs, and a missing file gives
                // ConnectionError.
                byte[] data = File.ReadAllBytes(new Uri(url).LocalPath);
                result = Result.Success;
                (downloadHandler as DownloadHandlerAudioClip)?.Decode(data);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
            }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose()
        {
        }
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// The audio type is ignored and every file is decoded as Ogg Vorbis, whereas Unity picks
        /// the decoder from this argument.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new(uri, new DownloadHandlerAudioClip());
    }
}
