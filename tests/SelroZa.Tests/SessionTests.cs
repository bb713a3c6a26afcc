/*
 * Tests the live camera session. The CameraSession component joins a seeded set over WebSocket,
 * and a second client made with the plug-in's WebSocketClient joins the same set to send and
 * receive camera transforms. Remote cameras appear as text dots in the active view's display
 * pipeline, which Redraw returns after moving the camera on the UI thread. Messages arrive
 * asynchronously, so checks go through Eventually.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using SelroZa.ServerClasses;
using Xunit;

namespace SelroZa.Tests
{
  [Collection("server")]
  public class SessionTests : IDisposable
  {
    readonly Host host = new Host();
    readonly GH_Component session;
    readonly int fetch;
    // The second participant, Bob, joined to the same set with the plug-in's own client
    readonly WebSocketClient bob = new WebSocketClient();
    /// <summary>
    /// Filled by the receive handler while the test reads it.
    /// </summary>
    readonly ConcurrentQueue<string> bobReceived = new ConcurrentQueue<string>();

    public SessionTests(ServerFixture server)
    {
      server.Reset();
      server.Seed("Site", "set-1");
      Environment.SetEnvironmentVariable("USER_NAME", "Jane Doe");
      fetch = ServerFixture.Pick(host, "Site");
      session = host.Place("CameraSession");
      host.Solve(session, $"[true, {{\"output\":{fetch}}}]");
      Assert.True(host.Wait(session, 1));
      Assert.Equal("Connected", session.Message);
      // Subscribed before connecting so no early message is missed.
      bob.MessageReceived += bobReceived.Enqueue;
      bob.ConnectAsync(new Uri(Environment.GetEnvironmentVariable("WS_URL") + "?measurementset_id=set-1&email=bob@example.com&userName=Bob%20Smith")).Wait();
    }

    public void Dispose()
    {
      host.Solve(session, $"[false, {{\"output\":{fetch}}}]");
      bob.CloseAsync().Wait();
    }

    static Rhino.Display.DisplayPipeline Redraw(Point3d camera)
    {
      var view = RhinoDoc.ActiveDoc.Views.ActiveView;
      Host.OnUi(() =>
      {
        view.ActiveViewport.SetCameraLocations(Point3d.Origin, camera);
        RhinoDoc.ActiveDoc.Views.Redraw();
      });
      return view.DisplayPipeline;
    }

    static bool Eventually(Func<bool> condition)
    {
      // Polls up to 50 times, 100 ms apart, then checks once more, so a wait lasts about five
      // seconds at most.
      for (int i = 0; i < 50 && !condition(); i++) Thread.Sleep(100);
      return condition();
    }

    [Fact]
    public void EachParticipantSeesTheOthersCameraUntilTheyLeave()
    {
      bob.SendMessageAsync("{\"action\":\"broadCastTransform\",\"transform\":{\"position\":{\"x\":1,\"y\":2,\"z\":3},\"rotation\":{\"x\":0,\"y\":0,\"z\":0,\"w\":1}}}").Wait();
      Assert.True(Eventually(() => Redraw(new Point3d(0, -5000, 0)).Dots.Count == 1));
      var dot = RhinoDoc.ActiveDoc.Views.ActiveView.DisplayPipeline.Dots[0];
      Assert.Equal("BS", dot.text);
      // Position x = 1 m gives 1000 mm and z = 3 m gives y = -3000 mm, the inverse of the upload
      // axis swap.
      Assert.Equal(new Point3d(1000, -3000, 2500), dot.point);

      // Six passes trigger one camera send.
      for (int i = 0; i < 6; i++) Redraw(new Point3d(0, -5000, 0));
      Assert.True(Eventually(() => bobReceived.Any(m => m.Contains("\"transformUpdate\"") && m.Contains("jane@example.com"))));

      bob.CloseAsync().Wait();
      Assert.True(Eventually(() => Redraw(new Point3d(0, -5000, 0)).Dots.Count == 0));
    }

    [Fact]
    public void TheCameraIsSentEverySixthPassAndNotWhileItStandsStill()
    {
      for (int i = 1; i <= 12; i++) Redraw(new Point3d(i, -5000, 0));
      // Twelve passes with a moving camera give two sends, one per six passes.
      Assert.True(Eventually(() => bobReceived.Count == 2));
      for (int i = 0; i < 12; i++) Redraw(new Point3d(12, -5000, 0));
      // The camera now stays at x = 12, and the pause gives any further send time to arrive.
      Thread.Sleep(500);
      Assert.Equal(2, bobReceived.Count);
    }
  }
}
