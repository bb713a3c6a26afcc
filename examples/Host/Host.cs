// The example host: does Grasshopper's part for the plug-in. It loads the plug-in assembly, places its
// components, gives them their inputs, solves them on Rhino's UI thread, waits for the solves that their
// background work asks for, picks right-click menu items, redraws the views and prints what it sees.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;

public class Host
{
  public static int Main(string[] args)
  {
    var definition = JsonDocument.Parse(File.ReadAllText(args[0])).RootElement;
    new Host().Run(definition, Console.Out);
    return 0;
  }

  readonly Assembly plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SelroZa.dll"));
  readonly Dictionary<GH_Component, SemaphoreSlim> expirations = new Dictionary<GH_Component, SemaphoreSlim>();
  public List<GH_Component> Components { get; } = new List<GH_Component>();
  static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

  /// <summary>Runs the definition: its units, its components in order, then the session's redraws.</summary>
  public void Run(JsonElement definition, TextWriter output)
  {
    if (definition.TryGetProperty("units", out var units))
      RhinoDoc.ActiveDoc.ModelUnitSystem = (UnitSystem)Enum.Parse(typeof(UnitSystem), units.GetString());
    foreach (var step in definition.GetProperty("components").EnumerateArray())
    {
      var component = Place(step.GetProperty("type").GetString());
      if (step.TryGetProperty("inputs", out var inputs)) { SetInputs(component, inputs); Solve(component); }
      if (step.TryGetProperty("wait", out var wait) && !Wait(component, wait.GetInt32())) output.WriteLine("(timed out waiting for a solve)");
      if (step.TryGetProperty("pick", out var pick)) PickMenuItem(component, pick.GetString());
      output.WriteLine(Report(component));
    }
    if (definition.TryGetProperty("session", out var session))
    {
      var camera = session.GetProperty("camera");
      RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.SetCameraLocations(ToPoint(camera.GetProperty("target")), ToPoint(camera.GetProperty("location")));
      for (int i = 0; i < session.GetProperty("redraws").GetInt32(); i++)
      {
        OnUi(() => RhinoDoc.ActiveDoc.Views.Redraw());
        Thread.Sleep(100);
      }
      output.WriteLine(Drawn());
    }
  }

  /// <summary>Runs the action on Rhino's UI thread and waits for it.</summary>
  public static void OnUi(Action action)
  {
    Exception error = null;
    using (var done = new ManualResetEventSlim())
    {
      RhinoApp.InvokeOnUiThread(() => { try { action(); } catch (Exception e) { error = e; } finally { done.Set(); } });
      done.Wait();
    }
    if (error != null) throw new Exception(error.Message, error);
  }

  /// <summary>Creates a component of the plug-in by its class name and gives it its first solve.</summary>
  public GH_Component Place(string typeName)
  {
    var type = plugin.GetTypes().First(t => t.Name == typeName && typeof(GH_Component).IsAssignableFrom(t) && !t.IsAbstract);
    GH_Component component = null;
    OnUi(() => component = (GH_Component)Activator.CreateInstance(type));
    // Grasshopper reads the icon as it places a component
    using (component.Icon_24x24) { }
    var expired = new SemaphoreSlim(0);
    component.SolutionExpired += (s, e) => expired.Release();
    expirations[component] = expired;
    Components.Add(component);
    Solve(component);
    return component;
  }

  /// <summary>Sets each input from JSON: null is no data, an array is a list, other values are one item.</summary>
  public void SetInputs(GH_Component component, JsonElement inputs)
  {
    int index = 0;
    foreach (var input in inputs.EnumerateArray())
    {
      var param = component.Params.Input[index++];
      OnUi(() =>
      {
        param.ClearData();
        var items = input.ValueKind == JsonValueKind.Array ? input.EnumerateArray().ToList() : new List<JsonElement> { input };
        foreach (var item in items.Where(i => i.ValueKind != JsonValueKind.Null))
          foreach (var value in ToValues(item)) param.AddVolatileData(value);
      });
    }
  }

  /// <summary>Sets the inputs from JSON text, then solves.</summary>
  public void Solve(GH_Component component, string inputs)
  {
    SetInputs(component, JsonDocument.Parse(inputs).RootElement);
    Solve(component);
  }

  /// <summary>Solves the component, as a changed input does; the expiration that this solve raises is its own.</summary>
  public void Solve(GH_Component component) => OnUi(() => { component.ExpireSolution(true); Drain(component); });

  /// <summary>Waits for the given number of solves that the component's background work asks for.</summary>
  public bool Wait(GH_Component component, int solves)
  {
    for (int i = 0; i < solves; i++)
      if (!expirations[component].Wait(Timeout)) return false;
    OnUi(() => { });
    return true;
  }

