/*
 * Tests DownMgr over a loopback server. One test resumes a half-written zip by range, another
 * despite a server that sends the whole file. The file is checked against the served md5 and
 * unpacked, with .flag files left behind. Further tests take the file name from the url when the
 * destination is a folder, stop the download on Shutdown, and end the run at the failing stage.
 * Run reports the finish callback's stage and result as one string, such as "unzip True".
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Welvavex.Base.Res.Imple;
using Xunit;

public class DownloadTests : IDisposable
{
    private LoopbackServer server = new LoopbackServer();
    private string dest = Directory.CreateTempSubdirectory().FullName;
    private bool intoFolder;

    public void Dispose()
    {
        server.Dispose();
    }

    [Fact]
    public void StartResumesChecksMd5AndUnzips()
    {
        byte[] zip = ServePack(null);
        // Half the zip is written locally first, so the resumed request should send only the rest:
        // for a 300-byte zip, 150 bytes on disk and 150 sent.
        int half = zip.Length / 2;
        File.WriteAllBytes(Path.Combine(dest, "pack.zip"), zip[..half]);

        Assert.Equal("unzip True", Run("pack.zip", "pack.md5"));
        Assert.Equal(zip.Length - half, server.Sent("pack.zip"));
        Assert.Equal("one", File.ReadAllText(Path.Combine(dest, "one.txt")));
        Assert.Equal("two", File.ReadAllText(Path.Combine(dest, "sub", "two.txt")));
        Assert.True(File.Exists(Path.Combine(dest, "pack.zip.flag")));
        Assert.True(File.Exists(Path.Combine(dest, "pack.md5.flag")));
    }

    [Fact]
    public void ResumeFromAServerThatIgnoresRangeKeepsTheFileWhole()
    {
        byte[] zip = ServePack(null);
        File.WriteAllBytes(Path.Combine(dest, "pack.zip"), zip[..(zip.Length / 2)]);
        // The server now answers with a 200 and the full file; the downloader must skip the bytes
        // already on disk so the result is not doubled.
        server.IgnoreRange = true;

        Assert.Equal("unzip True", Run("pack.zip", "pack.md5"));
        Assert.Equal(zip, File.ReadAllBytes(Path.Combine(dest, "pack.zip")));
    }

    [Fact]
    public void DestinationEndingInASeparatorTakesTheFileNameFromTheUrl()
    {
        byte[] zip = ServePack(null);
        // The destination becomes dest plus a separator, a folder path. The second Run finds the
        // file complete and makes no new request.
        intoFolder = true;

        Assert.Equal("unzip True", Run("pack.zip", "pack.md5"));
        Assert.Equal(zip, File.ReadAllBytes(Path.Combine(dest, "pack.zip")));
        Assert.Equal("unzip True", Run("pack.zip", "pack.md5"));
        Assert.Equal(1, server.Requests("pack.zip"));
    }

    [Fact]
    public void ShutdownWhileDownloadingStopsTheDownload()
    {
        ServePack(null);
        // Each file waits 300 ms before being served, so Shutdown comes while the request is in
        // flight. The 700 ms sleep gives a late write time to appear.
        server.Delay = 300;
        DownMgr downMgr = new DownMgr();
        downMgr.AddDownloadURL(server.Url + "/pack.zip", Path.Combine(dest, "pack.zip"), true);
        downMgr.SetDowningHandler((string stage, int count) => { });
        downMgr.SetSpeedHandler((int bytes) => { });
        downMgr.Start((string stage, bool succ) => { });
        downMgr.Shutdown();

        Thread.Sleep(700);
        Assert.False(File.Exists(Path.Combine(dest, "pack.zip")));
    }

    [Fact]
    public void WrongMd5OrMissingFileEndsTheRunAtItsStage()
    {
        // A digest unlike the zip's own is expected to fail the md5 stage and leave neither the
        // zip nor its flag behind.
        ServePack("00000000000000000000000000000000");
        Assert.Equal("md5 False", Run("pack.zip", "pack.md5"));
        Assert.False(File.Exists(Path.Combine(dest, "pack.zip")));
        Assert.False(File.Exists(Path.Combine(dest, "pack.zip.flag")));

        // A name the server lacks gets a 404, so the run is expected to end at its download stage.
        Assert.Equal("down False", Run("missing.zip"));
    }

    /// <summary>
    /// Serves pack.zip, of one.txt and sub/two.txt, and pack.md5, holding md5 or else the zip's own.
    /// </summary>
    private byte[] ServePack(string md5)
    {
        MemoryStream ms = new MemoryStream();
        // The leaveOpen argument keeps ms usable after the archive is disposed; disposing is what
        // completes the zip before ToArray.
        using (ZipArchive archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            using (StreamWriter w = new StreamWriter(archive.CreateEntry("one.txt").Open()))
                w.Write("one");
            using (StreamWriter w = new StreamWriter(archive.CreateEntry("sub/two.txt").Open()))
                w.Write("two");
        }
        byte[] zip = ms.ToArray();
        File.WriteAllBytes(Path.Combine(server.Folder, "pack.zip"), zip);
        // The md5 file holds lowercase hex followed by a newline.
        File.WriteAllText(Path.Combine(server.Folder, "pack.md5"), (md5 ?? Convert.ToHexStringLower(MD5.HashData(zip))) + "\n");
        return zip;
    }

    private string Run(params string[] names)
    {
        DownMgr downMgr = new DownMgr();
        foreach (string name in names)
            downMgr.AddDownloadURL(server.Url + "/" + name, intoFolder ? dest + Path.DirectorySeparatorChar : Path.Combine(dest, name), true);
        downMgr.SetDowningHandler((string stage, int count) => { });
        downMgr.SetSpeedHandler((int bytes) => { });

        // TrySetResult keeps only the first finish report. Wait gives up after ten seconds, and
        // the assertion then fails the test.
        TaskCompletionSource<string> done = new TaskCompletionSource<string>();
        downMgr.Start((string stage, bool succ) => done.TrySetResult(stage + " " + succ));
        Assert.True(done.Task.Wait(10000));
        downMgr.Shutdown();
        return done.Task.Result;
    }
}
