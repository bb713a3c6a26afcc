using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace SelroZa.ServerClasses
{
  // Sends requests to the job server; the base address is the setting API_URL, read at each request
  public class Http
  {
    private static readonly HttpClient client = new HttpClient();

    private static string BaseUrl => Environment.GetEnvironmentVariable("API_URL")?.TrimEnd('/');

    // GET with the query given as name/value pairs
    public Task<HttpResponseMessage> Get(string path, Dictionary<string, string> query)
    {
      string queryString = string.Join("&", query.Select(q => Uri.EscapeDataString(q.Key) + "=" + Uri.EscapeDataString(q.Value)));
      return client.GetAsync(BaseUrl + path + "?" + queryString);
    }

    // POST with a JSON body
    public Task<HttpResponseMessage> Post(string path, string json)
    {
      return client.PostAsync(BaseUrl + path, new StringContent(json, Encoding.UTF8, "application/json"));
    }
  }
}
