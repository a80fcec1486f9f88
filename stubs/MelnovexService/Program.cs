// Stand-in for the job service and its Pusher channels server, which can't be had here. It serves
// only the calls that belveRix makes, in memory, from the users, applications, projects, jobs and
// files of seed.json; files are kept in a temporary folder. Its job run is a plain stand-in of the
// service's workers: it echoes the job's inputs back. Status 2 is running, 4 done, 3 failed and
// 5 halted (a value of this stand-in).
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ClosedXML.Excel;

var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
var db = JsonSerializer.Deserialize<Store>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")), options)!;
var folder = Directory.CreateTempSubdirectory("melnovex-").FullName;
foreach (var f in db.files)
{
    f.filepath = Path.Combine(folder, f.id.ToString());
    File.WriteAllText(f.filepath, f.content);
    f.content = null;
}
var secret = RandomNumberGenerator.GetBytes(32);
var lastFileId = db.files.Select(f => f.id).DefaultIfEmpty().Max();
var runs = new Dictionary<uint, CancellationTokenSource>();
var uploads = new Dictionary<(uint, string), string>();
var channels = new Dictionary<string, List<Client>>();

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
app.UseWebSockets();

// Every api/ route and broadcasting/auth need the bearer token of a user in the seed.
app.Use(async (ctx, next) =>
{
    if (ctx.Request.Path.StartsWithSegments("/api") || ctx.Request.Path.StartsWithSegments("/broadcasting"))
    {
        var user = db.users.FirstOrDefault(u => ctx.Request.Headers.Authorization.ToString() == "Bearer " + u.token);
        if (user == null)
        {
            ctx.Response.StatusCode = 401;
            await ctx.Response.WriteAsJsonAsync(new { error = "Unauthenticated." });
            return;
        }
        ctx.Items["user"] = user;
    }
    await next();
});

app.MapGet("/api/applications", () => db.applications);
app.MapGet("/api/projects", () => { lock (db) return db.projects.ToList(); });
app.MapPost("/api/projects", (Project p) =>
{
    lock (db)
    {
        p.id = db.projects.Select(x => x.id).DefaultIfEmpty().Max() + 1;
        db.projects.Add(p);
        return p;
    }
});
app.MapDelete("/api/projects/{id}", (uint id) =>
{
    lock (db)
    {
        db.projects.RemoveAll(p => p.id == id);
        db.jobs.RemoveAll(j => j.project_id == id);
        db.files.RemoveAll(f => f.project_id == id);
        return true;
    }
});
app.MapGet("/api/projects/{id}/getjobs", (uint id) => { lock (db) return db.jobs.Where(j => j.project_id == id).ToList(); });
app.MapPost("/api/projects/{id}/createjob", (uint id, Job job, HttpContext ctx) =>
{
    lock (db)
    {
        job.id = db.jobs.Select(x => x.id).DefaultIfEmpty().Max() + 1;
        job.project_id = id;
        job.user_id = ((User)ctx.Items["user"]!).id;
        db.jobs.Add(job);
        return job;
    }
});
app.MapGet("/api/jobs/{id}", (uint id) => { lock (db) return Results.Json(db.jobs.FirstOrDefault(j => j.id == id)); });
app.MapGet("/api/projects/{id}/files", (uint id) => { lock (db) return db.files.Where(f => f.project_id == id).ToList(); });
app.MapGet("/api/projects/{pid}/inputfiles/{jid}", (uint pid, uint jid) => { lock (db) return db.inputs.Where(i => i.job_id == jid).ToList(); });
app.MapPost("/api/projects/{pid}/assignfile/{jid}", (uint pid, uint jid, Assignment a) =>
{
    lock (db)
    {
        db.inputs.RemoveAll(i => i.job_id == jid && i.argument_id == a.argument_id);
        a.id = db.inputs.Select(x => x.id).DefaultIfEmpty().Max() + 1;
        a.job_id = jid;
        a.type_id = 1;
        db.inputs.Add(a);
        return a;
    }
});
app.MapGet("/api/projects/{pid}/outputfiles/{jid}", (uint pid, uint jid) => { lock (db) return db.outputs.Where(o => o.job_id == jid).ToList(); });
app.MapGet("/api/projects/{pid}/download/{fid}", (uint pid, uint fid) =>
{
    lock (db)
    {
        var file = db.files.Concat(db.outputs).FirstOrDefault(f => f.id == fid && f.project_id == pid);
        return file == null ? Results.NotFound() : Results.File(File.ReadAllBytes(file.filepath!), "application/octet-stream");
    }
});

