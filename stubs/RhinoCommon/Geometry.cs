// Stand-in for Rhino (RhinoCommon): the value types of Rhino.Geometry, doing the real arithmetic.
using System;

namespace Rhino.Geometry
{
  public struct Point3d
  {
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

    public static Point3d Origin => new Point3d(0, 0, 0);
    /// <summary>
    /// All coordinates are double.MinValue in this stub, unlike Rhino, whose unset value is
    /// RhinoMath.UnsetValue.
    /// </summary>
    public static Point3d Unset => new Point3d(double.MinValue, double.MinValue, double.MinValue);

    public double DistanceTo(Point3d other) => (this - other).Length;
    public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
    public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(Point3d a, Point3d b) => !(a == b);
    public static explicit operator Vector3d(Point3d p) => new Vector3d(p.X, p.Y, p.Z);
    public override bool Equals(object obj) => obj is Point3d p && p == this;
    public override int GetHashCode() => (X, Y, Z).GetHashCode();
    public override string ToString() => $"{X},{Y},{Z}";
  }

  public struct Vector3d
  {
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

    /// <summary>
    /// double.MinValue here as well, not Rhino's RhinoMath.UnsetValue.
    /// </summary>
    public static Vector3d Unset => new Vector3d(double.MinValue, double.MinValue, double.MinValue);
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    public bool Unitize()
    {
      double l = Length;
      if (l == 0) return false;
      X /= l; Y /= l; Z /= l;
      return true;
    }

    public static Vector3d CrossProduct(Vector3d a, Vector3d b) => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static Vector3d operator *(Vector3d a, double s) => new Vector3d(a.X * s, a.Y * s, a.Z * s);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
    public override string ToString() => $"{X},{Y},{Z}";
  }

  public struct Plane
  {
    public Point3d Origin { get; set; }
    public Vector3d XAxis { get; set; }
    public Vector3d YAxis { get; set; }
    public Vector3d ZAxis { get; set; }
    public Vector3d Normal => ZAxis;

    /// <summary>A plane through origin whose X axis is along xDirection and whose Y axis lies towards yDirection.</summary>
    public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
    {
      xDirection.Unitize();
      var z = Vector3d.CrossProduct(xDirection, yDirection);
      z.Unitize();
      Origin = origin;
      XAxis = xDirection;
      ZAxis = z;
      YAxis = Vector3d.CrossProduct(z, xDirection);
    }

    public Point3d ClosestPoint(Point3d point) => point + ZAxis * -((point - Origin) * ZAxis);
  }

  public struct BoundingBox
  {
    public Point3d Min { get; set; }
    public Point3d Max { get; set; }
    public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }

    public static BoundingBox Empty => new BoundingBox(new Point3d(1, 1, 1), new Point3d(-1, -1, -1));
    public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
    public Point3d Center => new Point3d((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);
    public Vector3d Diagonal => Max - Min;

    public void Union(BoundingBox other)
    {
      if (!other.IsValid) return;
      if (!IsValid) { this = other; return; }
      Min = new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
      Max = new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
    }

    public void Union(Point3d point) => Union(new BoundingBox(point, point));
  }

  public struct Transform
  {
    public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;

    public static Transform Identity => new Transform { M00 = 1, M11 = 1, M22 = 1, M33 = 1 };
    public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);

    public static Transform Translation(double dx, double dy, double dz)
    {
      var t = Identity;
      t.M03 = dx; t.M13 = dy; t.M23 = dz;
      return t;
    }

    public static Transform Scale(Point3d anchor, double scaleFactor)
    {
      var t = Identity;
      t.M00 = t.M11 = t.M22 = scaleFactor;
      t.M03 = anchor.X * (1 - scaleFactor); t.M13 = anchor.Y * (1 - scaleFactor); t.M23 = anchor.Z * (1 - scaleFactor);
      return t;
    }

    double this[int r, int c] => new[] { M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33 }[r * 4 + c];

    public static Transform operator *(Transform a, Transform b)
    {
      var m = new double[16];
      for (int r = 0; r < 4; r++)
        for (int c = 0; c < 4; c++)
          for (int k = 0; k < 4; k++)
            m[r * 4 + c] += a[r, k] * b[k, c];
      return new Transform
      {
        M00 = m[0], M01 = m[1], M02 = m[2], M03 = m[3], M10 = m[4], M11 = m[5], M12 = m[6], M13 = m[7],
        M20 = m[8], M21 = m[9], M22 = m[10], M23 = m[11], M30 = m[12], M31 = m[13], M32 = m[14], M33 = m[15],
      };
    }

    public static Point3d operator *(Transform t, Point3d p)
    {
      double w = t.M30 * p.X + t.M31 * p.Y + t.M32 * p.Z + t.M33;
      return new Point3d((t.M00 * p.X + t.M01 * p.Y + t.M02 * p.Z + t.M03) / w,
                         (t.M10 * p.X + t.M11 * p.Y + t.M12 * p.Z + t.M13) / w,
                         (t.M20 * p.X + t.M21 * p.Y + t.M22 * p.Z + t.M23) / w);
    }
  }

  /// <summary>A quaternion A + Bi + Cj + Dk.</summary>
  public struct Quaternion
  {
    public double A, B, C, D;
    public static Quaternion Zero => new Quaternion();

    /// <summary>Sets this to the rotation that takes plane's axes onto endPlane's axes.</summary>
    public bool SetRotation(Plane plane, Plane endPlane)
    {
      // Rotation matrix R = E * P^T, with each plane's axes as the columns of E and P.
      Vector3d[] p = { plane.XAxis, plane.YAxis, plane.ZAxis }, e = { endPlane.XAxis, endPlane.YAxis, endPlane.ZAxis };
      var r = new double[3, 3];
      for (int i = 0; i < 3; i++)
        for (int j = 0; j < 3; j++)
          for (int k = 0; k < 3; k++)
            r[i, j] += Component(e[k], i) * Component(p[k], j);

      double trace = r[0, 0] + r[1, 1] + r[2, 2];
      if (trace > 0)
      {
        double s = Math.Sqrt(trace + 1) * 2;
        A = s / 4; B = (r[2, 1] - r[1, 2]) / s; C = (r[0, 2] - r[2, 0]) / s; D = (r[1, 0] - r[0, 1]) / s;
      }
      else if (r[0, 0] > r[1, 1] && r[0, 0] > r[2, 2])
      {
        double s = Math.Sqrt(1 + r[0, 0] - r[1, 1] - r[2, 2]) * 2;
        A = (r[2, 1] - r[1, 2]) / s; B = s / 4; C = (r[0, 1] + r[1, 0]) / s; D = (r[0, 2] + r[2, 0]) / s;
      }
      else if (r[1, 1] > r[2, 2])
      {
        double s = Math.Sqrt(1 + r[1, 1] - r[0, 0] - r[2, 2]) * 2;
        A = (r[0, 2] - r[2, 0]) / s; B = (r[0, 1] + r[1, 0]) / s; C = s / 4; D = (r[1, 2] + r[2, 1]) / s;
      }
      else
      {
        double s = Math.Sqrt(1 + r[2, 2] - r[0, 0] - r[1, 1]) * 2;
        A = (r[1, 0] - r[0, 1]) / s; B = (r[0, 2] + r[2, 0]) / s; C = (r[1, 2] + r[2, 1]) / s; D = s / 4;
      }
      return true;
    }

    static double Component(Vector3d v, int i) => i == 0 ? v.X : i == 1 ? v.Y : v.Z;
  }
}
