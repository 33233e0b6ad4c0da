using System.Collections.Generic;
using Welvavex.Base.Util;
using UnityEngine;
using Logger = Welvavex.Base.Util.Logger;

namespace Welvavex.Base.Res.Imple
{
    /// <summary>
    /// Runs the download tasks once a frame and finishes each one that is done.
    /// </summary>
    public class ResLoader
    {
        private ResMgr owner;
        private List<DownloadTask> tasks = new List<DownloadTask>();

        public ResLoader(ResMgr owner)
        {
            this.owner = owner;
        }

        private ResCacheMgr CacheMgr { get { return owner.CacheMgr; } }

        public void AddWWWFileDownloadTask(string name, Void_String_WWW cb, bool first)
        {
            WWWFileDownloadTask task = new WWWFileDownloadTask(cb);
            task.Init(this, name);
            task.ReqWWW();
            if (first)
                tasks.Insert(0, task);
            else
                tasks.Add(task);
        }

        public WWW GetWWWFromUrl(string name, bool local)
        {
            return new WWW(local ? CacheMgr.AvailableUrl(name) : CacheMgr.RemoteUrl(name));
        }

        public void WWWDownloadFinish(WWW www)
        {
            CacheMgr.Save(www);
        }

        /// <summary>
        /// A task that failed is dropped without FinishTask; its own Update has logged the error.
        /// </summary>
        public void Update()
        {
            // A copy is walked, since a finished task's callback may queue new tasks.
            foreach (DownloadTask task in new List<DownloadTask>(tasks))
            {
                task.Update();
                if (!task.IsDone)
                    continue;

                tasks.Remove(task);
                if (string.IsNullOrEmpty(task.Error))
                    task.FinishTask();
                task.Release();
            }
        }

        public void Shutdown()
        {
            foreach (DownloadTask task in tasks)
                task.Release();
            tasks.Clear();
        }
    }
}
