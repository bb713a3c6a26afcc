/*
 * Loads a camera model from a .3dm file, shows a tinted copy of it for each remote connection in
 * the Rhino viewport, and broadcasts this viewport's own camera pose over a WebSocket. The
 * constructor turns the file into normalized templates. UpdateUser copies and places those
 * templates per connection in a concurrent dictionary, RemoveUser and ClearAll drop entries, and
 * PostDrawObjects draws what is stored. CalculateBoundingBox both widens the scene box for those
 * meshes and, throttled and deduplicated, hands the local viewport to SendCameraUpdate. Poses on
 * the wire are in meters with their y axis mapped to Rhino's z; SetWebSocketClient must be called
 * before anything is sent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using SelroZa.ServerClasses;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Color = System.Drawing.Color;

namespace EvnoVex.Websocket
{
    public class UserCameraConduit : DisplayConduit
    {
        /// <summary>
        /// A user's color comes from hashing their email into these ten entries, so different
        /// emails can share a color.
        /// </summary>
        private static readonly Color[] UserColors = new[]
        {
            Color.FromArgb(231, 76, 60),
            Color.FromArgb(52, 152, 219),
            Color.FromArgb(46, 204, 113),
            Color.FromArgb(243, 156, 18),
            Color.FromArgb(155, 89, 182),
            Color.FromArgb(26, 188, 156),
            Color.FromArgb(230, 119, 34),
            Color.FromArgb(232, 67, 147),
            Color.FromArgb(0, 184, 148),
            Color.FromArgb(108, 92, 231),
        };

        /// <summary>
        /// Templates hold geometry already centered on the origin and scaled to a one-meter
        /// diagonal in model units; default parts keep their file colors, user-color parts take the
        /// per-user color at draw time.
        /// </summary>
        private List<(Mesh mesh, DisplayMaterial material)> _defaultMeshTemplates = new List<(Mesh, DisplayMaterial)>();
        private List<(Curve curve, Color color)> _defaultCurveTemplates = new List<(Curve, Color)>();

        private Mesh _userColorMeshTemplate;
        private List<Curve> _userColorCurveTemplates = new List<Curve>();
        /// <summary>
        /// Set only when loading kept some geometry; while false, UpdateUser does nothing.
        /// </summary>
        private bool _hasTemplates;

        /// <summary>
        /// Keyed by connection id; each entry is replaced whole rather than mutated, so the draw
        /// overrides always enumerate complete snapshots.
        /// </summary>
        private readonly ConcurrentDictionary<string, UserDisplayData> _users = new ConcurrentDictionary<string, UserDisplayData>();

        private WebSocketClient _wsClient;
        private string _scopeId;
        /// <summary>
        /// Counter and last sent pose, used by CalculateBoundingBox to throttle and skip unchanged
        /// cameras.
        /// </summary>
        private int _frameCount;
        private Point3d _lastCameraPos = Point3d.Unset;
        private Vector3d _lastCameraDir = Vector3d.Unset;

        /// <summary>
        /// Per-connection geometry already transformed into world position, so drawing needs no
        /// further math.
        /// </summary>
        private class UserDisplayData
        {
            public List<(Mesh mesh, DisplayMaterial material)> DefaultParts { get; set; }
            public Mesh UserColorMesh { get; set; }
            public DisplayMaterial UserMaterial { get; set; }
            public List<(Curve curve, Color color)> DefaultCurves { get; set; }
            public List<Curve> UserColorCurves { get; set; }
            public Color UserColor { get; set; }
            public string Initials { get; set; }
            public Point3d LabelPosition { get; set; }
        }

        /// <summary>
        /// Takes the first letter of the first and last space-separated words, e.g. "ada de
        /// lovelace" gives "AL", a single word "ada" gives "A", and null or blank gives "?".
        /// </summary>
        private static string GetInitials(string fullName)
        {
            if (string.IsNullOrWhiteSpace(fullName)) return "?";
            var parts = fullName.Trim().Split(' ');
            if (parts.Length >= 2)
                return $"{parts[0][0]}{parts[parts.Length - 1][0]}".ToUpper();
            return parts[0][0].ToString().ToUpper();
        }

        public UserCameraConduit()
        {
            LoadCameraModel();
        }

        public void SetWebSocketClient(WebSocketClient client)
        {
            _wsClient = client;
        }

        public void SetScopeId(string scopeId)
        {
            _scopeId = scopeId;
        }

        /// <summary>
        /// Hash starts at 0 and wraps on int overflow; the remainder can be negative, hence
        /// Math.Abs. Example: "a" hashes to 97, 97 % 10 = 7, giving UserColors[7]. Null or empty
        /// uses the first color.
        /// </summary>
        private static Color GetUserColor(string email)
        {
            if (string.IsNullOrEmpty(email)) return UserColors[0];
            int hash = 0;
            foreach (char c in email)
                hash = (hash << 5) + hash + c; // DJB2
            return UserColors[Math.Abs(hash % UserColors.Length)];
        }

        /// <summary>
        /// Walks ParentLayerId upward until a root or a parent missing from the list, returning
        /// that layer's name; layerIndex must index into layers.
        /// </summary>
        private static string GetTopLayerName(List<Rhino.DocObjects.Layer> layers, int layerIndex)
        {
            var layer = layers[layerIndex];
            var layerMap = new Dictionary<Guid, Rhino.DocObjects.Layer>();
            foreach (var l in layers) layerMap[l.Id] = l;
            while (layer.ParentLayerId != Guid.Empty && layerMap.ContainsKey(layer.ParentLayerId))
                layer = layerMap[layer.ParentLayerId];
            return layer.Name;
        }

        /// <summary>
        /// Returns early, leaving _hasTemplates false, when the file is in neither Resources nor
        /// the assembly folder, fails to read, or has a degenerate bounding box.
        /// </summary>
        private void LoadCameraModel()
        {
            var assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var path = Path.Combine(assemblyDir, "Resources", "CameraModel.3dm");
            if (!File.Exists(path)) path = Path.Combine(assemblyDir, "CameraModel.3dm");
            if (!File.Exists(path)) return;

            var archive = Rhino.FileIO.File3dm.Read(path);
            if (archive == null) return;

            var layers = archive.AllLayers.ToList();
            var defaultMeshes = new List<(Mesh mesh, Color color)>();
            var userColorMesh = new Mesh();
            var defaultCurves = new List<(Curve curve, Color color)>();
            var userColorCurves = new List<Curve>();
            var hasBBox = false;
            BoundingBox bbox = default;

            foreach (var obj in archive.Objects)
            {
                var layerIdx = obj.Attributes.LayerIndex;
                // Anything whose top-level layer is named "User_Color" is tinted per user instead
                // of keeping its own color.
                var isUser = GetTopLayerName(layers, layerIdx) == "User_Color";
                // Only ColorFromLayer takes the layer color; every other color source falls back
                // to ObjectColor.
                var color = obj.Attributes.ColorSource == Rhino.DocObjects.ObjectColorSource.ColorFromLayer
                    ? layers[layerIdx].Color
                    : obj.Attributes.ObjectColor;

                var geo = obj.Geometry;
                // The box is taken before the geometry type check, so objects skipped below still
                // count toward normalization.
                var gBbox = geo.GetBoundingBox(false);
                if (gBbox.IsValid) { if (!hasBBox) { bbox = gBbox; hasBBox = true; } else bbox.Union(gBbox); }

                if (geo is Curve crv)
                {
                    if (isUser) userColorCurves.Add(crv);
                    else defaultCurves.Add((crv, color));
                    continue;
                }

                // Breps mesh with default parameters, extrusions through GetMesh (which may return
                // null); other geometry types are skipped.
                Mesh[] meshes = null;
                if (geo is Mesh m) meshes = new[] { m };
                else if (geo is Brep brep) meshes = Mesh.CreateFromBrep(brep, MeshingParameters.Default);
                else if (geo is Extrusion ext)
                {
                    var em = ext.GetMesh(MeshType.Default);
                    if (em != null) meshes = new[] { em };
                }
                if (meshes == null) continue;

                foreach (var ms in meshes)
                {
                    // User-color pieces merge into one mesh so a single material draws them;
                    // default pieces stay separate to keep their own colors.
                    if (isUser) userColorMesh.Append(ms);
                    else defaultMeshes.Add((ms.DuplicateMesh(), color));
                }
            }

            if (!hasBBox || !bbox.IsValid || bbox.Diagonal.Length < 1e-10) return;

            // centerT runs first, then the scale, so the center moves to the origin and the
            // diagonal becomes one meter in model units. Example: a millimeter document with
            // diagonal 250 gives sf = 1000 / 250 = 4, and the diagonal becomes 1000.
            var centerT = Transform.Translation(-(Vector3d)bbox.Center);
            double diag = bbox.Diagonal.Length;
            double unitMeters = RhinoMath.UnitScale(UnitSystem.Meters, RhinoDoc.ActiveDoc.ModelUnitSystem);
            double sf = unitMeters / diag;
            var normT = Transform.Scale(Point3d.Origin, sf) * centerT;

            foreach (var (mesh, color) in defaultMeshes)
            {
                mesh.Transform(normT);
                _defaultMeshTemplates.Add((mesh, new DisplayMaterial(color)));
            }

            if (userColorMesh.Vertices.Count > 0)
            {
                // Compact drops vertices no face uses after the appends.
                userColorMesh.Compact();
                userColorMesh.Transform(normT);
                _userColorMeshTemplate = userColorMesh;
            }

            foreach (var (crv, color) in defaultCurves)
            {
                crv.Transform(normT);
                _defaultCurveTemplates.Add((crv, color));
            }

            foreach (var crv in userColorCurves)
            {
                crv.Transform(normT);
                _userColorCurveTemplates.Add(crv);
            }

            _hasTemplates = _defaultMeshTemplates.Count > 0 || _userColorMeshTemplate != null ||
                            _defaultCurveTemplates.Count > 0 || _userColorCurveTemplates.Count > 0;
        }

        /// <summary>
        /// Converts a wire pose to a Rhino transform: position (x, y, z) in meters becomes (x, -z,
        /// y) in model units, and the quaternion's vector part gets the same swap. Example: in a
        /// meter document (1, 2, 3) lands at (1, -3, 2). A zero quaternion skips normalization and
        /// every product is zero, so the matrix stays identity.
        /// </summary>
        private Transform BuildTransform(double px, double py, double pz, double qx, double qy, double qz, double qw)
        {
            double s = RhinoMath.UnitScale(UnitSystem.Meters, RhinoDoc.ActiveDoc.ModelUnitSystem);
            double rx = px * s, ry = -pz * s, rz = py * s;

            double qw2 = qw, qx2 = qx, qy2 = -qz, qz2 = qy;
            double mag = Math.Sqrt(qw2*qw2 + qx2*qx2 + qy2*qy2 + qz2*qz2);
            if (mag > 1e-10) { qw2 /= mag; qx2 /= mag; qy2 /= mag; qz2 /= mag; }

            double xx=qx2*qx2, yy=qy2*qy2, zz=qz2*qz2;
            double xy=qx2*qy2, xz=qx2*qz2, yz=qy2*qz2;
            double wx=qw2*qx2, wy=qw2*qy2, wz=qw2*qz2;
            var rot = Transform.Identity;
            rot.M00 = 1-2*(zz+yy); rot.M01 = 2*(xy-wz);   rot.M02 = 2*(xz+wy);
            rot.M10 = 2*(xy+wz);   rot.M11 = 1-2*(xx+zz); rot.M12 = 2*(yz-wx);
            rot.M20 = 2*(xz-wy);   rot.M21 = 2*(yz+wx);   rot.M22 = 1-2*(xx+yy);

            // Translation on the left means rotation about the origin happens first.
            return Transform.Translation(rx, ry, rz) * rot;
        }

        public void UpdateUser(string connectionId, string email, string userName, double px, double py, double pz, double qx, double qy, double qz, double qw)
        {
            if (!_hasTemplates) return;

            var xform = BuildTransform(px, py, pz, qx, qy, qz, qw);
            var color = GetUserColor(email);

            // Compute combined bbox center of all templates
            BoundingBox combinedBBox = default;
            bool hasBBox = false;
            foreach (var (m, _) in _defaultMeshTemplates)
            { var b = m.GetBoundingBox(false); if (b.IsValid) { if (!hasBBox) { combinedBBox = b; hasBBox = true; } else combinedBBox.Union(b); } }
            if (_userColorMeshTemplate != null)
            { var b = _userColorMeshTemplate.GetBoundingBox(false); if (b.IsValid) { if (!hasBBox) { combinedBBox = b; hasBBox = true; } else combinedBBox.Union(b); } }
            foreach (var (c, _) in _defaultCurveTemplates)
            { var b = c.GetBoundingBox(false); if (b.IsValid) { if (!hasBBox) { combinedBBox = b; hasBBox = true; } else combinedBBox.Union(b); } }
            foreach (var c in _userColorCurveTemplates)
            { var b = c.GetBoundingBox(false); if (b.IsValid) { if (!hasBBox) { combinedBBox = b; hasBBox = true; } else combinedBBox.Union(b); } }

            var center = hasBBox ? combinedBBox.Center : Point3d.Origin;
            var centerT = Transform.Translation(-center.X, -center.Y, -center.Z);
            // Recentering runs before the pose, so the model spins about its own center.
            var combined = xform * centerT;

            // Every geometry is duplicated so the shared templates stay untransformed; materials
            // and colors are shared by reference.
            var defaultParts = new List<(Mesh mesh, DisplayMaterial material)>();
            foreach (var (mesh, mat) in _defaultMeshTemplates)
            {
                var dup = mesh.DuplicateMesh();
                dup.Transform(combined);
                defaultParts.Add((dup, mat));
            }

            Mesh userColorMesh = null;
            if (_userColorMeshTemplate != null)
            {
                userColorMesh = _userColorMeshTemplate.DuplicateMesh();
                userColorMesh.Transform(combined);
            }

            var defaultCurves = new List<(Curve curve, Color color)>();
            foreach (var (c, col) in _defaultCurveTemplates)
            {
                var dup = c.DuplicateCurve();
                dup.Transform(combined);
                defaultCurves.Add((dup, col));
            }

            var userColorCurves = new List<Curve>();
            foreach (var c in _userColorCurveTemplates)
            {
                var dup = c.DuplicateCurve();
                dup.Transform(combined);
                userColorCurves.Add(dup);
            }

            double unitMeters = RhinoMath.UnitScale(UnitSystem.Meters, RhinoDoc.ActiveDoc.ModelUnitSystem);
            double modelEyeOffset = unitMeters * 0.5; // 0.5m above the camera position
            // Same axis swap as BuildTransform, in model units, raised along Rhino z. Example: a
            // millimeter document with py = 1.6 puts the dot at z = 1600 + 500 = 2100.
            var labelPos = new Point3d(px * unitMeters, -pz * unitMeters, py * unitMeters + modelEyeOffset);

            _users[connectionId] = new UserDisplayData
            {
                DefaultParts = defaultParts,
                UserColorMesh = userColorMesh,
                UserMaterial = new DisplayMaterial(color),
                DefaultCurves = defaultCurves,
                UserColorCurves = userColorCurves,
                UserColor = color,
                Initials = GetInitials(userName),
                LabelPosition = labelPos
            };

            // Redraw is marshalled to the UI thread because UpdateUser can be called from
            // elsewhere.
            RhinoApp.InvokeOnUiThread(() => RhinoDoc.ActiveDoc?.Views.Redraw());
        }

        public void RemoveUser(string connectionId)
        {
            // Redraws only when an entry was actually removed.
            if (_users.TryRemove(connectionId, out _))
                RhinoApp.InvokeOnUiThread(() => RhinoDoc.ActiveDoc?.Views.Redraw());
        }

        /// <summary>
        /// Does not request a redraw, so the removed users stay on screen until the next one.
        /// </summary>
        public void ClearAll()
        {
            _users.Clear();
        }

        /// <summary>
        /// Includes only the meshes; curves and the initials dot are left out of the box. The
        /// override also drives the camera broadcast because it runs on each redraw.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            foreach (var kvp in _users)
            {
                var data = kvp.Value;
                if (data?.UserColorMesh != null)
                    e.IncludeBoundingBox(data.UserColorMesh.GetBoundingBox(false));
                if (data?.DefaultParts != null)
                    foreach (var (m, _) in data.DefaultParts)
                        e.IncludeBoundingBox(m.GetBoundingBox(false));
            }

            // Throttle: send every 6th frame
            _frameCount++;
            // The counter advances before the check, so exactly one call in six passes, and only
            // once a client is set.
            if (_frameCount % 6 != 0 || _wsClient == null)
                return;

            var vp = e.Display.Viewport;
            var camPos = vp.CameraLocation;
            var camDir = vp.CameraDirection;

            // Skips when the camera moved less than 0.001 model units and its direction changed by
            // less than 0.001; the stored pose updates only when a message goes out.
            if (_lastCameraPos != Point3d.Unset &&
                camPos.DistanceTo(_lastCameraPos) < 0.001 &&
                (camDir - _lastCameraDir).Length < 0.001)
                return;

            _lastCameraPos = camPos;
            _lastCameraDir = camDir;

            SendCameraUpdate(vp);
        }

        /// <summary>
        /// Reverses BuildTransform: the rotation maps a reference plane (x along world X, y along
        /// world Z) onto the camera frame, and the position and quaternion axes are swapped back.
        /// </summary>
        private void SendCameraUpdate(RhinoViewport vp)
        {
            vp.GetCameraFrame(out var cameraFrame);
            var defaultFrame = new Plane(Point3d.Origin, new Vector3d(1, 0, 0), new Vector3d(0, 0, 1));
            var rhQuat = Quaternion.Zero;
            rhQuat.SetRotation(defaultFrame, cameraFrame);

            // Scale runs from model units to meters, the inverse of the factor used on incoming
            // poses.
            double s = RhinoMath.UnitScale(RhinoDoc.ActiveDoc.ModelUnitSystem, UnitSystem.Meters);
            double posX = cameraFrame.Origin.X * s;
            double posY = cameraFrame.Origin.Z * s;
            // (X, Y, Z) in Rhino becomes (X, Z, -Y), undoing the (x, -z, y) mapping.
            double posZ = -cameraFrame.Origin.Y * s;

            // Rhino quaternions keep the scalar in A and the vector in B, C, D, so this is the
            // same swap: y takes D and z takes the negated C.
            double qx = rhQuat.B, qy = rhQuat.D, qz = -rhQuat.C, qw = rhQuat.A;

            long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // A missing scope id is sent as an empty string.
            var msgData = new Dictionary<string, object>
            {
                { "action", "broadCastTransform" },
                { "event", "transformUpdate" },
                { "measurementset_id", _scopeId ?? "" },
                { "transform", new Dictionary<string, object>
                    {
                        { "position", new Dictionary<string, double> { { "x", posX }, { "y", posY }, { "z", posZ } } },
                        { "rotation", new Dictionary<string, double> { { "x", qx }, { "y", qy }, { "z", qz }, { "w", qw } } }
                    }
                },
                { "timestamp", timestamp }
            };

            string json = JsonSerializer.Serialize(msgData);
            // Not awaited, so drawing never waits on the socket.
            Task.Run(() => _wsClient.SendMessageAsync(json));
        }

        /// <summary>
        /// Each user draws default meshes, default curves at width 2, the tinted mesh and curves,
        /// then an initials dot with white text, each part skipped if null.
        /// </summary>
        protected override void PostDrawObjects(DrawEventArgs e)
        {
            if (_users.IsEmpty)
                return;

            foreach (var kvp in _users)
            {
                var data = kvp.Value;
                if (data == null) continue;

                if (data.DefaultParts != null)
                    foreach (var (mesh, mat) in data.DefaultParts)
                        e.Display.DrawMeshShaded(mesh, mat);

                if (data.DefaultCurves != null)
                    foreach (var (c, col) in data.DefaultCurves)
                        e.Display.DrawCurve(c, col, 2);

                if (data.UserColorMesh != null)
                    e.Display.DrawMeshShaded(data.UserColorMesh, data.UserMaterial);

                if (data.UserColorCurves != null)
                    foreach (var c in data.UserColorCurves)
                        e.Display.DrawCurve(c, data.UserColor, 2);

                if (!string.IsNullOrEmpty(data.Initials))
                    e.Display.DrawDot(data.LabelPosition, data.Initials, data.UserColor, Color.White);
            }
        }
    }
}
