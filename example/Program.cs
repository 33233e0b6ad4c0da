/*
 * Runs from the command line in one of two ways. It can host the bundle manager, feeding GameMain
 * frames until every requested bundle is reported ready or ten seconds pass. Or it can host
 * DownMgr, blocking until its finish callback fires. The exit code is 0 on success, 1 on a failure
 * or timeout, and 2 on bad arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Welvavex.Base.Res;
using Welvavex.Base.Res.Imple;

/// <summary>
/// Plays the engine's part, a GameMain's Start, its Update as frames and its OnDestroy, plus the
/// calls a game script makes: asking for bundles, or downloading a list of files.
/// </summary>
public class Program
{
    /// <summary>
    /// Names still awaited; OnBundleReady removes each one as it arrives, and the frame loop stops
    /// once the list is empty.
    /// </summary>
    private List<string> waiting = new List<string>();

    public static int Main(string[] args)
    {
        // "bundle" needs a url, a path and at least one name, so four arguments; "download" needs
        // a folder and at least one url, so three. For example "bundle R L a b" gives names ["a",
        // "b"].
        if (args.Length >= 4 && args[0] == "bundle")
            return new Program().RunBundle(args[1], args[2], args[3..]);
        if (args.Length >= 3 && args[0] == "download")
            return RunDownload(args[1], args[2..]);

        Console.WriteLine("usage: bundle <remoteUrl> <localPath> <name>... | download <destFolder> <url>...");
        return 2;
    }

    private int RunBundle(string remoteUrl, string localPath, string[] names)
    {
        GameMain main = new GameMain();
        main.remoteUrl = remoteUrl;
        main.localPath = localPath;
        main.Start();

        // The listener holds this Program only weakly; it stays alive while RunBundle runs.
        waiting.AddRange(names);
        // All names are queued before any request, so a listener that fires during GetBundle
        // already finds its name to remove.
        foreach (string name in names)
            ResMgr.GetInstance().BundleMgr.GetBundle(name, new BundleLoadListener(this, "OnBundleReady"));

        // Each pass runs one frame and then sleeps 20 ms, so ten seconds allow about 500 frames.
        DateTime end = DateTime.Now.AddSeconds(10);
        while (waiting.Count > 0 && DateTime.Now < end)
        {
            main.Update();
            Thread.Sleep(20);
        }

        // Any name left here timed out; the names are listed before OnDestroy shuts the resource
        // code down.
        foreach (string name in waiting)
            Console.WriteLine("not ready " + name);
        main.OnDestroy();
        return waiting.Count == 0 ? 0 : 1;
    }

    /// <summary>
    /// Called by name through the BundleLoadListener; its single string parameter is the form
    /// CheckParam accepts.
    /// </summary>
    private void OnBundleReady(string name)
    {
        waiting.Remove(name);
        Console.WriteLine("ready " + name);
    }

    private static int RunDownload(string destFolder, string[] urls)
    {
        Directory.CreateDirectory(destFolder);
        DownMgr downMgr = new DownMgr();
        foreach (string url in urls)
            downMgr.AddDownloadURL(url, Path.Combine(Path.GetFullPath(destFolder), Path.GetFileName(new Uri(url).AbsolutePath)), true);
        downMgr.SetDowningHandler((string stage, int count) => Console.WriteLine(stage + " " + count));
        downMgr.SetSpeedHandler((int bytes) => Console.WriteLine("speed " + bytes));

        // The event makes the main thread wait for the finish callback, and result is read only
        // after WaitOne returns.
        bool result = false;
        ManualResetEvent done = new ManualResetEvent(false);
        downMgr.Start((string stage, bool succ) =>
        {
            Console.WriteLine(stage + " " + succ);
            result = succ;
            done.Set();
        });
        done.WaitOne();
        downMgr.Shutdown();
        return result ? 0 : 1;
    }
}
