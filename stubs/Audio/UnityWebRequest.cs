// Stand-in for UnityEngine.Networking's UnityWebRequest, UnityWebRequestAsyncOperation,
// UnityWebRequestMultimedia and DownloadHandlerAudioClip: loads an audio clip from a file:// URI,
// decoding MP3 with NLayer. A missing or undecodable file gives an error result.
using System;
using System.Collections.Generic;
using System.IO;
using NLayer;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            DataProcessingError
        }

        internal AudioClip audioClip;

        public string url { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }

        // The file is read and decoded at once, so the operation is done when it is returned.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string path;
            try
            {
                var uri = new Uri(url);
                if (!uri.IsFile) throw new IOException("Only file:// URIs can be loaded here: " + url);
                path = uri.LocalPath;
                if (!File.Exists(path)) throw new FileNotFoundException("Cannot find file: " + path);
            }
            catch (Exception ex)
            {
                Finish(Result.ConnectionError, ex.Message);
                return new UnityWebRequestAsyncOperation(this);
            }

            try
            {
                audioClip = DownloadHandlerAudioClip.Decode(path);
                Finish(Result.Success, null);
            }
            catch (Exception ex)
            {
                Finish(Result.DataProcessingError, "Error decoding audio: " + ex.Message);
            }
            return new UnityWebRequestAsyncOperation(this);
        }

        private void Finish(Result result, string error)
        {
            this.result = result;
            this.error = error;
        }

        /// <summary>
        /// Empty here; in Unity, Dispose releases the request's native resources.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; }

        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
        }

        public override bool isDone => webRequest.result != UnityWebRequest.Result.InProgress;
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// audioType is ignored: this stub always decodes the file as MP3 through NLayer, whereas
        /// Unity chooses the decoder from it.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest { url = uri };
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.audioClip;

        internal static AudioClip Decode(string path)
        {
            using (var mpeg = new MpegFile(path))
            {
                var values = new List<float>();
                var buffer = new float[4096];
                int read;
                while ((read = mpeg.ReadSamples(buffer, 0, buffer.Length)) > 0) values.AddRange(new ArraySegment<float>(buffer, 0, read));
                if (mpeg.Channels <= 0 || values.Count < mpeg.Channels) throw new InvalidDataException("No audio frames");
                AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), values.Count / mpeg.Channels, mpeg.Channels, mpeg.SampleRate, false);
                values.CopyTo(0, clip.data, 0, clip.data.Length);
                return clip;
            }
        }
    }
}
