// Stand-in for Rhino (RhinoCommon): Rhino.DocObjects, the objects of a document and their attributes.
using System;
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
  /// <summary>
  /// Numbered 0 to 5 here; Rhino's ObjectType is a flags enum of bit values.
  /// </summary>
  public enum ObjectType { None, Point, Curve, Brep, Mesh, Extrusion }

  public enum ObjectColorSource { ColorFromLayer, ColorFromObject, ColorFromMaterial, ColorFromParent }

  public class ObjectAttributes
  {
    public int LayerIndex { get; set; }
    public ObjectColorSource ColorSource { get; set; }
    public Color ObjectColor { get; set; } = Color.Black;
  }

  public class Layer
  {
    public string Name { get; set; }
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ParentLayerId { get; set; }
    public Color Color { get; set; } = Color.Black;
  }

  public class RhinoObject
  {
    public Guid Id { get; } = Guid.NewGuid();
    public GeometryBase Geometry { get; }
    public ObjectAttributes Attributes { get; }

    public RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
    {
      Geometry = geometry;
      Attributes = attributes;
    }
  }
}
