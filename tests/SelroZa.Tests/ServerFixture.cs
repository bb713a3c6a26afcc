using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using Grasshopper.Kernel;
using Xunit;

namespace SelroZa.Tests
{
  /// <summary>Runs the job server stand-in at the address that the plug-in's settings name, on a fresh data folder.</summary>
  public class ServerFixture : IDisposable
  {
    static readonly HttpClient client = new HttpClient();
    readonly Process server;
    public string Url { get; }
    public string Data { get; } = Path.Combine(Path.GetTempPath(), "selroza-tests-" + Guid.NewGuid());

    public ServerFixture()
    {
      string bin = AppDomain.CurrentDomain.BaseDirectory;
      Url = File.ReadAllLines(Path.Combine(bin, "envFiles", ".env.release")).First(l => l.StartsWith("API_URL=")).Substring(8);
      string dll = Path.GetFullPath(Path.Combine(bin, "../../../../../stubs/JobServer/bin", new DirectoryInfo(bin).Parent.Name, "net10.0/JobServer.dll"));
      server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Url} --data \"{Data}\" --Logging:LogLevel:Default=Warning") { UseShellExecute = false });
      for (int i = 0; i < 100 && !server.HasExited; i++)
      {
        try { if (client.GetAsync(Url + "/fetchAllJobs").Result.IsSuccessStatusCode) return; } catch (AggregateException) { }
        Thread.Sleep(200);
      }
      throw new Exception($"The job server stand-in did not start on {Url}");
    }

    public void Dispose()
    {
      server.Kill();
      server.WaitForExit();
    }

    /// <summary>Removes every stored set and object, and logs Jane in to a millimetre model.</summary>
    public void Reset()
    {
      foreach (var file in Directory.GetFiles(Data, "*", SearchOption.AllDirectories)) File.Delete(file);
      Environment.SetEnvironmentVariable("USER_EMAIL", "jane@example.com");
      Rhino.RhinoDoc.ActiveDoc.ModelUnitSystem = Rhino.UnitSystem.Millimeters;
    }

    public JsonElement? Set(string id)
    {
      string path = Path.Combine(Data, id + ".json");
      return File.Exists(path) ? JsonDocument.Parse(File.ReadAllText(path)).RootElement : (JsonElement?)null;
    }

    public JsonElement SetNamed(string name) =>
      Directory.GetFiles(Data, "*.json").Select(f => JsonDocument.Parse(File.ReadAllText(f)).RootElement).Single(s => s.GetProperty("setName").GetString() == name);

    /// <summary>The stored S3 object of a model id, once it has arrived.</summary>
    public byte[] Object(string modelId)
    {
      for (int i = 0; ; i++)
      {
        string path = Directory.GetFiles(Data, modelId + ".glb", SearchOption.AllDirectories).FirstOrDefault();
        if (path != null || i == 50) return File.ReadAllBytes(path);
        Thread.Sleep(100);
      }
    }

    public void Post(string path, string json) =>
      client.PostAsync(Url + path, new StringContent(json, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();

    /// <summary>Stores a set with one measurement, and a model when a model id is given.</summary>
    public void Seed(string name, string id, string modelId = null)
    {
      Post("/scope/uploadScopeSet", $"{{\"setName\":\"{name}\",\"measurementset_id\":\"{id}\",\"measurements\":[{{\"unique_id\":\"old\"}}]}}");
      if (modelId != null)
        Post("/scope/uploadModelMetaData", $"{{\"unique_id\":\"{modelId}\",\"measurementset_id\":\"{id}\",\"fileSize\":1,\"ext\":\"glb\",\"viewType\":\"3D\"}}");
    }

    /// <summary>Places FetchAllJobs on the host and picks the named set; its index serves as {"output": index}.</summary>
    public static int Pick(Host host, string name)
    {
      var fetch = host.Place("FetchAllJobs");
      Assert.True(host.Wait(fetch, 1));
      host.PickMenuItem(fetch, name);
      return host.Components.IndexOf(fetch);
    }
  }

  [CollectionDefinition("server")]
  public class ServerCollection : ICollectionFixture<ServerFixture> { }
}