// Chunks are joined in order; the last one stores the file under its name, replacing a file of
// that name in the project.
app.MapPost("/api/projects/{id}/uploadChunks", async (uint id, HttpRequest req) =>
{
    var form = await req.ReadFormAsync();
    var part = form.Files["file"]!;
    var name = part.FileName.EndsWith(".part") ? part.FileName[..^5] : part.FileName;
    var data = new MemoryStream();
    await part.CopyToAsync(data);
    lock (db)
    {
        if (form["is_first"] == "true")
        {
            uploads[(id, name)] = Path.Combine(folder, Guid.NewGuid() + ".part");
            File.WriteAllBytes(uploads[(id, name)], []);
        }
        if (!uploads.TryGetValue((id, name), out var path))
        {
            return Results.Json(new { error = "Chunk out of order: no upload of " + name + " has begun." }, statusCode: 409);
        }
        using (var stream = new FileStream(path, FileMode.Append)) data.WriteTo(stream);
        if (form["is_last"] != "true")
        {
            return Results.Json(new { newfiles = new List<StoredFile>(), oldfiles = new List<StoredFile>() });
        }
        uploads.Remove((id, name));
        var old = db.files.Where(f => f.project_id == id && f.filename == name).ToList();
        db.files.RemoveAll(old.Contains);
        var stored = new StoredFile { id = NextFileId(), project_id = id, filename = name, filepath = path, created_at = DateTime.UtcNow };
        db.files.Add(stored);
        return Results.Json(new { newfiles = new[] { stored }, oldfiles = old });
    }
});

app.MapPut("/api/update/{id}", (uint id, JsonObject body) =>
{
    lock (db)
    {
        var job = db.jobs.FirstOrDefault(j => j.id == id);
        if (job == null) return Results.NotFound();
        job.status = (uint)body["updatedstatus"]!;
        if (job.status == 1)
        {
            if (runs.TryGetValue(id, out var earlier)) earlier.Cancel();
            job.output = "";
            db.outputs.RemoveAll(o => o.job_id == id);
            runs[id] = new CancellationTokenSource();
            var token = runs[id].Token;
            Task.Run(() => Run(job, token));
        }
        return Results.Json(job);
    }
});
app.MapPost("/api/jobs/{id}/halt", (uint id) =>
{
    lock (db)
    {
        var job = db.jobs.FirstOrDefault(j => j.id == id);
        if (job == null) return Results.NotFound();
        if (runs.Remove(id, out var run))
        {
            run.Cancel();
            job.status = 5;
        }
        return Results.Json(job);
    }
});

// Signs socket_id:channel_name:channel_data with this stand-in's secret, as a channels server
// expects of its application's auth endpoint.
app.MapPost("/broadcasting/auth", async (HttpRequest req, HttpContext ctx) =>
{
    var form = await req.ReadFormAsync();
    var user = (User)ctx.Items["user"]!;
    var channelData = JsonSerializer.Serialize(new { user_id = user.id, user_info = new { user.name } });
    return new { auth = db.pusher_key + ":" + Sign($"{form["socket_id"]}:{form["channel_name"]}:{channelData}"), channel_data = channelData };
});

