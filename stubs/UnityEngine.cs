// Stand-in for the Unity engine, which can't be had here: only what GameUpdater calls, with real HTTP and files.
using System;
using System.Collections;
using System.IO;
using System.Net.Http;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        public void StartCoroutine(IEnumerator routine)
        {
            // Runs the whole coroutine at once on the calling thread and ignores what it yields,
            // whereas Unity advances it once per frame.
            while (routine.MoveNext())
            {
            }
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public static class Application
    {
        public static string persistentDataPath = Environment.CurrentDirectory;
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { Success, ConnectionError }

        private static readonly HttpClient client = new HttpClient();
        private string url;
        public Result result;
        public string error;
        public DownloadHandler downloadHandler = new DownloadHandler();

        public static UnityWebRequest Get(string url)
        {
            return new UnityWebRequest { url = url };
        }

        public UnityWebRequest SendWebRequest()
        {
            try
            {
                using (HttpResponseMessage response = client.GetAsync(url).Result)
                {
                    downloadHandler.text = response.Content.ReadAsStringAsync().Result;
                    if (downloadHandler.path != null)
                    {
                        File.WriteAllBytes(downloadHandler.path, response.Content.ReadAsByteArrayAsync().Result);
                    }
                    response.EnsureSuccessStatusCode();
                    result = Result.Success;
                }
            }
            catch (Exception exception)
            {
                // Any failure, including a non-success HTTP status, becomes ConnectionError here,
                // whereas Unity reports a bad status as ProtocolError.
                result = Result.ConnectionError;
                error = exception.GetBaseException().Message;
            }
            return this;
        }

        public void Dispose()
        {
        }
    }

    public class DownloadHandler
    {
        public string text;
        internal string path;
    }

    public class DownloadHandlerFile : DownloadHandler
    {
        public DownloadHandlerFile(string path)
        {
            this.path = path;
        }
    }
}