  /// <summary>Opens the component's right-click menu and clicks the item with the given text.</summary>
  public void PickMenuItem(GH_Component component, string text) => OnUi(() =>
  {
    OpenMenu(component).OfType<ToolStripMenuItem>().First(i => i.Text == text).PerformClick();
    Drain(component);
  });

  public static IList<string> MenuItems(GH_Component component) => OpenMenu(component).Select(i => i.Text).ToList();

  /// <summary>The items that the component appends to its right-click menu; the menu gives them back when it closes.</summary>
  static List<ToolStripItem> OpenMenu(GH_Component component)
  {
    var menu = new ContextMenuStrip();
    component.AppendAdditionalMenuItems(menu);
    var items = menu.Items.OfType<ToolStripItem>().ToList();
    menu.Items.Clear();
    return items;
  }

  void Drain(GH_Component component)
  {
    while (expirations[component].Wait(0)) { }
  }

  public static string Report(GH_Component component)
  {
    var lines = new List<string> { $"{component.Name}: {component.Message}" };
    foreach (GH_RuntimeMessageLevel level in Enum.GetValues(typeof(GH_RuntimeMessageLevel)))
      lines.AddRange(component.RuntimeMessages(level).Select(m => $"  {level}: {m}"));
    foreach (var output in component.Params.Output)
      lines.AddRange(output.VolatileData.Select(d => $"  {output.Name} = " +
        (d is GH_ObjectWrapper w ? JsonSerializer.Serialize(w.Value, w.Value.GetType(), new JsonSerializerOptions { IncludeFields = true }) : d?.ToString())));
    return string.Join(Environment.NewLine, lines);
  }

  /// <summary>What the latest redraw of the active view drew.</summary>
  public static string Drawn()
  {
    var pipeline = RhinoDoc.ActiveDoc.Views.ActiveView.DisplayPipeline;
    var lines = new List<string> { $"Drawn: {pipeline.Meshes.Count} meshes, {pipeline.Curves.Count} curves, {pipeline.Dots.Count} dots" };
    lines.AddRange(pipeline.Dots.Select(d => $"  dot \"{d.text}\" at {d.point} in {d.dotColor.R},{d.dotColor.G},{d.dotColor.B}"));
    return string.Join(Environment.NewLine, lines);
  }

  IEnumerable<object> ToValues(JsonElement item)
  {
    switch (item.ValueKind)
    {
      case JsonValueKind.True: case JsonValueKind.False: return new object[] { item.GetBoolean() };
      case JsonValueKind.String: return new object[] { item.GetString() };
      case JsonValueKind.Number: return new object[] { item.GetDouble() };
    }
    if (item.TryGetProperty("output", out var output)) return Components[output.GetInt32()].Params.Output[0].VolatileData;
    if (item.TryGetProperty("point", out var point)) return new object[] { ToPoint(point) };
    if (item.TryGetProperty("plane", out var plane))
      return new object[] { new Plane(ToPoint(plane.GetProperty("origin")), (Vector3d)ToPoint(plane.GetProperty("x")), (Vector3d)ToPoint(plane.GetProperty("y"))) };
    if (item.TryGetProperty("curve", out var curve))
    {
      var polyline = new PolylineCurve(curve.EnumerateArray().Select(ToPoint));
      return new object[] { item.TryGetProperty("ref", out _) ? Reference(polyline, new GH_Curve(polyline)) : polyline };
    }
    var meshJson = item.GetProperty("mesh");
    var mesh = new Mesh();
    mesh.Vertices.AddRange(meshJson.GetProperty("vertices").EnumerateArray().Select(ToPoint));
    foreach (var f in meshJson.GetProperty("faces").EnumerateArray().Select(f => f.EnumerateArray().Select(i => i.GetInt32()).ToArray()))
      mesh.Faces.AddFace(f[0], f[1], f[2], f[f.Length - 1]);
    return new object[] { Reference(mesh, new GH_Mesh(mesh)) };
  }

  /// <summary>Adds the geometry to the active document and returns its goo, referencing that object.</summary>
  static IGH_GeometricGoo Reference(GeometryBase geometry, IGH_GeometricGoo goo)
  {
    goo.ReferenceID = RhinoDoc.ActiveDoc.Objects.Add(geometry, null);
    return goo;
  }

  static Point3d ToPoint(JsonElement xyz) => new Point3d(xyz[0].GetDouble(), xyz[1].GetDouble(), xyz[2].GetDouble());
}
