/*
 * Two Grasshopper components upload a measurement set when a boolean toggle switches to true, and
 * the 3D component also uploads model geometry afterwards. Each solve reads the input trees,
 * checks the toggle, flattens the measurement trees and reduces curves to their start and end
 * points. The upload then runs on a background task through the base class's Upload1DDataSet and,
 * for 3D, upload3DModel. Results return to the Rhino UI thread, which sets Message, raises
 * justUploaded and expires the solution. The next solve sees justUploaded and returns early, so
 * the re-solve does not upload again.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using ghaCreateJob.CreateJobCat;
using Rhino.Geometry;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using SelroZa.Properties;
using Rhino;


namespace SelroZa.CreateJob
{
    public class ProjectCreate1D : CreateJobComponent
    {
        /// <summary>
        /// Holds the toggle value last accepted by the edge check. If the toggle is true while this
        /// is still true, the solve is refused, so each upload needs a false-then-true change of
        /// the toggle.
        /// </summary>
        private bool prevToggle;
        /// <summary>
        /// Starts true, so the first solve after the component is created does nothing. It is set
        /// again after each upload so that the solve started by ExpireSolution is skipped.
        /// </summary>
        private bool justUploaded = true;
        public ProjectCreate1D()
          : base("Create 1D", "Create 1D", "Creates a project with no 3D Geometry"
                )
        {
        }


        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // SolveInstance reads inputs by position (0 to 6), so reordering these registrations
            // changes which value each GetData call receives.
            pManager.AddBooleanParameter("Toggle", "T", "Toggle to create a project", GH_ParamAccess.item);
            pManager.AddTextParameter("SetName", "N", "Name of the project", GH_ParamAccess.item);
            pManager.AddCurveParameter("Measurements", "C", "Curves for Measurements", GH_ParamAccess.tree);
            pManager.AddPointParameter("Measurement Points", "MP", "Points for Measurements", GH_ParamAccess.tree);
            pManager.AddTextParameter("Measurement Name", "MN", "Unique ID for Measurements", GH_ParamAccess.tree);
            pManager.AddTextParameter("Measurement Group", "MG", "Grouping for Measurements", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Tolerance", "T", "Tolerance for measurements", GH_ParamAccess.item, 0.25);
            // Only the curve and point trees are optional. The name, group and tolerance inputs
            // must yield data, or the solve stops.
            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Uses up the one skip set by the constructor or by a finished upload, without reading
            // any inputs.
            if (justUploaded)
            {
                justUploaded = false;
                return;
            }
            GH_String setName = null;
            var geometryList = new GH_Structure<GH_Curve>();
            var measurementGroupList = new GH_Structure<GH_String>();
            var measurementNameList = new GH_Structure<GH_String>();
            var measurementPointList = new GH_Structure<GH_Point>();
            GH_Number tolerance = null;
            GH_Boolean _create = null;

            if (!DA.GetData(0, ref _create)) { return; }
            if (!DA.GetData(1, ref setName)) { return; }
            // Return values are ignored, so missing curves or points do not stop the solve.
            DA.GetDataTree(2, out geometryList);
            DA.GetDataTree(3, out measurementPointList);

            if (!DA.GetDataTree(4, out measurementNameList)) { return; }
            if (!DA.GetDataTree(5, out measurementGroupList)) { return; }
            if (!DA.GetData(6, ref tolerance)) { return; }


            // Clears the status text and stops if the toggle item is null even though GetData
            // succeeded.
            if (_create == null)
            {
                Message = "";
                return;
            }
            // Example: the toggle goes true and an upload starts, with prevToggle now true. A
            // later solve with the toggle still true shows this message. Setting the toggle false
            // stores false, and setting it true again uploads.
            if (_create.Value && prevToggle)
            {
                Message = "Requires Toggle Restart";
                return;
            }
            // Updated before the false check so that turning the toggle off re-arms the next
            // upload.
            prevToggle = _create.Value;
            if (!_create.Value)
            {
                return;
            }

            // Flattening drops the branch paths. Curves, points, names and groups are then matched
            // only by their order in the flat lists, so the trees must flatten in corresponding
            // order.
            List<GH_Curve> measurementCurveList = geometryList.FlattenData();
            List<GH_String> measurementNameStringList = measurementNameList.FlattenData();
            List<GH_String> measurementGroupStringList = measurementGroupList.FlattenData();
            List<GH_Point> measurementPointGHList = measurementPointList.FlattenData();

            List<Point3d> startPointList = new List<Point3d>();
            List<Point3d> endPointList = new List<Point3d>();
            // Only the end points of each curve are kept. An arc and a straight line between
            // (0,0,0) and (10,0,0) give the same measurement.
            for (int i = 0; i < measurementCurveList.Count; i++)
            {
                startPointList.Add(measurementCurveList[i].Value.PointAtStart);
                endPointList.Add(measurementCurveList[i].Value.PointAtEnd);
            }

            // Validate the measurement inputs
            bool isValid = checkValidMeasurements(startPointList, endPointList, measurementGroupStringList, measurementNameStringList, measurementPointGHList);
            // prevToggle is already true here, so after a failed validation the toggle must be
            // turned off and on again to retry.
            if (!isValid)
            {
                return;
            }

            // Set before the task starts; SolveInstance returns at once and the task reports its
            // result later.
            Message = "Uploading Measurements...";
            Task.Run(async () =>
            {
                // A fresh identifier is generated for every upload attempt.
                string uploadUUID = Guid.NewGuid().ToString();

                HttpResponseMessage upload1DResponse = await Upload1DDataSet(uploadUUID, setName, startPointList, endPointList, measurementGroupStringList, measurementNameStringList, tolerance, null, measurementPointGHList);

                // Message, ExpireSolution and runtime messages are component state, so they are
                // changed on the Rhino UI thread.
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    if (upload1DResponse.IsSuccessStatusCode)
                    {
                        Message = "Upload Successful";
                    }
                    else
                    {
                        // Reading .Result blocks the UI thread until the body is read. Removing
                        // quotes makes a quoted body such as "Name exists" show as Name exists.
                        string responseStr = upload1DResponse.Content.ReadAsStringAsync().Result;
                        responseStr = responseStr.Replace("\"", "");
                        Message = responseStr;
                    }
                    // Raised before ExpireSolution so that the re-solve it triggers hits the early
                    // return instead of uploading again.
                    justUploaded = true;
                    ExpireSolution(true);
                    // Added after the re-solve, which clears runtime messages.
                    if (!upload1DResponse.IsSuccessStatusCode) AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Message);
                }));

            });
            return;


        }

        protected override Bitmap Icon
        {
            get
            {
                return Resources.Create1D;
            }
        }

        public override Guid ComponentGuid
        {
            // Grasshopper identifies saved instances of the component by this GUID, so it must not
            // change.
            get { return new Guid("CE52FB25-873E-4A77-A7FA-F7B23A7D1EEB"); }
        }

    }

    /// <summary>
    /// Uses the same toggle and re-solve scheme as the 1D component. It adds a login check, a
    /// required geometry tree and an orbit-mode flag, and it counts measurements itself.
    /// </summary>
    public class ProjectCreate3D : CreateJobComponent
    {
        private bool prevToggle;
        private bool justUploaded = true;

        public ProjectCreate3D()
            : base("Create 3D", "Create 3D", "Creates 3D Project for application."
                  )
        {
        }


        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBooleanParameter("Toggle", "T", "Toggle to create a project", GH_ParamAccess.item);
            pManager.AddGeometryParameter("Geometry", "G", "Geometry to create a project from", GH_ParamAccess.tree);
            pManager.AddTextParameter("SetName", "N", "Name of the project", GH_ParamAccess.item);
            pManager.AddCurveParameter("Measurements", "C", "Curves for Measurements by Measuring Tape", GH_ParamAccess.tree);
            pManager.AddPointParameter("Measurement Points", "MP", "Points for Measurements by Total Station", GH_ParamAccess.tree);
            pManager.AddTextParameter("Measurement Name", "MN", "Unique ID for Measurements", GH_ParamAccess.tree);
            pManager.AddTextParameter("Measurement Group", "MG", "Grouping for Measurements", GH_ParamAccess.tree);
            // Defaults to true, which the description ties to full three-axis orbiting in the
            // model view.
            pManager.AddBooleanParameter("Is 3D", "3D", "Sets Orbit Controls of Model \nTrue=> Allows 3 degrees of movement\nFalse=> Allows only Pan and Zoom", GH_ParamAccess.item, true);
            pManager.AddNumberParameter("Tolerance", "T", "Tolerance for measurements", GH_ParamAccess.item, 0.25);

            // Curves and points (indices 3 and 4) are optional; geometry, names, groups, the flag
            // and tolerance are required.
            pManager[3].Optional = true;
            pManager[4].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Runs before the justUploaded check, so a pending skip is not used up while logged
            // out and applies to the first solve after login.
            if (!isUserLoggedIn())
            {
                this.Message = "Requires Login";
                return;
            }


            if (justUploaded)
            {
                justUploaded = false;
                return;
            }
            var geometryListTree = new GH_Structure<IGH_GeometricGoo>();
            GH_String setName = null;
            var measurementCurveListTree = new GH_Structure<GH_Curve>();
            var measurementPointListTree = new GH_Structure<GH_Point>();
            var measurementGroupListTree = new GH_Structure<GH_String>();
            var measurementNameListTree = new GH_Structure<GH_String>();
            GH_Number tolerance = null;
            GH_Boolean _create = null;
            // The initial value is overwritten by GetData, and a failed read returns before it is
            // used.
            GH_Boolean _3D = new GH_Boolean(true);

            if (!DA.GetData(0, ref _create)) { return; }
            if (!DA.GetDataTree(1, out geometryListTree)) { return; } // geometry
            if (!DA.GetData(2, ref setName)) { return; }
            DA.GetDataTree(3, out measurementCurveListTree);
            DA.GetDataTree(4, out measurementPointListTree);
            if (!DA.GetDataTree(5, out measurementNameListTree)) { return; }
            if (!DA.GetDataTree(6, out measurementGroupListTree)) { return; }
            if (!DA.GetData(7, ref _3D)) { return; }
            if (!DA.GetData(8, ref tolerance)) { return; }



            if (_create == null)
            {
                Message = "";
                return; 
            }
            if (_create.Value && prevToggle)
            {
                Message = "Requires Toggle Restart";
                return;
            }
            prevToggle = _create.Value;
            if (!_create.Value)
            {
                return;
            }

            List<IGH_GeometricGoo> geometryList = geometryListTree.FlattenData();
            List<GH_Curve> measurementCurveList = measurementCurveListTree.FlattenData();
            List<GH_String> measurementNameList = measurementNameListTree.FlattenData();
            List<GH_String> measurementGroupList = measurementGroupListTree.FlattenData();
            List<GH_Point> measurementPointList = measurementPointListTree.FlattenData();

            //check count of measurement point and names
            int measurementCount = measurementCurveList.Count + measurementPointList.Count;
            // Example: 3 curves and 2 points give 5 measurements, which need 5 names and 5 groups.
            // Zero measurements stops here with a status message.
            if (measurementCount == 0)
            {
                Message = "No Measurements Provided";
                return;
            }
            // The error lists all three counts so the mismatched input can be found. The component
            // message shows a short summary.
            if(measurementCount != measurementNameList.Count || measurementCount != measurementGroupList.Count)
            {
                string message = $"Measurement Count Mismatch:\nMeasurements and Coordinate Total: { measurementCount }\nNames: { measurementNameList.Count }\nGroups: { measurementGroupList.Count }";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, message);
                Message = "Invalid QTY of Measurements";
                return;
            }

            List<Point3d> startPointList = new List<Point3d>();
            List<Point3d> endPointList = new List<Point3d>();
            for (int i = 0; i < measurementCurveList.Count; i++)
            {
                startPointList.Add(measurementCurveList[i].Value.PointAtStart);
                endPointList.Add(measurementCurveList[i].Value.PointAtEnd);
            }

            Message = "Uploading Measurements...";
            Task.Run(async () =>
            {
                string uploadUUID = Guid.NewGuid().ToString();

                // The measurement set is uploaded first, and the 3D model is uploaded only if it
                // succeeds. Both calls share uploadUUID.
                HttpResponseMessage upload1DResponse = await Upload1DDataSet(uploadUUID, setName, startPointList, endPointList, measurementGroupList, measurementNameList, tolerance, null, measurementPointList);

                if (upload1DResponse.IsSuccessStatusCode)
                {
                    // Intermediate status is shown on the UI thread while the model upload runs.
                    RhinoApp.InvokeOnUiThread(new Action(() => Message = "Uploading 3D..."));

                    // The model gets its own new job identifier besides the shared upload
                    // identifier.
                    string jobUUID = Guid.NewGuid().ToString();
                    // Returns only a success flag, so a failed model upload has no server text to
                    // show and a fixed message is used.
                    bool upload3DSuccess = await upload3DModel(uploadUUID, geometryList, jobUUID, _3D.Value);

                    RhinoApp.InvokeOnUiThread(new Action(() =>
                    {

                        if (upload3DSuccess)
                        {
                            Message = "Upload Successful";
                        }
                        else
                        {
                            Message = "Upload Failed";
                        }
                        // Raised before ExpireSolution so that the re-solve skips uploading again.
                        justUploaded = true;
                        ExpireSolution(true);
                        // Added after the re-solve, which clears runtime messages.
                        if (!upload3DSuccess) AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Upload of 3D model Failed");
                    }));


                }
                else
                {
                    RhinoApp.InvokeOnUiThread(new Action(() =>
                    {
                        // Unlike the 1D component, the response body is shown with its quotes
                        // kept, both as the message and as the runtime error.
                        string responseStr = upload1DResponse.Content.ReadAsStringAsync().Result;
                        Message = responseStr;
                        justUploaded = true;
                        ExpireSolution(true);
                        // Added after the re-solve, which clears runtime messages.
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, responseStr);
                    }));
                }


            });
            return;
        }

        protected override Bitmap Icon
        {
            get
            {
                return Resources.Create3D;
            }
        }

        public override Guid ComponentGuid
        {
            // Saved documents identify this component by the GUID, so it must stay fixed.
            get { return new Guid("DDDFD299-5ACF-429F-9327-755C375B0C43"); }
        }

    }
}
