// Stand-in for the online model-generation service (a CAD system) that MainWindow calls through
// the catalogue's genApi: POST /gen, GET /status, GET /download, POST /gen-batch, GET /files.
// Jobs are done at once; a "generated" STEP is a text whose header names the model and its
// parameters, with no geometry, sent as well for each other format the window offers (parasolid,
// iges, stl). Start: GenService.exe <port>, listening on 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace GenService
{
    /// <summary>
    /// Serves one request at a time from a blocking HttpListener loop and turns any exception into
    /// a 500 carrying its message. Jobs live only in memory, keyed by twelve hex characters of a
    /// GUID, and each job has its own full GUID token that GET /files must match. GET /status only
    /// checks that the job id exists. GET /download ignores job ids: it returns the last item in
    /// any job that matches series and code, either as the same STEP text for every listed format
    /// or as a flat zip when fmt is absent.
    /// </summary>
    class Item { public string series, model; public Dictionary<string, object> @params; }
    class Batch { public List<Item> items; }
    class Job { public List<Item> Items; public string Token; }

    static class Program
    {
        static readonly Dictionary<string, Job> Jobs = new Dictionary<string, Job>();
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        static void Main(string[] args)
        {
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            http.Start();
            Console.WriteLine("generation stand-in on http://127.0.0.1:" + args[0]);
            while (true)
            {
                var ctx = http.GetContext();
                try { Handle(ctx); }
                catch (Exception ex) { Send(ctx, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message)); }
            }
        }

        static void Handle(HttpListenerContext ctx)
        {
            var q = ctx.Request.QueryString;
            string route = ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath;
            Job job;
            switch (route)
            {
                case "POST /gen":
                    SendJson(ctx, 200, new { jobId = Add(new List<Item> { Json.Deserialize<Item>(Body(ctx)) }).Key });
                    return;
                case "POST /gen-batch":
                    var items = Json.Deserialize<Batch>(Body(ctx)).items;
                    if (items == null || items.Count == 0) { SendJson(ctx, 200, new { error = "no items" }); return; }
                    var added = Add(items);
                    SendJson(ctx, 200, new { jobId = added.Key, token = added.Value.Token });
                    return;
                case "GET /status":
                    if (Jobs.ContainsKey(q["job"] ?? "")) SendJson(ctx, 200, new { state = "done", ok = true });
                    else SendJson(ctx, 200, new { state = "failed", error = "unknown job" });
                    return;
                case "GET /download":
                    var item = Jobs.Values.SelectMany(j => j.Items).LastOrDefault(i => i.series == q["series"] && i.model == q["code"]);
                    if (item == null) { Send(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("no such job")); return; }
                    if (new[] { "step", "parasolid", "iges", "stl" }.Contains(q["fmt"])) Send(ctx, 200, "application/octet-stream", Encoding.UTF8.GetBytes(Step(item)));
                    else if (q["fmt"] == null) Send(ctx, 200, "application/zip", Zip(new[] { item }, false));
                    else Send(ctx, 415, "text/plain", Encoding.UTF8.GetBytes("format not offered: " + q["fmt"]));
                    return;
                case "GET /files":
                    if (!Jobs.TryGetValue(q["job"] ?? "", out job)) Send(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("unknown job"));
                    else if (job.Token != q["token"]) Send(ctx, 403, "text/plain", Encoding.UTF8.GetBytes("wrong token"));
                    else Send(ctx, 200, "application/zip", Zip(job.Items, true));
                    return;
            }
            Send(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("not found"));
        }

        static KeyValuePair<string, Job> Add(List<Item> items)
        {
            var job = new Job { Items = items, Token = Guid.NewGuid().ToString("N") };
            string id = Guid.NewGuid().ToString("N").Substring(0, 12);
            Jobs[id] = job;
            return new KeyValuePair<string, Job>(id, job);
        }

        static string Body(HttpListenerContext ctx)
        {
            using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) return r.ReadToEnd();
        }

        static string Name(Item i) { return string.Concat((i.model ?? "model").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)); }

        /// <summary>A STEP text whose header names the model, its series and its parameters.</summary>
        static string Step(Item i)
        {
            Func<string, string> s = t => (t ?? "").Replace("'", "''");
            string pars = string.Join(";", (i.@params ?? new Dictionary<string, object>()).Select(kv => kv.Key + "=" + Convert.ToString(kv.Value, System.Globalization.CultureInfo.InvariantCulture)));
            return "ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION(('generated model " + s(i.model) + "','series " + s(i.series) + "','" + s(pars) + "'),'2;1');\n" +
                "FILE_NAME('" + s(Name(i)) + ".step','" + DateTime.UtcNow.ToString("s") + "',(''),(''),'generation stand-in','','');\n" +
                "FILE_SCHEMA(('AUTOMOTIVE_DESIGN'));\nENDSEC;\nDATA;\nENDSEC;\nEND-ISO-10303-21;\n";
        }

        /// <summary>A zip of the items' STEP files, each in a folder of its model when asked.</summary>
        static byte[] Zip(IEnumerable<Item> items, bool folders)
        {
            var ms = new MemoryStream();
            using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (var i in items)
                    using (var w = new StreamWriter(z.CreateEntry((folders ? Name(i) + "/" : "") + Name(i) + ".step").Open()))
                        w.Write(Step(i));
            return ms.ToArray();
        }

        static void SendJson(HttpListenerContext ctx, int status, object o)
        {
            Send(ctx, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(Json.Serialize(o)));
        }

        static void Send(HttpListenerContext ctx, int status, string type, byte[] body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }
    }
}
