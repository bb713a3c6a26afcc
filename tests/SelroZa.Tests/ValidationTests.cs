/*
 * Checks input validation of the job components: count mismatch, names that are duplicates after
 * trimming, empty input, toggle rearming and a wrong input type. Errors are read from the
 * component's runtime messages or its Message. The assembly-wide attribute turns off parallel
 * tests because all test classes share environment variables and the active Rhino document.
 */
using System;
using Grasshopper.Kernel;
using SelroZa.CreateJob.Types;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelroZa.Tests
{
  public class ValidationTests
  {
    readonly Host host = new Host();

    /// <summary>
    /// Builds ProjectCreate1D with set name "Job", no points and tolerance 0.25. The default curves
    /// give two measurements, so names and groups need two entries each to match.
    /// </summary>
    GH_Component Create1D(string names, string groups, string curves = "[{\"curve\":[[0,0,0],[1,0,0]]}, {\"curve\":[[0,0,0],[0,1,0]]}]")
    {
      var component = host.Place("ProjectCreate1D");
      host.Solve(component, $"[true, \"Job\", {curves}, null, {names}, {groups}, 0.25]");
      return component;
    }

    [Fact]
    public void Create1DWithTwoCurvesButOneNameShowsCountMismatch()
    {
      var component = Create1D("[\"A\"]", "[\"G\"]");
      Assert.StartsWith("Measurement Count Mismatch", component.RuntimeMessages(GH_RuntimeMessageLevel.Error)[0]);
    }

    [Fact]
    public void NamesThatDifferOnlyBySpacesAreDuplicates()
    {
      // "A " trims to "A", so the two names clash.
      var component = Create1D("[\"A\", \"A \"]", "[\"G\", \"G\"]");
      Assert.Contains("Measurement Names are not unique", component.RuntimeMessages(GH_RuntimeMessageLevel.Error));
    }

    [Fact]
    public void NoMeasurementsAreRejected()
    {
      var component = Create1D("[]", "[]", "[]");
      Assert.Contains("No Measurements to Upload", component.RuntimeMessages(GH_RuntimeMessageLevel.Error));
    }

    [Fact]
    public void AHeldToggleRequiresARestartAndFalseRearmsIt()
    {
      Environment.SetEnvironmentVariable("USER_EMAIL", "jane@example.com");
      var component = host.Place("UpdateViewType");
      // A set name made only of a space counts as empty.
      component.Params.Input[1].AddVolatileData(new ScoutSet(" ", "id", null));
      host.Solve(component, "[true]");
      Assert.Contains("Set Name is Empty", component.RuntimeMessages(GH_RuntimeMessageLevel.Error));

      // Solving again with the toggle still true does not rerun the job.
      host.Solve(component);
      Assert.Equal("Requires Toggle Restart", component.Message);

      // Setting the toggle false and then true rearms it, and validation runs again.
      host.Solve(component, "[false]");
      host.Solve(component, "[true]");
      Assert.Contains("Invalid Scout Set", component.RuntimeMessages(GH_RuntimeMessageLevel.Error));
    }

    [Fact]
    public void AnInputThatIsNotAScoutSetIsRejected()
    {
      Environment.SetEnvironmentVariable("USER_EMAIL", "jane@example.com");
      var component = host.Place("UpdateMeasurments");
      // A plain string at the set input is rejected before any upload.
      host.Solve(component, "[true, \"not a set\", null, null, [\"A\"], [\"G\"], 0.25]");
      Assert.Equal("Scope is not a valid Scout Set", component.Message);
    }
  }
}
