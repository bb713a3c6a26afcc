// Stand-in for the job server: keeps each job set as a JSON file in a data folder (--data), stores S3
// objects under it (path style PUT /{bucket}/{key}), and relays session cameras over a WebSocket (/ws).
// Errors are JSON string bodies, as the plug-in reads them.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
string data = app.Configuration["data"] ?? Path.Combine(Path.GetTempPath(), "jobserver");
Directory.CreateDirectory(data);
var plain = new JsonSerializerOptions();
var sessions = new ConcurrentDictionary<string, Session>();

string SetPath(string? id) => Path.Combine(data, Path.GetFileName(id ?? "") + ".json");
JsonObject? Load(string? id) => File.Exists(SetPath(id)) ? JsonNode.Parse(File.ReadAllText(SetPath(id)))!.AsObject() : null;
void Save(JsonObject set) => File.WriteAllText(SetPath((string?)set["measurementset_id"]), set.ToJsonString());
IResult Text(string text, int status = 200) => Results.Json(text, plain, statusCode: status);
async Task<JsonObject> Body(HttpRequest request) => JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync())!.AsObject();

// Runs change on the stored set named by the body's measurementset_id, or answers that it does not exist
async Task<IResult> Update(HttpRequest request, Func<JsonObject, JsonObject, string> change)
{
  var body = await Body(request);
  var set = Load((string?)body["measurementset_id"]);
  if (set == null) return Text("Set Does Not Exist", 404);
  var answer = change(set, body);
  Save(set);
  return Text(answer);
}

app.MapGet("/fetchAllJobs", () =>
{
  var sets = Directory.GetFiles(data, "*.json").Select(f => JsonNode.Parse(File.ReadAllText(f))!)
    .Select(s => new { SetName = (string?)s["setName"], Id = (string?)s["measurementset_id"], ViewType = (string?)s["viewType"] });
  return Results.Json(new { jobSets = new { sets } }, plain);
});

app.MapPost("/scope/uploadScopeSet", async (HttpRequest request) =>
{
  var set = await Body(request);
  if (string.IsNullOrEmpty((string?)set["measurementset_id"]) || string.IsNullOrWhiteSpace((string?)set["setName"]))
    return Text("Set Id and Name are Required", 400);
  Save(set);
  return Text("Scope Set Uploaded");
});

app.MapPost("/scope/getModelId", async (HttpRequest request) =>
{
  var set = Load((string?)(await Body(request))["measurementset_id"]);
  if (set == null) return Text("Set Does Not Exist", 404);
  return Text((string?)set["model"]?["unique_id"] ?? "Set Does Not have Model");
});

app.MapPost("/scope/uploadModelMetaData", (HttpRequest request) => Update(request, (set, body) =>
{
  set["model"] = new JsonObject { ["unique_id"] = body["unique_id"]?.DeepClone(), ["fileSize"] = body["fileSize"]?.DeepClone(), ["ext"] = body["ext"]?.DeepClone() };
  set["viewType"] = body["viewType"]?.DeepClone();
  return "Model Upload Complete";
}));

app.MapPost("/scope/updateScopeSet", (HttpRequest request) => Update(request, (set, body) =>
{
  set["measurements"] = body["measurements"]?.DeepClone();
  return "Scope Set Updated";
}));

app.MapPost("/scope/updateViewType", (HttpRequest request) => Update(request, (set, body) =>
{
  set["viewType"] = body["viewType"]?.DeepClone();
  return "View Type Updated";
}));

app.MapPost("/scope/deleteScope", async (HttpRequest request) =>
{
  var path = SetPath((string?)(await Body(request))["measurementset_id"]);
  if (!File.Exists(path)) return Text("Set Does Not Exist", 404);
  File.Delete(path);
  return Text("Scope Deleted");
});

