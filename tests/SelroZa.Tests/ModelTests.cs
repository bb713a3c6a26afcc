/*
 * Tests the 3D model jobs: creating a set with a model, creating one measured against a plane,
 * replacing a set's model, and the cases of no login and no geometry. StoredModel loads the
 * uploaded GLB through ServerFixture.Object and SharpGLTF and returns the positions of the first
 * primitive. Each assertion can therefore check both the stored JSON and the geometry. Square is a
 * 1000 mm quad on the XY plane with four vertices, so each successful upload here yields four
 * positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ghaCreateJob.CreateJobCat;
using Grasshopper.Kernel.Types;
using SharpGLTF.Schema2;
using Xunit;

namespace SelroZa.Tests
{
  [Collection("server")]
  public class ModelTests
  {
    const string Square = "{\"mesh\":{\"vertices\":[[0,0,0],[1000,0,0],[1000,1000,0],[0,1000,0]],\"faces\":[[0,1,2,3]]}}";
    readonly ServerFixture server;
    readonly Host host = new Host();

    public ModelTests(ServerFixture server)
    {
      this.server = server;
      server.Reset();
    }

    /// <summary>The stored model of a set, checked against its metadata, with the positions of its first primitive.</summary>
    List<System.Numerics.Vector3> StoredModel(System.Text.Json.JsonElement set)
    {
      var model = set.GetProperty("model");
      var bytes = server.Object(model.GetProperty("unique_id").GetString());
      // The recorded fileSize must equal the stored GLB's byte length, which ties the metadata to
      // the object.
      Assert.Equal(bytes.Length, model.GetProperty("fileSize").GetInt64());
      var glb = ModelRoot.ParseGLB(new ArraySegment<byte>(bytes));
      // Only the first mesh's first primitive is read, and the square fills it with its four
      // vertices.
      return glb.LogicalMeshes[0].Primitives[0].GetVertexAccessor("POSITION").AsVector3Array().ToList();
    }

    [Fact]
    public void Create3DStoresTheSetAndItsModelInMetres()
    {
      var create = host.Place("ProjectCreate3D");
      // SetInputs only assigns the inputs, which lets extra data be added before the single Solve
      // below. The boolean before the tolerance chooses the 3D view type.
      host.SetInputs(create, System.Text.Json.JsonDocument.Parse($"[true, [{Square}], \"Model\", [{{\"curve\":[[0,0,0],[1000,0,0]]}}], null, [\"L1\"], [\"G\"], true, 0.5]").RootElement);
      // An object deleted from the document since it was referenced is left out of the model
      create.Params.Input[1].AddVolatileData(new GH_Mesh(new Rhino.Geometry.Mesh()) { ReferenceID = Guid.NewGuid() });
      host.Solve(create);
      Assert.True(host.Wait(create, 1));

      Assert.Equal("Upload Successful", create.Message);
      var set = server.SetNamed("Model");
      Assert.Equal("3D", set.GetProperty("viewType").GetString());
      var positions = StoredModel(set);
      // Four positions means the mesh with an unknown reference added nothing.
      Assert.Equal(4, positions.Count);
      // The vertex (1000, 1000, 0) mm maps to (1, 0, -1) m under (x, z, -y).
      Assert.Contains(new System.Numerics.Vector3(1, 0, -1), positions);
    }

    [Fact]
    public void Create3DwPlaneMeasuresEachPointToThePlane()
    {
      var create = host.Place("ProjectCreate3DPlane");
      host.Solve(create, $"[true, [{Square}], \"Plane\", [{{\"point\":[100,200,50]}}], {{\"plane\":{{\"origin\":[0,0,20],\"x\":[1,0,0],\"y\":[0,1,0]}}}}, [\"P1\"], [\"G\"], false, 0.5]");
      Assert.True(host.Wait(create, 2));

      Assert.Equal("Upload Successful", create.Message);
      var set = server.SetNamed("Plane");
      var measurement = set.GetProperty("measurements")[0];
      // The start is the point itself: (100, 200, 50) mm becomes (0.1, 0.05, -0.2).
      Assert.Equal(new[] { 0.1, 0.05, -0.2 }, measurement.GetProperty("startPoint").EnumerateArray().Select(v => Math.Round(v.GetDouble(), 9)));
      // The end is the point dropped onto the plane at z = 20, so only the second coordinate
      // changes, to 0.02.
      Assert.Equal(new[] { 0.1, 0.02, -0.2 }, measurement.GetProperty("endPoint").EnumerateArray().Select(v => Math.Round(v.GetDouble(), 9)));
      // The +Z normal of an XY plane becomes +Y after the axis swap.
      Assert.Equal(new[] { 0.0, 1.0, 0.0 }, set.GetProperty("plane").GetProperty("normal").EnumerateArray().Select(v => v.GetDouble()));
      // The offset is the plane origin's 20 mm along the normal, in metres.
      Assert.Equal(0.02, set.GetProperty("plane").GetProperty("offset").GetDouble(), 9);
      // A false view-type input gives 2D.
      Assert.Equal("2D", set.GetProperty("viewType").GetString());
      Assert.Equal(4, StoredModel(set).Count);

      // A plane on the other side of the origin along its normal has a negative offset
      host.Solve(create, "[false]");
      // The false solve just before this one rearms the toggle, so this upload runs.
      host.Solve(create, $"[true, [{Square}], \"Below\", [{{\"point\":[100,200,50]}}], {{\"plane\":{{\"origin\":[0,0,-20],\"x\":[1,0,0],\"y\":[0,1,0]}}}}, [\"P1\"], [\"G\"], false, 0.5]");
      Assert.True(host.Wait(create, 2));
      Assert.Equal(-0.02, server.SetNamed("Below").GetProperty("plane").GetProperty("offset").GetDouble(), 9);
    }

    [Fact]
    public void Update3DModelReusesTheSetsModelIdOrMakesOne()
    {
      server.Seed("Bare", "id-bare");
      server.Seed("Modelled", "id-model", "m-1");
      // Each pass places its own FetchAllJobs and Update3DModel, so each of the two sets is
      // uploaded separately.
      foreach (var name in new[] { "Bare", "Modelled" })
      {
        int fetch = ServerFixture.Pick(host, name);
        var update = host.Place("Update3DModel");
        host.Solve(update, $"[true, [{Square}], {{\"output\":{fetch}}}, true]");
        Assert.True(host.Wait(update, 1));
        Assert.Equal("Upload Successful", update.Message);
      }
      // The set seeded without a model receives a newly generated Guid as its model id.
      string madeId = server.Set("id-bare").Value.GetProperty("model").GetProperty("unique_id").GetString();
      Assert.True(Guid.TryParse(madeId, out _));
      Assert.Equal(4, StoredModel(server.Set("id-bare").Value).Count);
      // The set seeded with model id m-1 keeps that id, and the object stored under it holds the
      // square.
      Assert.Equal("m-1", server.Set("id-model").Value.GetProperty("model").GetProperty("unique_id").GetString());
      Assert.Equal(4, StoredModel(server.Set("id-model").Value).Count);

      // The last component is the Update3DModel placed in the second pass of the loop.
      var component = (CreateJobComponent)host.Components.Last();
      // An unknown set id fails with the server's message even though the geometry list is empty.
      Assert.False(component.upload3DtoexistingProject("id-unknown", new List<IGH_GeometricGoo>(), true).Result);
      Assert.Equal("Set Does Not Exist", component.Message);
    }

    [Fact]
    public void ModelJobsRequireLogin()
    {
      // With the email cleared, placing the component is enough for the message to show.
      Environment.SetEnvironmentVariable("USER_EMAIL", null);
      foreach (var type in new[] { "ProjectCreate3D", "ProjectCreate3DPlane", "Update3DModel" })
        Assert.Equal("Requires Login", host.Place(type).Message);
    }

    [Fact]
    public void AModelWithoutGeometryIsNotUploaded()
    {
      server.Seed("Bare", "id-bare");
      var component = (CreateJobComponent)host.Place("Update3DModel");
      // With no geometry the upload stops before writing metadata, so the set gains no model
      // property.
      Assert.False(component.upload3DModel("id-bare", new List<IGH_GeometricGoo>(), "m-2", true).Result);
      Assert.Equal("No Geometry to Upload", component.Message);
      Assert.False(server.Set("id-bare").Value.TryGetProperty("model", out _));
    }
  }
}
