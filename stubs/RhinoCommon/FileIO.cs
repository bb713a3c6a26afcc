// Stand-in for Rhino (RhinoCommon): Rhino.FileIO. Reading .3dm hands on to Rhino3dm, writing .glb to SharpGLTF.Core.
extern alias R3dm;
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;
using SharpGLTF.Schema2;
using R = R3dm::Rhino;
using GltfMesh = SharpGLTF.Schema2.Mesh;
using Mesh = Rhino.Geometry.Mesh;

namespace Rhino.FileIO
{
  public class File3dmObject
  {
    public GeometryBase Geometry { get; internal set; }
    public ObjectAttributes Attributes { get; internal set; }
  }

  public class File3dm
  {
    public List<Layer> AllLayers { get; } = new List<Layer>();
    public List<File3dmObject> Objects { get; } = new List<File3dmObject>();

    public static File3dm Read(string path)
    {
      var source = R.FileIO.File3dm.Read(path);
      if (source == null) return null;
      var file = new File3dm();
      foreach (var l in source.AllLayers)
        file.AllLayers.Add(new Layer { Name = l.Name, Id = l.Id, ParentLayerId = l.ParentLayerId, Color = l.Color });
      foreach (var o in source.Objects)
      {
        var geometry = Convert(o.Geometry);
        // Geometry that Convert does not handle, such as points, is dropped here, where Rhino's
        // File3dm keeps every object.
        if (geometry == null) continue;
        var attributes = new ObjectAttributes
        {
          LayerIndex = o.Attributes.LayerIndex,
          ColorSource = (ObjectColorSource)(int)o.Attributes.ColorSource,
          ObjectColor = o.Attributes.ObjectColor,
        };
        file.Objects.Add(new File3dmObject { Geometry = geometry, Attributes = attributes });
      }
      return file;
    }

    static GeometryBase Convert(R.Geometry.GeometryBase geometry)
    {
      switch (geometry)
      {
        case R.Geometry.Mesh m: return Convert(m);
        case R.Geometry.Brep b: return new Brep(b.Faces.Select(f => f.GetMesh(R.Geometry.MeshType.Render)).Where(m => m != null).Select(Convert));
        case R.Geometry.Extrusion e:
          var em = e.GetMesh(R.Geometry.MeshType.Render);
          return em == null ? null : new Extrusion(Convert(em));
        case R.Geometry.Curve c:
          if (c.TryGetPolyline(out R.Geometry.Polyline polyline))
            return new PolylineCurve(polyline.Select(p => new Point3d(p.X, p.Y, p.Z)));
          // Other curves become 33 points at equal parameter steps, so 32 straight segments, where
          // Rhino keeps the exact curve.
          var domain = c.Domain;
          return new PolylineCurve(Enumerable.Range(0, 33).Select(i => c.PointAt(domain.T0 + (domain.T1 - domain.T0) * i / 32))
                                             .Select(p => new Point3d(p.X, p.Y, p.Z)));
      }
      return null;
    }

    static Mesh Convert(R.Geometry.Mesh source)
    {
      var mesh = new Mesh();
      for (int i = 0; i < source.Vertices.Count; i++) mesh.Vertices.Add(source.Vertices[i].X, source.Vertices[i].Y, source.Vertices[i].Z);
      for (int i = 0; i < source.Faces.Count; i++) mesh.Faces.AddFace(source.Faces[i].A, source.Faces[i].B, source.Faces[i].C, source.Faces[i].D);
      return mesh;
    }
  }

  public class FileGltfWriteOptions
  {
    public bool CullBackfaces { get; set; } = true;
    public bool MapZToY { get; set; } = true;
    public bool UseDisplayColorForUnsetMaterials { get; set; } = true;
  }

  public static class FileGltf
  {
    /// <summary>Writes the document's meshes (as triangles) and curves (as line strips) in metres.</summary>
    public static bool Write(string filename, RhinoDoc doc, FileGltfWriteOptions options)
    {
      // Of the options only MapZToY is used here; CullBackfaces and
      // UseDisplayColorForUnsetMaterials are ignored and no materials or colours are written,
      // unlike Rhino's exporter.
      double scale = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
      var model = ModelRoot.CreateModel();
      var scene = model.UseScene(0);
      foreach (var obj in doc.Objects)
      {
        var meshes = obj.Geometry is Mesh m ? new[] { m }
                   : obj.Geometry is Brep b ? Mesh.CreateFromBrep(b, MeshingParameters.Default)
                   : obj.Geometry is Extrusion e ? new[] { e.GetMesh(MeshType.Default) } : new Mesh[0];
        foreach (var mesh in meshes)
        {
          var indices = mesh.Faces.SelectMany(f => f.IsQuad ? new[] { f.A, f.B, f.C, f.A, f.C, f.D } : new[] { f.A, f.B, f.C });
          AddPrimitive(model, scene, mesh.Vertices, indices, PrimitiveType.TRIANGLES, scale, options.MapZToY);
        }
        if (obj.Geometry is Curve curve)
          AddPrimitive(model, scene, curve.points, Enumerable.Range(0, curve.points.Count), PrimitiveType.LINE_STRIP, scale, options.MapZToY);
      }
      model.SaveGLB(filename);
      return true;
    }

    static void AddPrimitive(ModelRoot model, Scene scene, List<Point3d> points, IEnumerable<int> indices, PrimitiveType type, double scale, bool mapZToY)
    {
      var positions = points.SelectMany(p => mapZToY ? new[] { p.X, p.Z, -p.Y } : new[] { p.X, p.Y, p.Z })
                            .SelectMany(v => BitConverter.GetBytes((float)(v * scale))).ToArray();
      var index = indices.SelectMany(i => BitConverter.GetBytes((uint)i)).ToArray();

      var positionAccessor = model.CreateAccessor();
      positionAccessor.SetVertexData(model.UseBufferView(positions, 0, null, 0, BufferMode.ARRAY_BUFFER), 0, points.Count, DimensionType.VEC3, EncodingType.FLOAT, false);
      var indexAccessor = model.CreateAccessor();
      indexAccessor.SetIndexData(model.UseBufferView(index, 0, null, 0, BufferMode.ELEMENT_ARRAY_BUFFER), 0, index.Length / 4, IndexEncodingType.UNSIGNED_INT);

      GltfMesh mesh = model.CreateMesh();
      var primitive = mesh.CreatePrimitive();
      primitive.SetVertexAccessor("POSITION", positionAccessor);
      primitive.SetIndexAccessor(indexAccessor);
      primitive.DrawPrimitiveType = type;
      scene.CreateNode().Mesh = mesh;
    }
  }
}
