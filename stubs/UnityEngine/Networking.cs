// Stands in for the Unity engine's UnityWebRequest with its texture and audio forms, for file://
// addresses only: the file is read and decoded for real when the request is sent.
using System;
using System.IO;
using StbImageSharp;

namespace UnityEngine.Networking
{
    public abstract class DownloadHandler
    {
        internal abstract void Receive(string path);
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, DataProcessingError }

        internal UnityWebRequest(string url, DownloadHandler handler)
        {
            this.url = url;
            downloadHandler = handler;
        }

        public string url { get; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; }

        // Done at once on the calling thread; the operation's callbacks still wait for the next frame.
        public AsyncOperation SendWebRequest()
        {
            string path = null;
            // Only file addresses can succeed in this stub; an http or https address always ends
            // in ConnectionError, whereas Unity downloads it.
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.IsFile) path = uri.LocalPath;
            if (path == null || !File.Exists(path))
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host (" + url + ")";
            }
            else
            {
                try
                {
                    downloadHandler.Receive(path);
                    result = Result.Success;
                }
                catch (Exception e)
                {
                    result = Result.DataProcessingError;
                    error = "Data processing error: " + e.Message;
                }
            }
            var op = new AsyncOperation();
            op.Finish();
            return op;
        }

        public void Dispose()
        {
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new UnityWebRequest(uri, new DownloadHandlerTexture());
    }

    public class DownloadHandlerTexture : DownloadHandler
    {
        public Texture2D texture { get; private set; }

        internal override void Receive(string path)
        {
            ImageResult image = ImageResult.FromMemory(File.ReadAllBytes(path), ColorComponents.RedGreenBlueAlpha);
            // Only the decoded width and height reach the texture; Unity's texture holds the
            // image's pixels.
            texture = new Texture2D(image.Width, image.Height) { name = Path.GetFileNameWithoutExtension(path) };
        }

        public static Texture2D GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerTexture)?.texture;
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// The stub ignores audioType and detects the format from the file's contents, whereas
        /// Unity decodes by the audio type it is given.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, new DownloadHandlerAudioClip());
    }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        public AudioClip audioClip { get; private set; }

        internal override void Receive(string path) => audioClip = AudioClip.Load(path);

        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
    }
}
