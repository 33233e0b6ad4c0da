using Welvavex.Base.Util;

namespace Welvavex.Base.Res.Imple
{
    /// <summary>
    /// Downloads one file into the local folder, then hands it to its callback.
    /// </summary>
    public class WWWFileDownloadTask : DownloadTask
    {
        private Void_String_WWW callback;

        public WWWFileDownloadTask(Void_String_WWW callback)
        {
            this.callback = callback;
        }

        public override void FinishTask()
        {
            base.FinishTask();
            callback(Name, www);
        }
    }
}
