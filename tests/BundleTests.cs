/*
 * Drives the resource manager against a loopback server. The tests check that a requested bundle
 * arrives with its dependency, is saved locally, and is later served without new requests. They
 * also check that requests made while loading are all answered with one download per bundle.
 * ResMgr is started for each test and shut down in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Welvavex.Base.Res;
using Welvavex.Base.Res.Imple;
using Xunit;

/// <summary>
/// Bundle "a" depends on "b"; "a", "b" and "c" are only on the server at first.
/// </summary>
public class BundleTests : IDisposable
{
    private LoopbackServer server = new LoopbackServer();
    private string local = Directory.CreateTempSubdirectory().FullName;
    private List<string> ready = new List<string>();

    public BundleTests()
    {
        foreach (string name in new string[] { "a", "b", "c" })
            File.WriteAllText(Path.Combine(server.Folder, name), "bundle " + name);
        // A single line "a b": bundle a depends on b, while b and c have no line and so no
        // dependencies.
        File.WriteAllText(Path.Combine(local, "bundles.dep"), "a b\n");
        ResMgr.GetInstance().Start(server.Url, local);
    }

    public void Dispose()
    {
        ResMgr.GetInstance().Shutdown();
        server.Dispose();
    }

    [Fact]
    public void GetBundleDownloadsItWithItsDependencyThenServesItLocally()
    {
        BundleMgr().GetBundle("a", Listener("OnReady"));
        UpdateUntilReady(1);
        Assert.Equal(new string[] { "a" }, ready);
        Assert.Equal("bundle a", File.ReadAllText(Path.Combine(local, "a")));
        Assert.Equal("bundle b", File.ReadAllText(Path.Combine(local, "b")));

        // Now that a is on disk, this second request is expected to be answered before GetBundle
        // returns, with no Update.
        BundleMgr().GetBundle("a", Listener("OnReady"));
        Assert.Equal(new string[] { "a", "a" }, ready);
        Assert.Equal(1, server.Requests("a"));
        Assert.Equal(1, server.Requests("b"));
    }

    [Fact]
    public void RequestsWhileLoadingJoinOrWaitForTheNextUpdate()
    {
        // The first listener asks for c from inside its callback. The third's method takes no
        // string, so CheckParam rejects it. Only three names are expected: "a", "a", "c".
        BundleMgr().GetBundle("a", Listener("OnReadyThenGetC"));
        BundleMgr().GetBundle("a", Listener("OnReady"));
        BundleMgr().GetBundle("a", Listener("OnReadyWithoutName"));
        UpdateUntilReady(3);

        Assert.Equal(new string[] { "a", "a", "c" }, ready);
        Assert.Equal(1, server.Requests("a"));
        Assert.Equal(1, server.Requests("b"));
        Assert.Equal(1, server.Requests("c"));
    }

    private BundleMgr BundleMgr()
    {
        return ResMgr.GetInstance().BundleMgr;
    }

    private BundleLoadListener Listener(string method)
    {
        return new BundleLoadListener(this, method);
    }

    private void UpdateUntilReady(int count)
    {
        // Up to 500 frames of 10 ms, about five seconds, before the assertions check whatever
        // arrived.
        for (int i = 0; i < 500 && ready.Count < count; i++)
        {
            ResMgr.GetInstance().Update();
            Thread.Sleep(10);
        }
    }

    private void OnReady(string name)
    {
        ready.Add(name);
    }

    private void OnReadyThenGetC(string name)
    {
        ready.Add(name);
        BundleMgr().GetBundle("c", Listener("OnReady"));
    }

    private void OnReadyWithoutName()
    {
        ready.Add("without name");
    }
}
