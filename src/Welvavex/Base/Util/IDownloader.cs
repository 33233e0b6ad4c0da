namespace Welvavex.Base.Util
{
    /// <summary>
    /// Fetches one url, handing on its bytes as they arrive, and calls finCB once at the end.
    /// </summary>
    public interface IDownloader
    {
        string url { get; set; }
        Void_Bool_Object finCB { get; set; }
        Void_Bytes_Int_Object downBytesCB { get; set; }
        object userData { get; set; }
        void Start(int existSize);
        void Destroy();
    }

    public static class IDownloaderFact
    {
        public static IDownloader Create()
        {
            return new HttpDownloader();
        }
    }
}
