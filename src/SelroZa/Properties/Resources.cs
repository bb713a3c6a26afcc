/*
 * Loads each icon, and the View_3D_2D bytes, from the manifest resource named after the property
 * plus ".png", and reads the stream again on every property access.
 */
using System.Drawing;
using System.IO;

namespace SelroZa.Properties
{
  // The component icons, embedded in the assembly (blank 24x24 placeholders for now)
  internal static class Resources
  {
    internal static Bitmap FetchNames => Icon("FetchNames");
    internal static Bitmap Create1D => Icon("Create1D");
    internal static Bitmap Create3D => Icon("Create3D");
    internal static Bitmap Create3DwPlane => Icon("Create3DwPlane");
    internal static Bitmap Update3D => Icon("Update3D");
    internal static Bitmap Update1D => Icon("Update1D");
    internal static Bitmap CameraSession => Icon("CameraSession");
    internal static byte[] View_3D_2D => Read("View_3D_2D");

    /// <summary>
    /// The MemoryStream stays open, because a GDI+ Bitmap needs its source stream for as long as
    /// the bitmap lives.
    /// </summary>
    private static Bitmap Icon(string name) => new Bitmap(new MemoryStream(Read(name)));

    private static byte[] Read(string name)
    {
      using (var stream = typeof(Resources).Assembly.GetManifestResourceStream(name + ".png"))
      using (var memory = new MemoryStream())
      {
        stream.CopyTo(memory);
        return memory.ToArray();
      }
    }
  }
}
