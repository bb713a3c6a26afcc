// Stand-in for Rhino (RhinoCommon): the geometry classes of Rhino.Geometry. Curves are held as polylines and
// breps and extrusions by their render meshes, which is all that the plug-in reads of them.
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Runtime;

namespace Rhino.Geometry
{
  public enum MeshType { Default, Render, Analysis, Preview, Any }

  public class MeshingParameters
  {
    public static MeshingParameters Default => new MeshingParameters();
  }

  public abstract class GeometryBase : CommonObject
  {
    public abstract ObjectType ObjectType { get; }
    internal abstract IEnumerable<Point3d> ControlPoints { get; }
    public abstract bool Transform(Transform xform);

    /// <summary>
    /// The accurate flag is ignored: the box always bounds the held points exactly.
    /// </summary>
    public BoundingBox GetBoundingBox(bool accurate)
    {
      var box = BoundingBox.Empty;
      foreach (var p in ControlPoints) box.Union(p);
      return box;
    }
  }

  /// <summary>A curve, held as the polyline through its points.</summary>
  public class Curve : GeometryBase
  {
    internal readonly List<Point3d> points;
    internal Curve(IEnumerable<Point3d> points) { this.points = points.ToList(); }

    public override ObjectType ObjectType => ObjectType.Curve;
    internal override IEnumerable<Point3d> ControlPoints => points;
    public Point3d PointAtStart => points[0];
    public Point3d PointAtEnd => points[points.Count - 1];

    public double GetLength()
    {
      double length = 0;
      for (int i = 1; i < points.Count; i++) length += points[i].DistanceTo(points[i - 1]);
      return length;
    }

    public Curve DuplicateCurve() => new PolylineCurve(points);
    /// <summary>
    /// All four tolerances are ignored and the held points are copied as they are, where Rhino
    /// builds a new polyline within them.
    /// </summary>
    public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength) => new PolylineCurve(points);

    public override bool Transform(Transform xform)
    {
      for (int i = 0; i < points.Count; i++) points[i] = xform * points[i];
      return true;
    }
  }

  public class PolylineCurve : Curve
  {
    public PolylineCurve(IEnumerable<Point3d> points) : base(points) { }
  }

  /// <summary>A mesh face; a triangle has C == D.</summary>
  public struct MeshFace
  {
    public int A, B, C, D;
    public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
    public bool IsQuad => C != D;
  }

  public class MeshVertexList : List<Point3d>
  {
    public int Add(double x, double y, double z) { Add(new Point3d(x, y, z)); return Count - 1; }
  }

  public class MeshFaceList : List<MeshFace>
  {
    public int AddFace(int a, int b, int c) => AddFace(a, b, c, c);
    public int AddFace(int a, int b, int c, int d) { Add(new MeshFace(a, b, c, d)); return Count - 1; }
  }

  public class Mesh : GeometryBase
  {
    public MeshVertexList Vertices { get; } = new MeshVertexList();
    public MeshFaceList Faces { get; } = new MeshFaceList();

    public override ObjectType ObjectType => ObjectType.Mesh;
    internal override IEnumerable<Point3d> ControlPoints => Vertices;

    /// <summary>
    /// The meshing parameters are ignored: copies of the brep's render meshes come back, where
    /// Rhino meshes the brep anew.
    /// </summary>
    public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters) => brep.meshes.Select(m => m.DuplicateMesh()).ToArray();

    public void Append(Mesh other)
    {
      int offset = Vertices.Count;
      Vertices.AddRange(other.Vertices);
      Faces.AddRange(other.Faces.Select(f => new MeshFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset)));
    }

    public Mesh DuplicateMesh()
    {
      var copy = new Mesh();
      copy.Append(this);
      return copy;
    }

    /// <summary>Drops the vertices that no face uses.</summary>
    public bool Compact()
    {
      var used = Faces.SelectMany(f => new[] { f.A, f.B, f.C, f.D }).Distinct().OrderBy(i => i).ToList();
      var map = used.Select((old, index) => (old, index)).ToDictionary(p => p.old, p => p.index);
      var kept = used.Select(i => Vertices[i]).ToList();
      Vertices.Clear();
      Vertices.AddRange(kept);
      for (int i = 0; i < Faces.Count; i++) Faces[i] = new MeshFace(map[Faces[i].A], map[Faces[i].B], map[Faces[i].C], map[Faces[i].D]);
      return true;
    }

    public override bool Transform(Transform xform)
    {
      for (int i = 0; i < Vertices.Count; i++) Vertices[i] = xform * Vertices[i];
      return true;
    }
  }

  /// <summary>A brep, held as its render meshes.</summary>
  public class Brep : GeometryBase
  {
    internal readonly List<Mesh> meshes;
    public Brep(IEnumerable<Mesh> renderMeshes) { meshes = renderMeshes.ToList(); }

    public override ObjectType ObjectType => ObjectType.Brep;
    internal override IEnumerable<Point3d> ControlPoints => meshes.SelectMany(m => m.Vertices);
    public override bool Transform(Transform xform) => meshes.All(m => m.Transform(xform));
  }

  /// <summary>An extrusion, held as its render mesh.</summary>
  public class Extrusion : GeometryBase
  {
    readonly Mesh mesh;
    public Extrusion(Mesh renderMesh) { mesh = renderMesh; }

    public override ObjectType ObjectType => ObjectType.Extrusion;
    internal override IEnumerable<Point3d> ControlPoints => mesh.Vertices;
    /// <summary>
    /// The mesh type is ignored and a copy always comes back, while Rhino gives null when no mesh
    /// of that type is cached.
    /// </summary>
    public Mesh GetMesh(MeshType meshType) => mesh.DuplicateMesh();
    public override bool Transform(Transform xform) => mesh.Transform(xform);
  }
}
