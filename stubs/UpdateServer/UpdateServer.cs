// Stand-in for the game's update server, which can't be had here. It publishes one folder of game files on
// 127.0.0.1 the way the launcher reads them: /updates/manifest.json (version, news, and each file's path,
// size and SHA-256), /updates/manifest.sig (manifest.json signed with updates-private.xml, the pair of
// src/updates-public.xml) and /updates/files/<path>.
// Usage: mono UpdateServer.exe FOLDER PORT VERSION [NEWS...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public static class UpdateServer
{
    public static void Main(string[] args)
    {
        Serve(int.Parse(args[1]), Publish(args[0], args[2], args.Skip(3).ToArray()));
        Console.WriteLine("Servidor de atualização: http://127.0.0.1:" + args[1] + "/updates/"); Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>The answers for one folder: its files by "files/" and path, and the signed manifest of them.</summary>
    public static Dictionary<string, byte[]> Publish(string folder, string version, params string[] news)
    {
        folder = Path.GetFullPath(folder).TrimEnd('/') + "/"; var content = new Dictionary<string, byte[]>(); var files = new List<object>();
        foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
        {
            byte[] data = File.ReadAllBytes(file); string path = file.Substring(folder.Length); content["files/" + path] = data;
            using (var sha = SHA256.Create()) files.Add(new { path, size = data.LongLength, sha256 = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant() });
        }
        content["manifest.json"] = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { version, news, files }));
        content["manifest.sig"] = Sign(content["manifest.json"]);
        return content;
    }

    /// <summary>RSA PKCS#1 v1.5 over SHA-256, in base64, as the launcher checks manifest.sig.</summary>
    public static byte[] Sign(byte[] payload)
    {
        using (var rsa = new RSACryptoServiceProvider())
        using (var reader = new StreamReader(typeof(UpdateServer).Assembly.GetManifestResourceStream("updates-private.xml")))
        { rsa.PersistKeyInCsp = false; rsa.FromXmlString(reader.ReadToEnd()); return Encoding.ASCII.GetBytes(Convert.ToBase64String(rsa.SignData(payload, "SHA256"))); }
    }

    /// <summary>Answers GET /updates/NAME with content[NAME], or 404, on a background thread.</summary>
    public static void Serve(int port, IDictionary<string, byte[]> content)
    {
        var listener = new HttpListener(); listener.Prefixes.Add("http://127.0.0.1:" + port + "/updates/"); listener.Start();
        new Thread(delegate()
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext(); byte[] body;
                try
                {
                    if (!content.TryGetValue(Uri.UnescapeDataString(context.Request.Url.AbsolutePath).Substring("/updates/".Length), out body)) context.Response.StatusCode = 404;
                    else { context.Response.ContentLength64 = body.Length; context.Response.OutputStream.Write(body, 0, body.Length); }
                    context.Response.Close();
                }
                catch (Exception error) { Console.Error.WriteLine(error.Message); }
            }
        }) { IsBackground = true }.Start();
    }
}