// S3 PutObject, path style; the SDK may send the body aws-chunked
app.MapPut("/{bucket}/{**key}", async (HttpRequest request, string bucket, string key) =>
{
  var body = new MemoryStream();
  await request.Body.CopyToAsync(body);
  var bytes = body.ToArray();
  bool chunked = request.Headers.ContentEncoding.ToString().Contains("aws-chunked")
              || request.Headers["x-amz-content-sha256"].ToString().StartsWith("STREAMING-");
  // Only the last segment of the bucket and of the key names the file, so the keys a/x and b/x end
  // up in the same file; S3 keeps the whole key, slashes included.
  var path = Path.Combine(data, "s3", Path.GetFileName(bucket), Path.GetFileName(key));
  Directory.CreateDirectory(Path.GetDirectoryName(path)!);
  await File.WriteAllBytesAsync(path, chunked ? DecodeChunked(bytes) : bytes);
  // This stub answers with no ETag header, whereas S3 PutObject returns the object's ETag.
  return Results.Ok();
});

app.UseWebSockets();
app.Map("/ws", async context =>
{
  if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
  var query = context.Request.Query;
  var me = new Session(await context.WebSockets.AcceptWebSocketAsync(), Guid.NewGuid().ToString(),
                       query["measurementset_id"].ToString(), query["email"].ToString(), query["userName"].ToString());
  sessions[me.ConnectionId] = me;
  try
  {
    string? message;
    while ((message = await me.ReceiveAsync()) != null)
    {
      var json = JsonNode.Parse(message);
      if ((string?)json?["action"] != "broadCastTransform") continue;
      await Broadcast(me, new JsonObject
      {
        ["event"] = "transformUpdate", ["connectionId"] = me.ConnectionId, ["email"] = me.Email,
        ["userName"] = me.UserName, ["transform"] = json!["transform"]?.DeepClone(),
      });
    }
  }
  catch (WebSocketException) { }
  sessions.TryRemove(me.ConnectionId, out _);
  await Broadcast(me, new JsonObject { ["event"] = "userLeft", ["connectionId"] = me.ConnectionId });
});

// Sends to the other connections of the same set
async Task Broadcast(Session from, JsonObject message)
{
  foreach (var other in sessions.Values.Where(s => s != from && s.SetId == from.SetId))
    await other.SendAsync(message.ToJsonString());
}

// Undoes aws-chunked encoding: "hex-size[;extensions]\r\n data \r\n" chunks, ending with a zero-size chunk
static byte[] DecodeChunked(byte[] body)
{
  var result = new MemoryStream();
  int at = 0;
  while (at < body.Length)
  {
    int lineEnd = Array.IndexOf(body, (byte)'\n', at);
    var header = Encoding.ASCII.GetString(body, at, lineEnd - at).Trim();
    // Anything after ';', such as a chunk signature, is dropped without a check, unlike S3, which
    // verifies each chunk signature of a signed streaming upload.
    int size = Convert.ToInt32(header.Split(';')[0], 16);
    if (size == 0) break;
    result.Write(body, lineEnd + 1, size);
    at = lineEnd + 1 + size + 2;
  }
  return result.ToArray();
}

app.Run();

class Session(WebSocket socket, string connectionId, string setId, string email, string userName)
{
  readonly SemaphoreSlim sendLock = new(1, 1);
  public string ConnectionId => connectionId;
  public string SetId => setId;
  public string Email => email;
  public string UserName => userName;

  public async Task<string?> ReceiveAsync()
  {
    var buffer = new byte[8192];
    var message = new MemoryStream();
    WebSocketReceiveResult result;
    do
    {
      result = await socket.ReceiveAsync(buffer, CancellationToken.None);
      if (result.MessageType == WebSocketMessageType.Close) return null;
      message.Write(buffer, 0, result.Count);
    } while (!result.EndOfMessage);
    return Encoding.UTF8.GetString(message.ToArray());
  }

  public async Task SendAsync(string text)
  {
    await sendLock.WaitAsync();
    try
    {
      if (socket.State == WebSocketState.Open)
        await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
    }
    catch (WebSocketException) { }
    finally { sendLock.Release(); }
  }
}
