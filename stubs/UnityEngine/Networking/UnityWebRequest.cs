// Stand-in for Unity's UnityWebRequest family: reads file: URIs from disk; there is no network.
using System;
using System.Collections;
using System.IO;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4
        }

        private readonly string uri;

        public UnityWebRequest(string url, DownloadHandler downloadHandler)
        {
            uri = url;
            this.downloadHandler = downloadHandler;
        }

        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        /// <summary>
        /// The request finishes before the operation is returned, and only absolute file URIs are
        /// read. In Unity the send is asynchronous, result stays InProgress until it ends, and http
        /// URIs go over the network.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            Uri parsed;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out parsed) || !parsed.IsFile)
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
            }
            else if (!File.Exists(parsed.LocalPath))
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
            }
            else
            {
                byte[] bytes = File.ReadAllBytes(parsed.LocalPath);
                if (downloadHandler == null || downloadHandler.Receive(Path.GetFileNameWithoutExtension(parsed.LocalPath), bytes))
                {
                    result = Result.Success;
                }
                else
                {
                    result = Result.DataProcessingError;
                    error = downloadHandler.error;
                }
            }
            return new UnityWebRequestAsyncOperation(this);
        }

        public void Dispose()
        {
            downloadHandler = null;
        }
    }

    /// <summary>
    /// Unity's version derives from AsyncOperation. Here it is a plain IEnumerator, finished at
    /// once.
    /// </summary>
    public class UnityWebRequestAsyncOperation : IEnumerator
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
        }

        private UnityWebRequest webRequest { get; set; }
        private bool isDone { get { return webRequest.result != UnityWebRequest.Result.InProgress; } }

        object IEnumerator.Current { get { return null; } }

        bool IEnumerator.MoveNext()
        {
            return !isDone;
        }

        void IEnumerator.Reset()
        {
        }
    }

    public abstract class DownloadHandler
    {
        public string error { get; protected set; }

        internal abstract bool Receive(string name, byte[] data);
    }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly AudioType audioType;

        public DownloadHandlerAudioClip(string uri, AudioType audioType)
        {
            this.audioType = audioType;
        }

        public bool streamAudio { get; set; }
        internal AudioClip audioClip { get; private set; }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            DownloadHandlerAudioClip handler = www.downloadHandler as DownloadHandlerAudioClip;
            return handler != null ? handler.audioClip : null;
        }

        /// <summary>
        /// Only Ogg Vorbis headers are read, for length, channels and rate. Unity also decodes the
        /// audio, and other formats such as WAV and MP3.
        /// </summary>
        internal override bool Receive(string name, byte[] data)
        {
            if (audioType != AudioType.OGGVORBIS)
            {
                error = "Unsupported audio type " + audioType;
                return false;
            }
            int channels;
            int rate;
            long samples;
            if (!ReadOggVorbis(data, out channels, out rate, out samples))
            {
                error = "Could not decode the Ogg Vorbis data";
                return false;
            }
            audioClip = AudioClip.FromHeader(name, (int)samples, channels, rate);
            return true;
        }

        private static bool ReadOggVorbis(byte[] data, out int channels, out int rate, out long samples)
        {
            channels = 0;
            rate = 0;
            samples = 0;
            if (data.Length < 58 || data[0] != 'O' || data[1] != 'g' || data[2] != 'g' || data[3] != 'S')
            {
                return false;
            }
            int segments = data[26];
            int header = 27 + segments;
            if (header + 16 > data.Length || data[header] != 1 || data[header + 1] != 'v' || data[header + 2] != 'o'
                || data[header + 3] != 'r' || data[header + 4] != 'b' || data[header + 5] != 'i' || data[header + 6] != 's')
            {
                return false;
            }
            channels = data[header + 11];
            rate = BitConverter.ToInt32(data, header + 12);
            for (int i = data.Length - 27; i >= 0; i--)
            {
                if (data[i] == 'O' && data[i + 1] == 'g' && data[i + 2] == 'g' && data[i + 3] == 'S')
                {
                    samples = BitConverter.ToInt64(data, i + 6);
                    break;
                }
            }
            return channels > 0 && rate > 0 && samples > 0;
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri, new DownloadHandlerAudioClip(uri, audioType));
        }
    }
}