// The channels server: pusher:connection_established, pusher:subscribe checked against the
// signature, then the channel's events.
app.Map("/app/{key}", async (HttpContext ctx, string key) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest)
    {
        ctx.Response.StatusCode = 400;
        return;
    }
    var client = new Client(await ctx.WebSockets.AcceptWebSocketAsync(), $"{Random.Shared.Next()}.{Random.Shared.Next()}");
    await client.Send(new JsonObject { ["event"] = "pusher:connection_established", ["data"] = JsonSerializer.Serialize(new { client.socket_id, activity_timeout = 120 }) });
    try
    {
        string? text;
        while ((text = await client.Receive()) != null)
        {
            var message = JsonNode.Parse(text)!;
            var data = message["data"];
            var channel = (string?)data?["channel"] ?? "";
            // Only subscribe and unsubscribe are handled. Any other event, pusher:ping among them,
            // gets no reply in this stub, unlike a Pusher server, which answers pusher:ping with
            // pusher:pong.
            switch ((string?)message["event"])
            {
                case "pusher:subscribe":
                    var channelData = (string?)data!["channel_data"] ?? "";
                    // Only presence- channels are checked against the signature here, so any other
                    // channel, private- ones included, is joined without auth; a Pusher server
                    // also requires auth for private- channels.
                    if (!channel.StartsWith("presence-") || (string?)data["auth"] == key + ":" + Sign($"{client.socket_id}:{channel}:{channelData}"))
                    {
                        lock (channels) (channels.TryGetValue(channel, out var list) ? list : channels[channel] = new List<Client>()).Add(client);
                        // The presence data sent back is empty, unlike Pusher, which lists the
                        // channel's members by ids, hash and count and later announces joins with
                        // pusher_internal:member_added.
                        await client.Send(new JsonObject { ["event"] = "pusher_internal:subscription_succeeded", ["channel"] = channel, ["data"] = "{\"presence\":{}}" });
                    }
                    else
                    {
                        await client.Send(new JsonObject { ["event"] = "pusher:subscription_error", ["channel"] = channel, ["data"] = "{\"type\":\"AuthError\",\"status\":401}" });
                    }
                    break;
                case "pusher:unsubscribe":
                    lock (channels) if (channels.TryGetValue(channel, out var list)) list.Remove(client);
                    break;
            }
        }
    }
    catch (WebSocketException) { }
    finally
    {
        lock (channels) foreach (var list in channels.Values) list.Remove(client);
    }
});

app.Run();

