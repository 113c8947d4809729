// Stand-in for the game's update/resource server: serves a folder's files on 127.0.0.1, with HEAD and Range (206).
using System;
using System.IO;
using System.Net;
using System.Threading;

public class ResourceServer
{
    private readonly HttpListener _listener = new HttpListener();
    private readonly string _folder;

    public ResourceServer(string folder, int port)
    {
        _folder = Path.GetFullPath(folder);
        _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        _listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Stop()
    {
        _listener.Close();
    }

    private void Serve()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = _listener.GetContext();
            }
            catch (Exception)
            {
                return;
            }
            try
            {
                Answer(ctx.Request, ctx.Response);
                Console.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + " " + ctx.Request.Headers["Range"] + " -> " + ctx.Response.StatusCode);
                ctx.Response.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                ctx.Response.Abort();
            }
        }
    }

    private void Answer(HttpListenerRequest req, HttpListenerResponse res)
    {
        string path = Path.GetFullPath(Path.Combine(_folder, Uri.UnescapeDataString(req.Url.AbsolutePath).TrimStart('/')));
        if (!path.StartsWith(_folder + Path.DirectorySeparatorChar) || !File.Exists(path))
        {
            res.StatusCode = 404;
            return;
        }
        byte[] data = File.ReadAllBytes(path);
        long start = 0, end = data.Length - 1;
        string range = req.Headers["Range"];
        if (range != null && range.StartsWith("bytes="))
        {
            string[] parts = range.Substring(6).Split('-');
            start = long.Parse(parts[0]);
            if (parts[1] != "")
            {
                end = Math.Min(end, long.Parse(parts[1]));
            }
            if (start > end)
            {
                res.StatusCode = 416;
                res.AddHeader("Content-Range", "bytes */" + data.Length);
                return;
            }
            res.StatusCode = 206;
            res.AddHeader("Content-Range", "bytes " + start + "-" + end + "/" + data.Length);
        }
        res.ContentLength64 = end - start + 1;
        if (req.HttpMethod != "HEAD")
        {
            res.OutputStream.Write(data, (int)start, (int)(end - start + 1));
        }
    }

    // Args: folder port. Runs until the process is stopped.
    public static void Main(string[] args)
    {
        new ResourceServer(args[0], int.Parse(args[1]));
        Console.WriteLine("Serving " + Path.GetFullPath(args[0]) + " on http://127.0.0.1:" + args[1] + "/");
        Thread.Sleep(Timeout.Infinite);
    }
}
