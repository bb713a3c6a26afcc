using System.Drawing;
using System.IO;

namespace SelroZa.Properties
{
  // The component icons, embedded in the assembly (blank 24x24 placeholders for now)
  internal static class Resources
  {
    internal static Bitmap FetchNames => new Bitmap(new MemoryStream(Read("FetchNames")));
    internal static Bitmap Create1D => new Bitmap(new MemoryStream(Read("Create1D")));
    internal static Bitmap Create3D => new Bitmap(new MemoryStream(Read("Create3D")));
    internal static Bitmap Create3DwPlane => new Bitmap(new MemoryStream(Read("Create3DwPlane")));
    internal static Bitmap Update3D => new Bitmap(new MemoryStream(Read("Update3D")));
    internal static Bitmap Update1D => new Bitmap(new MemoryStream(Read("Update1D")));
    internal static Bitmap CameraSession => new Bitmap(new MemoryStream(Read("CameraSession")));
    internal static byte[] View_3D_2D => Read("View_3D_2D");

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
