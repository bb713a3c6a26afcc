namespace SelroZa.CreateJob.Types
{
  // A job set on the server, as FetchAllJobs outputs it for the update components
  public class ScoutSet
  {
    public string name;
    public string id;
    public string viewType;

    public ScoutSet()
    {
    }

    public ScoutSet(string name, string id, string viewType)
    {
      this.name = name;
      this.id = id;
      this.viewType = viewType;
    }
  }
}
