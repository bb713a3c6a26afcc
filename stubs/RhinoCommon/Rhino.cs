// Stand-in for Rhino (RhinoCommon): documents, the UI thread and unit scales, as the plug-in calls them.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino
{
  public enum UnitSystem { None, Angstroms, Nanometers, Microns, Millimeters, Centimeters, Meters, Kilometers, Inches, Feet, Yards, Miles }

  public static class RhinoMath
  {
    static readonly Dictionary<UnitSystem, double> Meters = new Dictionary<UnitSystem, double>
    {
      { UnitSystem.None, 1 }, { UnitSystem.Angstroms, 1e-10 }, { UnitSystem.Nanometers, 1e-9 }, { UnitSystem.Microns, 1e-6 },
      { UnitSystem.Millimeters, 1e-3 }, { UnitSystem.Centimeters, 1e-2 }, { UnitSystem.Meters, 1 }, { UnitSystem.Kilometers, 1e3 },
      { UnitSystem.Inches, 0.0254 }, { UnitSystem.Feet, 0.3048 }, { UnitSystem.Yards, 0.9144 }, { UnitSystem.Miles, 1609.344 },
    };

    /// <summary>The factor that turns a length in <paramref name="from"/> units into <paramref name="to"/> units.</summary>
    public static double UnitScale(UnitSystem from, UnitSystem to) => Meters[from] / Meters[to];
  }

  /// <summary>Rhino's UI thread: actions run one at a time, in the order they were posted.</summary>
  public static class RhinoApp
  {
    static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
    static readonly Thread thread = new Thread(() => { foreach (var a in queue.GetConsumingEnumerable()) Run(a); }) { IsBackground = true, Name = "Rhino UI" };
    static RhinoApp() { thread.SetApartmentState(ApartmentState.STA); thread.Start(); }

    static void Run(Action a)
    {
      try { a(); } catch (Exception e) { Console.Error.WriteLine(e); }
    }

    public static void InvokeOnUiThread(Action action) => queue.Add(action);
  }

  public class RhinoDoc : IDisposable
  {
    static RhinoDoc active;
    public static RhinoDoc ActiveDoc => active ?? (active = new RhinoDoc());
    /// <summary>
    /// The template path is ignored: the document starts empty in millimetres, where Rhino loads
    /// the template's settings and contents.
    /// </summary>
    public static RhinoDoc CreateHeadless(string file3dmTemplatePath) => new RhinoDoc();

    public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
    public ObjectTable Objects { get; } = new ObjectTable();
    public ViewTable Views { get; } = new ViewTable();

    public void AdjustModelUnitSystem(UnitSystem newUnitSystem, bool scale)
    {
      if (scale)
      {
        var xform = Transform.Scale(Point3d.Origin, RhinoMath.UnitScale(ModelUnitSystem, newUnitSystem));
        foreach (var obj in Objects) obj.Geometry.Transform(xform);
      }
      ModelUnitSystem = newUnitSystem;
    }

    public void Dispose() => Objects.Clear();
  }

  public class ObjectTable : IEnumerable<RhinoObject>
  {
    readonly List<RhinoObject> objects = new List<RhinoObject>();

    public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
    {
      var obj = new RhinoObject(geometry, attributes ?? new ObjectAttributes());
      lock (objects) objects.Add(obj);
      return obj.Id;
    }

    public RhinoObject Find(Guid objectId)
    {
      lock (objects) return objects.FirstOrDefault(o => o.Id == objectId);
    }

    internal void Clear() { lock (objects) objects.Clear(); }
    public IEnumerator<RhinoObject> GetEnumerator() { lock (objects) return objects.ToList().GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public class ViewTable
  {
    public RhinoView ActiveView { get; } = new RhinoView();

    /// <summary>Draws the active view: each enabled conduit first bounds, then draws, into the view's pipeline.</summary>
    public void Redraw()
    {
      var pipeline = ActiveView.DisplayPipeline;
      pipeline.Clear();
      // Each conduit bounds and then draws before the next one starts; Rhino runs the bounding-box
      // pass for all conduits before any of them draws.
      foreach (var conduit in DisplayConduit.EnabledConduits())
      {
        conduit.OnCalculateBoundingBox(new CalculateBoundingBoxEventArgs(pipeline));
        conduit.OnPostDrawObjects(new DrawEventArgs(pipeline));
      }
    }
  }

  public class RhinoView
  {
    public RhinoViewport ActiveViewport { get; } = new RhinoViewport();
    public DisplayPipeline DisplayPipeline { get; }
    public RhinoView() { DisplayPipeline = new DisplayPipeline(ActiveViewport); }
  }
}

namespace Rhino.Runtime
{
  /// <summary>Base of Rhino's geometry classes.</summary>
  public abstract class CommonObject { }
}
