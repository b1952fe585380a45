// Stand-in for the Modrinth API (v2), for running and testing the installer where the real API
// cannot be reached. It answers the three requests the installer makes: a project by id or slug,
// a project's versions filtered by loader and game version, and the download of a version's file.
// Its data is catalog.json beside it; a file's bytes are made from its name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace ModrinthStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string root = "http://127.0.0.1:" + (args.Length > 0 ? int.Parse(args[0]) : 8088);
            var ser = new JavaScriptSerializer();
            string catalog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog.json");
            var projects = ser.Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(catalog));
            var files = new HashSet<string>();
            foreach (var p in projects)
                foreach (Dictionary<string, object> v in (IList)p["versions"])
                    foreach (Dictionary<string, object> f in (IList)v["files"])
                    {
                        files.Add((string)f["filename"]);
                        f["url"] = root + "/files/" + Uri.EscapeDataString((string)f["filename"]);
                    }

            var listener = new HttpListener();
            listener.Prefixes.Add(root + "/");
            listener.Start();
            Console.WriteLine("Modrinth stand-in listening on " + root + "/v2");
            while (true)
            {
                var ctx = listener.GetContext();
                try { Answer(ctx, projects, files, ser); }
                catch (Exception ex) { ctx.Response.StatusCode = 400; Console.Error.WriteLine(ex.Message); }
                ctx.Response.Close();
            }
        }

        static void Answer(HttpListenerContext ctx, List<Dictionary<string, object>> projects, HashSet<string> files, JavaScriptSerializer ser)
        {
            string[] raw = ctx.Request.RawUrl.Split(new[] { '?' }, 2);
            string[] parts = raw[0].Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            var query = (raw.Length > 1 ? raw[1] : "").Split('&').Where(q => q.Contains("="))
                .ToDictionary(q => q.Substring(0, q.IndexOf('=')), q => Uri.UnescapeDataString(q.Substring(q.IndexOf('=') + 1)));
            Dictionary<string, object> project = parts.Length >= 3 && parts[0] == "v2" && parts[1] == "project"
                ? projects.FirstOrDefault(p => (string)p["id"] == parts[2] || (string)p["slug"] == parts[2]) : null;

            if (parts.Length == 2 && parts[0] == "files" && files.Contains(parts[1]))
            {
                Send(ctx, "application/java-archive", Encoding.UTF8.GetBytes("Stand-in mod file " + parts[1]));
                return;
            }
            object body;
            if (project != null && parts.Length == 3)
                body = new Dictionary<string, object> { { "id", project["id"] }, { "slug", project["slug"] } };
            else if (project != null && parts.Length == 4 && parts[3] == "version")
                // A filter keeps a version when its list shares an entry with the one asked for.
                body = ((IList)project["versions"]).Cast<Dictionary<string, object>>().Where(v => new[] { "loaders", "game_versions" }
                    .All(k => !query.ContainsKey(k) || ser.Deserialize<string[]>(query[k]).Intersect(((IList)v[k]).Cast<string>()).Any())).ToList();
            else { ctx.Response.StatusCode = 404; return; }
            Send(ctx, "application/json", Encoding.UTF8.GetBytes(ser.Serialize(body)));
        }

        static void Send(HttpListenerContext ctx, string type, byte[] bytes)
        {
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
