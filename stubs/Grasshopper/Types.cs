// Stand-in for Grasshopper: the data types of Grasshopper.Kernel.Types and Grasshopper.Kernel.Data.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
  public interface IGH_Goo
  {
    bool CastTo<Q>(out Q target);
  }

  public interface IGH_GeometricGoo : IGH_Goo
  {
    Guid ReferenceID { get; set; }
  }

  public abstract class GH_Goo<T> : IGH_Goo
  {
    public T Value { get; set; }

    public virtual bool CastTo<Q>(out Q target)
    {
      // This stub casts only when the value already is a Q; Grasshopper's GH_Number, GH_String and
      // similar types also convert, for example a number to text.
      if (Value is Q q) { target = q; return true; }
      target = default;
      return false;
    }

    public override string ToString() => Value?.ToString();
  }

  public abstract class GH_GeometricGoo<T> : GH_Goo<T>, IGH_GeometricGoo
  {
    public Guid ReferenceID { get; set; }
  }

  public class GH_String : GH_Goo<string> { public GH_String(string value) { Value = value; } }
  public class GH_Number : GH_Goo<double> { public GH_Number(double value) { Value = value; } }
  public class GH_Boolean : GH_Goo<bool> { public GH_Boolean(bool value) { Value = value; } }
  public class GH_Point : GH_Goo<Point3d> { public GH_Point(Point3d value) { Value = value; } }
  public class GH_Plane : GH_Goo<Plane> { public GH_Plane(Plane value) { Value = value; } }
  public class GH_Curve : GH_GeometricGoo<Curve> { public GH_Curve(Curve value) { Value = value; } }
  public class GH_Mesh : GH_GeometricGoo<Mesh> { public GH_Mesh(Mesh value) { Value = value; } }
  /// <summary>Wraps any other object that flows through a generic parameter.</summary>
  public class GH_ObjectWrapper : GH_Goo<object> { public GH_ObjectWrapper(object value) { Value = value; } }
}

namespace Grasshopper.Kernel.Data
{
  public class GH_Structure<T> where T : Kernel.Types.IGH_Goo
  {
    readonly List<T> items = new List<T>();
    public void Append(T data) => items.Add(data);
    public List<T> FlattenData() => items.ToList();
  }
}

namespace Grasshopper
{
  /// <summary>Grasshopper's application-wide objects; the stand-in has none to offer.</summary>
  public static class Instances { }
}
