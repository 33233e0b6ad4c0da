// A plain stand-in for the Unity engine, which does not run on these machines: only the members that
// the game's code uses. WWW fetches http and https through one shared HttpClient and file:// from disk.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class MonoBehaviour
    {
    }

    public class GameObject
    {
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine(message);
        }
    }

    /// <summary>
    /// Starts fetching its url at once in the background; isDone turns true when it has ended, with
    /// the bytes or with an error.
    /// </summary>
    public class WWW
    {
        private static readonly HttpClient client = new HttpClient();
        private readonly string address;
        private readonly Task<byte[]> fetch;

        public WWW(string url)
        {
            address = url;
            if (url.StartsWith("file://"))
                fetch = File.ReadAllBytesAsync(new Uri(url).LocalPath);
            else
                fetch = client.GetByteArrayAsync(url);
        }

        public string url { get { return address; } }
        public bool isDone { get { return fetch.IsCompleted; } }
        public float progress { get { return isDone ? 1f : 0f; } }
        public string error { get { return fetch.IsFaulted ? fetch.Exception.InnerException.Message : null; } }
        public byte[] bytes { get { return fetch.IsCompletedSuccessfully ? fetch.Result : null; } }
        public string text { get { return bytes == null ? null : Encoding.UTF8.GetString(bytes); } }
    }
}
