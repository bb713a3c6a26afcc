using Grasshopper.Kernel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelroZa.Tests
{
  public class ValidationTests
  {
    [Fact]
    public void Create1DWithTwoCurvesButOneNameShowsCountMismatch()
    {
      var host = new Host();
      var component = host.Place("ProjectCreate1D");
      host.SetInputs(component, "[true, \"Job\", [{\"curve\":[[0,0,0],[1,0,0]]}, {\"curve\":[[0,0,0],[0,1,0]]}], null, [\"A\"], [\"G\"], 0.25]");
      host.Solve(component);
      Assert.StartsWith("Measurement Count Mismatch", component.RuntimeMessages(GH_RuntimeMessageLevel.Error)[0]);
    }
  }
}
