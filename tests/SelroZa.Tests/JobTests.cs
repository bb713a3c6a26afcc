/*
 * Exercises the job components end to end against the shared local job server: listing sets,
 * creating a 1D set, replacing measurements, switching view type and deleting. Each test gets a
 * fresh Host from the field initialiser, and the constructor clears the server's stored data, so
 * every test starts with no sets. Results are read back from the server's stored JSON. Sets a test
 * needs are seeded through ServerFixture.Seed. ServerFixture.Pick returns the index of a
 * FetchAllJobs component, which other components then reference as {"output": index}.
 */
using System;
using System.Linq;
using ghaCreateJob.CreateJobCat;
using SelroZa.CreateJob.Types;
using Xunit;

namespace SelroZa.Tests
{
  [Collection("server")]
  public class JobTests
  {
    readonly ServerFixture server;
    readonly Host host = new Host();

    public JobTests(ServerFixture server)
    {
      this.server = server;
      // Reset must run before each test body because the collection shares one server. It also
      // restores the login variable and the millimetre units that the conversions below depend on.
      server.Reset();
    }

    [Fact]
    public void FetchAllJobsListsSetsByNameAndOutputsThePickedOne()
    {
      server.Seed("Beta", "id-b");
      server.Seed("Alpha", "id-a");
      var fetch = host.Components[ServerFixture.Pick(host, "Beta")];
      // The menu lists names alphabetically even though Beta was seeded first.
      Assert.Equal(new[] { "Alpha", "Beta" }, Host.MenuItems(fetch));
      Assert.True(fetch.Params.Output[0].VolatileData[0].CastTo(out ScoutSet picked));
      Assert.Equal("id-b", picked.id);
      Assert.Equal("Beta", fetch.Message);

      // The solve that a refresh's fetch asks for still outputs the picked set
      host.Solve(fetch, "[true]");
      Assert.True(host.Wait(fetch, 1));
      Assert.True(fetch.Params.Output[0].VolatileData[0].CastTo(out picked));
      Assert.Equal("id-b", picked.id);
    }

    [Fact]
    public void Create1DStoresMeasurementsInMetresAndMicrometres()
    {
      var create = host.Place("ProjectCreate1D");
      // Inputs in order are toggle, set name, curves, points, unique ids, names and tolerance. The
      // padded set name, ids and names come back trimmed, as the asserts below show.
      host.Solve(create, "[true, \" Site \", [{\"curve\":[[0,0,0],[0,3000,4000]]}], [{\"point\":[100,200,300]}], [\" L1 \",\"P1\"], [\"Walls \",\"Pts\"], 0.5]");
      Assert.True(host.Wait(create, 1));
      Assert.Equal("Upload Successful", create.Message);

      var set = server.SetNamed("Site");
      // Curves are stored before points, so index 0 is the line and index 1 the point.
      var line = set.GetProperty("measurements")[0];
      var point = set.GetProperty("measurements")[1];
      // Millimetre (x, y, z) becomes metre (x, z, -y), so the end (0, 3000, 4000) gives (0, 4,
      // -3).
      Assert.Equal(new[] { 0.0, 4.0, -3.0 }, line.GetProperty("endPoint").EnumerateArray().Select(v => v.GetDouble()));
      // The line is a 3-4-5 triangle's hypotenuse, 5000 mm or 5 m, stored in micrometres as
      // 5,000,000. The 0.5 tolerance likewise becomes 500.
      Assert.Equal(5000000, line.GetProperty("theo_measurement").GetDouble(), 6);
      Assert.Equal(500, line.GetProperty("tolerance").GetDouble(), 6);
      Assert.Equal("L1", line.GetProperty("unique_id").GetString());
      Assert.Equal("Walls", line.GetProperty("name").GetString());
      // Rounding to nine places absorbs floating error from dividing by 1000.
      Assert.Equal(new[] { 0.1, 0.3, -0.2 }, point.GetProperty("theo_coordinate").EnumerateArray().Select(v => Math.Round(v.GetDouble(), 9)));
    }

    [Fact]
    public void UpdateMeasurementsReplacesThePickedSetsMeasurements()
    {
      server.Seed("Site", "id-1");
      int fetch = ServerFixture.Pick(host, "Site");
      var update = host.Place("UpdateMeasurments");
      // Points are null, and the seeded measurement "old" must not survive, so the new list
      // replaces the old one rather than adding to it.
      host.Solve(update, $"[true, {{\"output\":{fetch}}}, [{{\"curve\":[[0,0,0],[1000,0,0]]}}], null, [\"New\"], [\"G\"], 0.25]");
      Assert.True(host.Wait(update, 1));

      Assert.Equal("Upload Successful", update.Message);
      var measurements = server.Set("id-1").Value.GetProperty("measurements");
      Assert.Equal(1, measurements.GetArrayLength());
      Assert.Equal("New", measurements[0].GetProperty("unique_id").GetString());
      // A 1000 mm curve is 1 m, stored as 1,000,000 micrometres.
      Assert.Equal(1000000, measurements[0].GetProperty("theo_measurement").GetDouble(), 6);
    }

    [Fact]
    public void UpdateViewTypeSwitchesBetween3DAnd2D()
    {
      server.Seed("Site", "id-1");
      int fetch = ServerFixture.Pick(host, "Site");
      var update = host.Place("UpdateViewType");
      // A false third input selects 2D.
      host.Solve(update, $"[true, {{\"output\":{fetch}}}, false]");
      Assert.True(host.Wait(update, 1));
      Assert.Equal("2D", server.Set("id-1").Value.GetProperty("viewType").GetString());

      // The toggle goes false before true again because a toggle held true does not rerun the
      // upload.
      host.Solve(update, $"[false, {{\"output\":{fetch}}}, true]");
      host.Solve(update, $"[true, {{\"output\":{fetch}}}, true]");
      Assert.True(host.Wait(update, 1));
      Assert.Equal("3D", server.Set("id-1").Value.GetProperty("viewType").GetString());
    }

    [Fact]
    public void DeleteMeasurementSetRemovesTheSetAndAnUnknownSetGivesTheServersError()
    {
      server.Seed("Site", "id-1");
      var component = (CreateJobComponent)host.Place("ProjectCreate1D");
      Assert.True(component.deleteMeasurementSet(new ScoutSet("Site", "id-1", null)).Result.IsSuccessStatusCode);
      Assert.Null(server.Set("id-1"));

      // The second delete still reaches the server, whose body is a JSON string, hence the quotes.
      var response = component.deleteMeasurementSet(new ScoutSet("Site", "id-1", null)).Result;
      Assert.Equal("\"Set Does Not Exist\"", response.Content.ReadAsStringAsync().Result);

      var update = host.Place("UpdateViewType");
      // The set is put straight on input 1 instead of being wired from a fetch. Its id was just
      // deleted, and the message shows the server's error text without the JSON quotes.
      update.Params.Input[1].AddVolatileData(new ScoutSet("Gone", "id-1", null));
      host.Solve(update, "[true]");
      Assert.True(host.Wait(update, 1));
      Assert.Equal("Set Does Not Exist", update.Message);
    }
  }
}
