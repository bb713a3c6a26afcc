/*
 * The shape the job list deserializes into: jobSets maps each group name, such as "sets", to its
 * items, whose property names match the JSON keys.
 */
using System.Collections.Generic;

namespace SelroZa.Types
{
  // The body of GET /fetchAllJobs: {"jobSets":{"sets":[{"SetName","Id","ViewType"}]}}
  public class FetchAllJobsResult
  {
    public Dictionary<string, List<JobSetItem>> jobSets { get; set; }
  }

  public class JobSetItem
  {
    public string SetName { get; set; }
    public string Id { get; set; }
    public string ViewType { get; set; }
  }
}