string Sign(string text) => Convert.ToHexString(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

uint NextFileId() => ++lastFileId;

async Task Broadcast(uint job_id, string eventName, object data)
{
    List<Client> subscribers;
    lock (channels) subscribers = channels.TryGetValue("presence-jobs." + job_id, out var list) ? list.ToList() : [];
    foreach (var client in subscribers)
    {
        // These client- events come from the server itself in this stub, and client- events that a
        // subscriber sends are ignored; a Pusher server relays client- events from one subscriber
        // to the channel's other subscribers.
        await client.Send(new JsonObject { ["event"] = eventName, ["channel"] = "presence-jobs." + job_id, ["data"] = JsonSerializer.Serialize(data) });
    }
}

// Echoes the job's inputs in argument order: each input's name, then each sheet with its row
// count, one stdout line at a time; the output file "results" holds the JSON inputs merged into
// one object and each .xlsx input under "excel".
async Task Run(Job job, CancellationToken token)
{
    List<StoredFile> inputs;
    lock (db)
    {
        job.status = 2;
        inputs = db.inputs.Where(i => i.job_id == job.id).OrderBy(i => i.argument_id)
            .Select(i => db.files.FirstOrDefault(f => f.id == i.file_id)).OfType<StoredFile>().ToList();
    }
    var results = new JsonObject();
    var excel = new JsonObject();
    var lines = new List<string>();
    try
    {
        foreach (var input in inputs)
        {
            lines.Add(input.filename!);
            if (input.filename!.EndsWith(".xlsx"))
            {
                using var stream = File.OpenRead(input.filepath!);
                using var book = new XLWorkbook(stream);
                foreach (var sheet in book.Worksheets)
                {
                    var rows = new JsonArray();
                    foreach (var row in sheet.RangeUsed()?.Rows() ?? Enumerable.Empty<IXLRangeRow>())
                    {
                        rows.Add(new JsonArray(row.Cells().Select(c => c.Value.IsNumber ? JsonValue.Create(c.Value.GetNumber()) : (JsonNode)JsonValue.Create(c.Value.ToString())).ToArray()));
                    }
                    excel[sheet.Name] = rows;
                    lines.Add($"  {sheet.Name}: {rows.Count} rows");
                }
            }
            else
            {
                foreach (var (sheet, rows) in JsonNode.Parse(File.ReadAllText(input.filepath!))!.AsObject())
                {
                    results[sheet] = rows?.DeepClone();
                    lines.Add($"  {sheet}: {(rows as JsonArray)?.Count ?? 1} rows");
                }
            }
        }
    }
    catch (Exception e)
    {
        lines.Add("error: " + e.Message);
        job.status = 3;
    }
    foreach (var line in lines)
    {
        await Task.Delay(300, token).ContinueWith(_ => { });
        lock (db)
        {
            if (token.IsCancellationRequested) return;
            job.output += line + "\n";
        }
        await Broadcast(job.id, "client-stdout", new { stdout = line + "\n" });
    }
    if (excel.Count > 0) results["excel"] = excel;
    lock (db)
    {
        if (token.IsCancellationRequested) return;
        if (job.status == 2)
        {
            var path = Path.Combine(folder, Guid.NewGuid() + ".json");
            File.WriteAllText(path, results.ToJsonString());
            db.outputs.Add(new StoredFile { id = NextFileId(), project_id = job.project_id, job_id = job.id, filename = "results", filepath = path, created_at = DateTime.UtcNow });
            job.status = 4;
        }
        runs.Remove(job.id);
    }
    await Broadcast(job.id, "client-finished", new { finished = true });
}

class Store
{
    public string pusher_key { get; set; } = "";
    public List<User> users { get; set; } = [];
    public List<Application> applications { get; set; } = [];
    public List<Project> projects { get; set; } = [];
    public List<Job> jobs { get; set; } = [];
    public List<StoredFile> files { get; set; } = [];
    public List<Assignment> inputs { get; set; } = [];
    public List<StoredFile> outputs { get; set; } = [];
}
class User { public uint id { get; set; } public string name { get; set; } = ""; public string token { get; set; } = ""; }
class Application
{
    public uint id { get; set; }
    public string? executable_name { get; set; }
    public string? executable_flags { get; set; }
    public string? display_name { get; set; }
    public DateTime created_at { get; set; } = DateTime.UtcNow;
    public DateTime updated_at { get; set; } = DateTime.UtcNow;
}
class Project { public uint id { get; set; } public uint application_id { get; set; } public string? name { get; set; } public string? description { get; set; } }
class Job
{
    public uint id { get; set; }
    public DateTime created_at { get; set; } = DateTime.UtcNow;
    public string? name { get; set; }
    public uint project_id { get; set; }
    public uint priority { get; set; }
    public uint status { get; set; }
    public uint user_id { get; set; }
    public string output { get; set; } = "";
}
/// <summary>A project's input file (ProjectFile) or a job's output file (OutputFile).</summary>
class StoredFile
{
    public uint id { get; set; }
    public uint project_id { get; set; }
    public uint job_id { get; set; }
    public string? filename { get; set; }
    public string? filepath { get; set; }
    public string? content { get; set; }
    public DateTime created_at { get; set; } = DateTime.UtcNow;
}
class Assignment
{
    public uint id { get; set; }
    public uint argument_id { get; set; }
    public uint job_id { get; set; }
    public uint type_id { get; set; }
    public uint file_id { get; set; }
    public DateTime created_at { get; set; } = DateTime.UtcNow;
}

/// <summary>One WebSocket of the channels server; sends are serialized.</summary>
class Client(WebSocket socket, string socket_id)
{
    public string socket_id { get; } = socket_id;
    private readonly SemaphoreSlim gate = new(1);

    public async Task Send(JsonObject message)
    {
        await gate.WaitAsync();
        try { await socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, default); }
        catch (WebSocketException) { }
        finally { gate.Release(); }
    }

    public async Task<string?> Receive()
    {
        var buffer = new byte[8192];
        var text = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, default);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            text.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return Encoding.UTF8.GetString(text.ToArray());
    }
}
