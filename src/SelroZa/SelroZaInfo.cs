using System;
using System.Drawing;

using Grasshopper;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace SelroZa
{
  // This defines the info for the plugin
  public class SelroZaInfo : GH_AssemblyInfo
  {
    public override string Name
    {
      get
      {
        return "SelroZa";
      }
    }

    public override Bitmap Icon
    {
      get
      {
        //Return a 24x24 pixel bitmap to represent this GHA library.
        return null;
      }
    }

    public override string Description
    {
      get
      {
        //Return a short string describing the purpose of this GHA library.
        return "GH Components to work with the Scout App";
      }
    }

    public override Guid Id
    {
      get
      {
        // This id identifies the plugin assembly to Grasshopper, so it must stay the same across
        // releases.
        return new Guid("f58b575a-1cd0-409e-988c-925bf5b6ed4e");
      }
    }

    public override string AuthorName
    {
      get
      {
        //Return a string identifying you or your company.
        return "Alex Example";
      }
    }

    public override string AuthorContact
    {
      get
      {
        //Return a string representing your preferred contact details.
        return "";
      }
    }

    // Can be used to add descriptions to the components
    public static string getComponentDescription(string str)
    {
      // Currently returns the text unchanged.
      return str;
    }

  }
}
