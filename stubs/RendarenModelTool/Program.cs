// Stand-in for the model optimiser/preview tool (rendaren-model-tool.exe), which can't be had here.
// Started as `rendaren-model-tool --mode server --port N`, it connects back to the client on loopback
// port N and answers its line-delimited JSON requests ({type, op, seq, payload}, the payload itself a
// JSON string): optimize writes each input zip's content to its output folder and reports progress,
// progress answers {done, items}, getPreview answers a file address of a page that lists the output,
// clear removes the output and answers {status}.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

static class Program
{
    class Item
    {
        [JsonProperty("uid")] public string Uid;
        [JsonProperty("status")] public string Status = "pending";
        [JsonProperty("done")] public bool Done;
        [JsonIgnore] public string Output;
    }

    static readonly List<Item> Items = new List<Item>();

    static int Main(string[] args)
    {
        int port = int.Parse(args[Array.IndexOf(args, "--port") + 1]);
        using (var client = new TcpClient("127.0.0.1", port))
        using (var reader = new StreamReader(client.GetStream()))
        using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true })
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (line.Length == 0) { continue; }
                var request = JObject.Parse(line);
                string op = (string)request["op"];
                object answer = Answer(op, (string)request["payload"]);
                var response = new JObject
                {
                    ["type"] = 1, // Response
                    ["op"] = op,
                    ["seq"] = request["seq"],
                    ["payload"] = answer == null ? null : JsonConvert.SerializeObject(answer)
                };
                writer.WriteLine(response.ToString(Formatting.None));
            }
        }
        return 0;
    }

    static object Answer(string op, string payload)
    {
        lock (Items)
        {
            switch (op)
            {
                case "optimize":
                    var added = new List<Item>();
                    foreach (var param in JArray.Parse(payload))
                    {
                        string input = (string)param["input"];
                        var item = new Item
                        {
                            Uid = Guid.NewGuid().ToString("N"),
                            Output = (string)param["output"] ?? Path.Combine(Path.GetTempPath(), "rendaren-model-tool", Path.GetFileNameWithoutExtension(input ?? "model") + "-" + Items.Count)
                        };
                        Items.Add(item);
                        added.Add(item);
                        Task.Run(() => Optimize(item, input));
                    }
                    return added;
                case "progress":
                    return new { done = Items.All(i => i.Done), items = Items };
                case "getPreview":
                    var outputs = Items.Where(i => i.Status == "done").ToList();
                    if (outputs.Count == 0) { return null; }
                    string page = Path.Combine(Path.GetDirectoryName(outputs[0].Output), "preview.html");
                    File.WriteAllText(page, "<html><body>" + string.Concat(outputs.SelectMany(i => Directory.GetFiles(i.Output, "*", SearchOption.AllDirectories))
                        .Select(f => "<p><a href=\"" + new Uri(f).AbsoluteUri + "\">" + Path.GetFileName(f) + "</a></p>")) + "</body></html>");
                    return new { url = new Uri(page).AbsoluteUri };
                case "clear":
                    foreach (var item in Items.Where(i => Directory.Exists(i.Output))) { Directory.Delete(item.Output, true); }
                    Items.Clear();
                    return new { status = "ok" };
                default:
                    return new { status = "unknown operation" };
            }
        }
    }

    /// <summary>Writes the input zip's entries to the item's output folder.</summary>
    static void Optimize(Item item, string input)
    {
        string status;
        try
        {
            lock (Items) { item.Status = "running"; }
            if (Directory.Exists(item.Output)) { Directory.Delete(item.Output, true); }
            ZipFile.ExtractToDirectory(input, item.Output);
            status = "done";
        }
        catch (Exception)
        {
            status = "failed";
        }
        lock (Items) { item.Status = status; item.Done = true; }
    }
}
