// Stand-in for Grasshopper: components, their parameters and a solve, under Grasshopper.Kernel's names.
// Nothing is drawn: a host places a component, fills its inputs' data and calls ExpireSolution(true).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
  public enum GH_ParamAccess { item, list, tree }

  public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }

  public abstract class GH_AssemblyInfo
  {
    public virtual string Name => null;
    public virtual Bitmap Icon => null;
    public virtual string Description => null;
    public virtual Guid Id => Guid.Empty;
    public virtual string AuthorName => null;
    public virtual string AuthorContact => null;
  }

  public class GH_Param
  {
    public string Name { get; }
    /// <summary>
    /// Optional is never read in this stub, so SolveInstance runs even when a required input is
    /// empty; Grasshopper does not solve a component whose required input has no data and shows a
    /// warning instead.
    /// </summary>
    public bool Optional { get; set; }
    internal IGH_Goo Default { get; }
    public List<IGH_Goo> VolatileData { get; } = new List<IGH_Goo>();

    internal GH_Param(string name, IGH_Goo defaultValue)
    {
      Name = name; Default = defaultValue;
    }

    public void ClearData() => VolatileData.Clear();

    /// <summary>Adds one item, wrapped in the goo type that its value needs.</summary>
    public void AddVolatileData(object data) => VolatileData.Add(ToGoo(data));

    internal static IGH_Goo ToGoo(object data)
    {
      switch (data)
      {
        case null: return null;
        case IGH_Goo goo: return goo;
        case bool b: return new GH_Boolean(b);
        case string s: return new GH_String(s);
        case double d: return new GH_Number(d);
        case int i: return new GH_Number(i);
        case Point3d p: return new GH_Point(p);
        case Plane pl: return new GH_Plane(pl);
        case Curve c: return new GH_Curve(c);
        case Mesh m: return new GH_Mesh(m);
        default: return new GH_ObjectWrapper(data);
      }
    }
  }

  public abstract class GH_ParamManager
  {
    internal readonly List<GH_Param> parameters;
    internal GH_ParamManager(List<GH_Param> parameters) { this.parameters = parameters; }
    public GH_Param this[int index] => parameters[index];

    internal int Add(string name, object defaultValue = null)
    {
      parameters.Add(new GH_Param(name, GH_Param.ToGoo(defaultValue)));
      return parameters.Count - 1;
    }
  }

  public class GH_InputParamManager : GH_ParamManager
  {
    internal GH_InputParamManager(List<GH_Param> parameters) : base(parameters) { }
    /// <summary>
    /// The access argument is ignored here, so every input is read as an item; Grasshopper uses the
    /// access to decide how data is handed to SolveInstance.
    /// </summary>
    public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name);
    public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default) => Add(name, @default);
    public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name);
    public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default) => Add(name, @default);
    public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name);
    public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name);
    public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name);
    public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name);
    public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name);
  }

  public class GH_OutputParamManager : GH_ParamManager
  {
    internal GH_OutputParamManager(List<GH_Param> parameters) : base(parameters) { }
    public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name);
  }

  public class GH_ComponentParamServer
  {
    public List<GH_Param> Input { get; } = new List<GH_Param>();
    public List<GH_Param> Output { get; } = new List<GH_Param>();
  }

  public interface IGH_DataAccess
  {
    bool GetData<T>(int index, ref T destination);
    bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
    bool SetData(int paramIndex, object data);
  }

  class GH_DataAccess : IGH_DataAccess
  {
    readonly GH_ComponentParamServer server;
    public GH_DataAccess(GH_ComponentParamServer server) { this.server = server; }

    /// <summary>The input's first item, else its default; false when it has neither or the item does not cast to T.</summary>
    public bool GetData<T>(int index, ref T destination)
    {
      var param = server.Input[index];
      // Only the first item is read, and SolveInstance runs once; Grasshopper runs SolveInstance
      // once for each item when an item-access input holds a list.
      var goo = param.VolatileData.FirstOrDefault(d => d != null) ?? param.Default;
      if (goo == null) return false;
      if (goo is T direct) { destination = direct; return true; }
      if (!goo.CastTo(out T value)) return false;
      destination = value;
      return true;
    }

    public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
    {
      tree = new GH_Structure<T>();
      foreach (var goo in server.Input[index].VolatileData.OfType<T>()) tree.Append(goo);
      return true;
    }

    public bool SetData(int paramIndex, object data)
    {
      var param = server.Output[paramIndex];
      param.ClearData();
      if (data != null) param.AddVolatileData(data);
      return true;
    }
  }

  public abstract class GH_Component
  {
    readonly Dictionary<GH_RuntimeMessageLevel, List<string>> messages = new Dictionary<GH_RuntimeMessageLevel, List<string>>();

    public string Name { get; }
    public string Message { get; set; }
    public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();
    public event EventHandler SolutionExpired;

    protected GH_Component(string name, string nickname, string description, string category, string subCategory)
    {
      Name = name;
      RegisterInputParams(new GH_InputParamManager(Params.Input));
      RegisterOutputParams(new GH_OutputParamManager(Params.Output));
    }

    protected abstract void RegisterInputParams(GH_InputParamManager pManager);
    protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
    protected abstract void SolveInstance(IGH_DataAccess DA);
    protected virtual Bitmap Icon => null;
    public Bitmap Icon_24x24 => Icon;
    public abstract Guid ComponentGuid { get; }

    public virtual void AppendAdditionalMenuItems(ToolStripDropDown menu) { }

    public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
    {
      lock (messages)
      {
        if (!messages.ContainsKey(level)) messages[level] = new List<string>();
        messages[level].Add(text);
      }
    }

    public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
    {
      lock (messages) return messages.TryGetValue(level, out var list) ? list.ToList() : new List<string>();
    }

    /// <summary>Expires the component; with recompute it clears the outputs and runtime messages and solves again.</summary>
    public void ExpireSolution(bool recompute)
    {
      // This stub solves this one component at once on the calling thread; Grasshopper instead
      // expires the objects downstream and has the document schedule a new solution.
      SolutionExpired?.Invoke(this, EventArgs.Empty);
      if (!recompute) return;
      lock (messages) messages.Clear();
      foreach (var output in Params.Output) output.ClearData();
      SolveInstance(new GH_DataAccess(Params));
    }
  }
}
