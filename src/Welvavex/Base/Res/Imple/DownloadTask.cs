using Welvavex.Base.Util;
using UnityEngine;
using Clock = Welvavex.Base.Time.Clock;
using Logger = Welvavex.Base.Util.Logger;

namespace Welvavex.Base.Res.Imple {
    public abstract class DownloadTask
    {
        protected long timer;
        protected float progress;
        protected ResLoader loader;
        protected string name;
        protected WWW www;

        public bool IsDone { get { return www.isDone; } }
        public float Progress { get { return www.progress; } }
        public string Error { get { return www.error; } }
        public string Name { get { return name; } }
        public string Url { get { return www.url; } }
        public string Text { get { return www.text; } }
        public ResLoader Loader { get { return loader; } }

        public virtual void Init(ResLoader loader, string name)
        {
            this.loader = loader;
            this.name = name;
            this.timer = 0;
            
            // when progress is equal to zero, this happend 
            // when you download again while download a file that cannot be downloaded
            // because www's error string is updated every time when you download the file
            // it maybe not empty when you failed at the first time, and keep not empty later
            this.progress = 0;
        }

        public virtual void Release()
        {
            name = null;
            loader = null;
            www = null;
        }

        public virtual void ReqWWW()
        {
            www = loader.GetWWWFromUrl(name, false);
        }

        public virtual void FinishTask()
        {
            loader.WWWDownloadFinish(www);
        }

        public virtual void Update()
        {
            // While the request reports an error, the stall timer does not advance and no retry
            // happens.
            if (www.error != null && www.error != string.Empty)
            {
                Logger.LogWarning("www error when download: " + name + ":" + www.url + ":" + www.error);
                return;
            }
            
            // Any increase in progress, or completion, restarts the stall timer.
            if (IsDone || Progress > progress)
            {
                timer = 0;
                progress = Progress;
            }
            // here we reset download, when 10 min no progress
            if (timer >= 10 * 60 * 1000)
            {
                ReqWWW();
                timer = 0;
                progress = 0;
                Logger.LogWarning("dead link: " + name + ":" + www.url);
            }
            timer += Clock.GetInstance().SysDeltaTime;
        }
    }
}
