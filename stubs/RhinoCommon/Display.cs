// Stand-in for Rhino (RhinoCommon): Rhino.Display. Nothing is rendered: a redraw runs the enabled conduits,
// and the pipeline keeps what the latest redraw drew, so that it can be read back.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.Display
{
  public class DisplayMaterial
  {
    public Color Diffuse { get; set; }
    public DisplayMaterial(Color diffuse) { Diffuse = diffuse; }
  }

  public class RhinoViewport
  {
    public Point3d CameraLocation { get; private set; } = new Point3d(0, -10, 0);
    public Vector3d CameraDirection { get; private set; } = new Vector3d(0, 1, 0);

    public void SetCameraLocations(Point3d targetLocation, Point3d cameraLocation)
    {
      var direction = targetLocation - cameraLocation;
      direction.Unitize();
      CameraLocation = cameraLocation;
      CameraDirection = direction;
    }

    /// <summary>The camera's frame: origin at the camera, X to the right, Y up, Z pointing back from the target.</summary>
    public bool GetCameraFrame(out Plane frame)
    {
      // The frame's up starts from world Z, or world Y when looking straight along Z, in this
      // stub; Rhino takes it from the viewport's own camera up vector.
      var up = new Vector3d(0, 0, 1);
      if (Vector3d.CrossProduct(CameraDirection, up).Length < 1e-9) up = new Vector3d(0, 1, 0);
      frame = new Plane(CameraLocation, Vector3d.CrossProduct(CameraDirection, up), up);
      return true;
    }
  }

  public class DisplayPipeline
  {
    public RhinoViewport Viewport { get; }
    public List<(Mesh mesh, DisplayMaterial material)> Meshes { get; } = new List<(Mesh, DisplayMaterial)>();
    public List<(Curve curve, Color color)> Curves { get; } = new List<(Curve, Color)>();
    public List<(Point3d point, string text, Color dotColor, Color textColor)> Dots { get; } = new List<(Point3d, string, Color, Color)>();
    public BoundingBox BoundingBox { get; internal set; } = BoundingBox.Empty;

    internal DisplayPipeline(RhinoViewport viewport) { Viewport = viewport; }

    internal void Clear()
    {
      Meshes.Clear(); Curves.Clear(); Dots.Clear();
      BoundingBox = BoundingBox.Empty;
    }

    public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) => Meshes.Add((mesh, material));
    /// <summary>
    /// The thickness argument is ignored and not kept here; Rhino draws the curve that many pixels
    /// wide.
    /// </summary>
    public void DrawCurve(Curve curve, Color color, int thickness) => Curves.Add((curve, color));
    public void DrawDot(Point3d worldPosition, string text, Color dotColor, Color textColor) => Dots.Add((worldPosition, text, dotColor, textColor));
  }

  public class DrawEventArgs
  {
    public DisplayPipeline Display { get; }
    internal DrawEventArgs(DisplayPipeline display) { Display = display; }
  }

  public class CalculateBoundingBoxEventArgs : DrawEventArgs
  {
    internal CalculateBoundingBoxEventArgs(DisplayPipeline display) : base(display) { }

    public void IncludeBoundingBox(BoundingBox box)
    {
      var total = Display.BoundingBox;
      total.Union(box);
      Display.BoundingBox = total;
    }
  }

  public abstract class DisplayConduit
  {
    static readonly List<DisplayConduit> enabled = new List<DisplayConduit>();

    public bool Enabled
    {
      get { lock (enabled) return enabled.Contains(this); }
      set { lock (enabled) { enabled.Remove(this); if (value) enabled.Add(this); } }
    }

    internal static List<DisplayConduit> EnabledConduits() { lock (enabled) return enabled.ToList(); }
    internal void OnCalculateBoundingBox(CalculateBoundingBoxEventArgs e) => CalculateBoundingBox(e);
    internal void OnPostDrawObjects(DrawEventArgs e) => PostDrawObjects(e);

    protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
    protected virtual void PostDrawObjects(DrawEventArgs e) { }
  }
}
