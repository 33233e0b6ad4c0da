using System.IO;
using UnityEngine;
using Logger = Welvavex.Base.Util.Logger;

namespace Welvavex.Base.Res.Imple
{
    /// <summary>
    /// Maps a bundle name to its remote url, or to its copy in the local folder once it is there.
    /// </summary>
    public class ResCacheMgr
    {
        private string remoteUrl;
        private string localPath;

        public ResCacheMgr(string remoteUrl, string localPath)
        {
            this.remoteUrl = remoteUrl;
            this.localPath = localPath;
        }

        public string RemoteUrl(string name)
        {
            return remoteUrl + "/" + name;
        }

        public string AvailableUrl(string name)
        {
            string file = Path.Combine(localPath, name);
            if (File.Exists(file))
                return "file://" + Path.GetFullPath(file);
            return RemoteUrl(name);
        }

        public bool IsUrlRemote(string url)
        {
            return !url.StartsWith("file://");
        }

        /// <summary>
        /// Writes a remote url's bytes to the local file of the same name, making its folders.
        /// </summary>
        public void Save(WWW www)
        {
            string file = Path.GetFullPath(Path.Combine(localPath, www.url.Substring(remoteUrl.Length + 1)));
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, www.bytes);
        }
    }
}
