/*
 * Keeps one camera-sharing WebSocket connection per component while the Connect input is true, and
 * drops it when Connect turns false. A solve with Connect true and no client builds a
 * WebSocketClient and a UserCameraConduit tied to that client and to the set's id, then connects
 * on a background task. That task goes back to Rhino's UI thread to enable the conduit, show the
 * outcome as the component's Message and solve again. Incoming messages reach the conduit through
 * OnMessage on the client's receive thread. Disconnect detaches both fields before it closes the
 * socket in the background.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using SelroZa.Auth;
using SelroZa.CreateJob.Types;
using SelroZa.ServerClasses;

namespace EvnoVex.Websocket
{
    /// <summary>
    /// Joins the session of a Scout set: while Connect is true, the other participants' cameras are
    /// drawn by a UserCameraConduit, which also shares this viewport's camera.
    /// </summary>
    public class CameraSession : WsClientComponent
    {
        private readonly AuthProvider _auth = new AuthProvider();
        /// <summary>
        /// A non-null _client means a connection exists or is being made; SolveInstance checks it
        /// so that it connects only once, and only Disconnect clears it.
        /// </summary>
        private WebSocketClient _client;
        private UserCameraConduit _conduit;

        public CameraSession()
            : base("CameraSession", "Session", "Shows the cameras of the other participants of a job and shares this viewport's camera")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBooleanParameter("Connect", "C", "Connect to the job's session", GH_ParamAccess.item);
            pManager.AddGenericParameter("Scout Set", "SC", "Scout Set, use Fetch All Jobs to get", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            bool connect = false;
            IGH_Goo scope = null;
            // When Connect has no data, the call leaves connect false, so a missing input
            // disconnects just as an explicit false does.
            DA.GetData(0, ref connect);
            if (!connect)
            {
                Disconnect();
                return;
            }
            // Any later solve while connected or connecting stops here, so a changed Scout Set
            // takes effect only after a disconnect and a reconnect.
            if (_client != null) return;
            // The || keeps CastTo from being called on a null scope when GetData finds nothing.
            if (!DA.GetData(1, ref scope) || !scope.CastTo(out ScoutSet set))
            {
                Message = "Scope is not a valid Scout Set";
                return;
            }

            // The fields and the handler are set up before ConnectAsync, because ConnectAsync
            // starts the receive loop that raises MessageReceived.
            var client = new WebSocketClient();
            _client = client;
            _conduit = new UserCameraConduit();
            _conduit.SetWebSocketClient(client);
            _conduit.SetScopeId(set.id);
            client.MessageReceived += OnMessage;
            // A null id, email or name is sent as an empty value, and each value is escaped; for
            // example, a set id of "a b" is sent as measurementset_id=a%20b.
            string query = "?measurementset_id=" + Uri.EscapeDataString(set.id ?? "") +
                           "&email=" + Uri.EscapeDataString(_auth.UserEmail ?? "") +
                           "&userName=" + Uri.EscapeDataString(_auth.UserName ?? "");
            Message = "Connecting...";
            Task.Run(async () =>
            {
                string result = "Connected";
                try
                {
                    // WS_URL is read at each connect; if it is unset, only the query string
                    // remains, which is not an absolute URI, so new Uri throws and the catch
                    // reports Connection Failed.
                    await client.ConnectAsync(new Uri(Environment.GetEnvironmentVariable("WS_URL") + query));
                }
                catch (Exception e)
                {
                    result = "Connection Failed: " + e.Message;
                }
                // The client stays set either way, so the re-solve below does not connect again
                RhinoApp.InvokeOnUiThread(() =>
                {
                    // _conduit is null here if Disconnect ran during the connect, so a late
                    // success cannot enable a conduit that has been discarded.
                    if (_conduit != null && result == "Connected") _conduit.Enabled = true;
                    Message = result;
                    ExpireSolution(true);
                });
            });
        }

        private void Disconnect()
        {
            if (_client == null) return;
            // The conduit is disabled and cleared first, so the redraw at the end no longer shows
            // the other participants' cameras.
            _conduit.Enabled = false;
            _conduit.ClearAll();
            // The fields are cleared before the close, so OnMessage drops any messages that are
            // still arriving; CloseAsync runs off the UI thread.
            var client = _client;
            _client = null;
            _conduit = null;
            Message = "Disconnected";
            Task.Run(client.CloseAsync);
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        // Each "transformUpdate" moves a participant's camera, each "userLeft" removes it
        private void OnMessage(string json)
        {
            // The field is read once because Disconnect may set it to null on the UI thread while
            // this runs on the receive loop's thread.
            var conduit = _conduit;
            if (conduit == null) return;
            using (var document = JsonDocument.Parse(json))
            {
                var root = document.RootElement;
                if (!root.TryGetProperty("event", out var eventName)) return;
                string connectionId = root.GetProperty("connectionId").GetString();
                if (eventName.GetString() == "userLeft")
                {
                    conduit.RemoveUser(connectionId);
                }
                else if (eventName.GetString() == "transformUpdate")
                {
                    // Position gives x, y and z; rotation gives x, y, z and w, passed in that
                    // order after the position.
                    var position = root.GetProperty("transform").GetProperty("position");
                    var rotation = root.GetProperty("transform").GetProperty("rotation");
                    conduit.UpdateUser(connectionId, root.GetProperty("email").GetString(), root.GetProperty("userName").GetString(),
                        position.GetProperty("x").GetDouble(), position.GetProperty("y").GetDouble(), position.GetProperty("z").GetDouble(),
                        rotation.GetProperty("x").GetDouble(), rotation.GetProperty("y").GetDouble(), rotation.GetProperty("z").GetDouble(),
                        rotation.GetProperty("w").GetDouble());
                }
            }
        }

        protected override System.Drawing.Bitmap Icon => SelroZa.Properties.Resources.CameraSession;

        public override Guid ComponentGuid => new Guid("3A0E6C1B-7F4D-4C52-9B8E-2D61F5A9C7E4");
    }
}
