using Grasshopper.Kernel;
using EvnoVex.Websocket;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using SelroZa;
using SelroZa.ServerClasses;

using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using SelroZa.Types;
using SelroZa.CreateJob.Types;
using System.Text.Json;

namespace SelroZa.Websocket
{
  // This defines a component that does not auto solve or auto refresh
  // This is designed to allow the user to pull the current list of jobs from the server, when they want 
  public class FetchAllJobs : WsClientComponent
  {
    internal Http http;
    internal ScoutSet outputScope;
    internal bool isFetching = false;

    /// <summary>
    /// The placeholder item is cleared on the first fetch and replaced with one item per job.
    /// </summary>
    internal List<ToolStripDropDownItem> menuList = new List<ToolStripDropDownItem>()
    {
        new ToolStripMenuItem("Choose job...")
    };
    // This is a check if the data fetching component has pull the data from the server yet
    internal bool firstPull = true;
    internal List<ScoutSet> scopes = new List<ScoutSet>();

    public FetchAllJobs()
      : base("FetchAllJobs", "FetchAll", "Fetches Jobs from a server and populates them in a dropdown list. Right Click Component to See Dropdown")
    {
      http = new Http();

    }

    // Add additional menu items to the component
    // In this case create a drop down that allows the user to pick the set they want to use
    public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
    {
      base.AppendAdditionalMenuItems(menu);
      foreach (ToolStripDropDownItem item in menuList)
      {
        menu.Items.Add(item);
      }
    }

    // Tells the Component what inputs are needed when it is added.
    // In this case it is a boolean value that tells the component to refresh the list of jobs
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
      pManager.AddBooleanParameter("Refresh", "R", "Refresh the list of jobs", GH_ParamAccess.item);
      pManager[0].Optional = true;
    }

    // Tells the Component what its output is. In this case it is the selected Scout set
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
      pManager.AddGenericParameter("Scout Scope", "SC", "Fetch All Scopes a User can see", GH_ParamAccess.item);
    }
    
    // Handles a dropdown click by picking the ScoutSet at the clicked item's index
    private void recordInput(object sender, EventArgs e)
    {
      ToolStripMenuItem button = (ToolStripMenuItem)sender;
      // Menu items and scopes are built in the same sorted order, so a menu index is also the
      // scope index.
      var index = menuList.IndexOf(button);
      if (index == -1)
      {
        return;
      }
      outputScope = scopes[index];
      ExpireSolution(true);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
      // The solve that a finished fetch asks for only clears the flag and does not fetch again; it
      // still outputs the picked set.
      bool fetched = isFetching;
      isFetching = false;

      bool refresh = false;
      DA.GetData(0, ref refresh);

      // Fetches on the first solve and whenever Refresh is true; otherwise the cached list is
      // reused.
      if (!fetched && (firstPull || refresh))
      {
        menuList.Clear();
        scopes.Clear();
        firstPull = false;
        Dictionary<string, string> query = new Dictionary<string, string>();
        query.Add("type", "listName");
        isFetching = true;
        Message = "Fetching...";
        // The request runs off the UI thread, so the solve returns at once and the menu fills in
        // later.
        Task.Run(async () =>
        {
          var response = await http.Get("/fetchAllJobs", query);
          // On failure, the lists stay empty until the next fetch.
          if (!response.IsSuccessStatusCode)
          {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to fetch jobs");
            isFetching = false;
            return;
          }
          var result = JsonSerializer.Deserialize<FetchAllJobsResult>(response.Content.ReadAsStringAsync().Result);
          var fetchedScopes = new List<ScoutSet>();
          foreach (var set in result.jobSets["sets"])
          {
            fetchedScopes.Add(new ScoutSet(set.SetName, set.Id, set.ViewType));
          }

          // Sorting by name gives an alphabetical dropdown and fixes the index mapping used by
          // recordInput.
          fetchedScopes.Sort((x, y) => x.name.CompareTo(y.name));
          // The lists are filled and the component re-solved on the UI thread, where the menu reads
          // them and Grasshopper solutions run.
          Rhino.RhinoApp.InvokeOnUiThread(() =>
          {
            scopes.AddRange(fetchedScopes);
            foreach (ScoutSet set in fetchedScopes)
            {
              ToolStripMenuItem item = new ToolStripMenuItem(set.name);
              item.Click += recordInput;
              menuList.Add(item);
            }
            Message = null;
            ExpireSolution(true);
          });
        }).ContinueWith(fetch =>
        {
          // A request or response that throws fails the fetch as a failed status does.
          AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to fetch jobs");
          isFetching = false;
        }, TaskContinuationOptions.OnlyOnFaulted);
      }
      // The earlier selection persists through refreshes, because outputScope is never cleared.
      if (outputScope != null)
      {
        Message = outputScope.name;
      }
      else
      {
        Message = null;
      }
      DA.SetData(0, outputScope);


    }

    protected override System.Drawing.Bitmap Icon
    {
      get
      {

        return SelroZa.Properties.Resources.FetchNames;
      }
    }

    /// <summary>
    /// Gets the unique ID for this component. Do not change this ID after release.
    /// </summary>
    public override Guid ComponentGuid
    {
      // Grasshopper uses this id to match saved definitions to the component, so it must never
      // change.
      get { return new Guid("7E7FD0D1-867F-4CA2-A19D-BE4F56A44B02"); }
    }
  }
}
