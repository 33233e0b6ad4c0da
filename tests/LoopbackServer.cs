/*
 * Test HTTP server whose single background thread answers requests one at a time from a temp
 * folder. Its counters are locked because tests read them from their own thread. Dispose closes
 * the listener, which makes GetContext throw and ends the thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// Serves the files a test writes into Folder over HTTP on 127.0.0.1, honouring "Range: bytes=N-"
/// with a 206 unless IgnoreRange is set, waits Delay ms before each file, and counts the requests
/// and the bytes sent for each file.
/// </summary>
public class LoopbackServer : IDisposable
{
    private HttpListener listener = new HttpListener();
    private Dictionary<string, int> requests = new Dictionary<string, int>();
    private Dictionary<string, int> sent = new Dictionary<string, int>();

    public string Folder = Directory.CreateTempSubdirectory().FullName;
    public string Url;
    public bool IgnoreRange;
    public int Delay;

    public LoopbackServer()
    {
        // Binding port 0 lets the system pick a free port, which is released and then claimed
        // through the HttpListener prefix.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public int Requests(string name)
    {
        return Count(requests, name);
    }

    public int Sent(string name)
    {
        return Count(sent, name);
    }

    public void Dispose()
    {
        listener.Close();
    }

    private int Count(Dictionary<string, int> counts, string name)
    {
        // Monitor locks are reentrant, so Add can call Count while already holding this lock.
        lock (counts)
        {
            int n = 0;
            counts.TryGetValue(name, out n);
            return n;
        }
    }

    private void Add(Dictionary<string, int> counts, string name, int n)
    {
        lock (counts)
        {
            counts[name] = Count(counts, name) + n;
        }
    }

    private void Serve()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = listener.GetContext();
            }
            catch (Exception)
            {
                return;
            }

            // The request path without its leading slash is the file name, e.g. "/pack.zip"
            // becomes "pack.zip". A request is counted even when the file is missing.
            string name = ctx.Request.Url.AbsolutePath.TrimStart('/');
            string file = Path.Combine(Folder, name);
            Add(requests, name, 1);
            if (!File.Exists(file))
            {
                ctx.Response.StatusCode = 404;
                ctx.Response.Close();
                continue;
            }

            // The delay applies only to files that exist.
            Thread.Sleep(Delay);
            byte[] data = File.ReadAllBytes(file);
            int from = 0;
            string range = ctx.Request.Headers["Range"];
            if (range != null && !IgnoreRange)
            {
                // Only the "bytes=N-" form is parsed: "bytes=150-" gives from 150, and for a
                // 300-byte file the header reads "bytes 150-299/300".
                from = int.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                ctx.Response.StatusCode = 206;
                ctx.Response.AddHeader("Content-Range", "bytes " + from + "-" + (data.Length - 1) + "/" + data.Length);
            }
            // With IgnoreRange set or no header, from stays 0 and the whole file goes out with the
            // default 200.
            Add(sent, name, data.Length - from);
            ctx.Response.Close(data[from..], false);
        }
    }
}
