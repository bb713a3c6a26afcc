/*
 * On a toggle, creates a new job in two uploads. Each input point is projected onto one plane to
 * form a measurement segment, and these are sent as a 1D data set under a fresh job id. The
 * flattened geometry is then sent as a 3D model for that same job. Login, a justUploaded flag and
 * checkPrevToggle from the base class decide whether a solve may start an upload. The network work
 * runs on a background Task, and every status change is passed back with RhinoApp.InvokeOnUiThread
 * before the component is expired to redraw.
 */
using ghaCreateJob.CreateJobCat;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using Rhino.Runtime;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using static System.Net.WebRequestMethods;
using Task = System.Threading.Tasks.Task;

namespace SelroZa.CreateJob
{
    public class ProjectCreate3DPlane : CreateJobComponent
    {
        /// <summary>
        /// Starts true, so the first solve after the component is created does nothing. The
        /// background task sets it again before each ExpireSolution, so that forced re-solve
        /// returns early instead of re-reading the inputs and uploading again.
        /// </summary>
        bool justUploaded = true;
        public ProjectCreate3DPlane()
          : base("Create3DwPlane", "Create3DwPlane",
              "Creates a 3D job with plane to measure from")
        {

        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBooleanParameter("Toggle", "T", "Toggle to create a project", GH_ParamAccess.item);
            pManager.AddGeometryParameter("Geometry", "G", "Geometry to create a project from", GH_ParamAccess.tree);
            pManager.AddTextParameter("SetName", "N", "Name of the project", GH_ParamAccess.item);
            pManager.AddPointParameter("Points", "P", "Points for Measurements", GH_ParamAccess.tree);
            pManager.AddPlaneParameter("Plane", "Pl", "One Plane for All Measurements", GH_ParamAccess.item);
            pManager.AddTextParameter("Measurement Name", "MN", "Unique ID for Measurements", GH_ParamAccess.tree);
            pManager.AddTextParameter("Measurement Group", "MG", "Grouping for Measurements", GH_ParamAccess.tree);
            pManager.AddBooleanParameter("Is 3D", "3D", "Sets Orbit Controls of Model \nTrue=> Allows 3 degrees of movement\nFalse=> Allows only Pan and Zoom", GH_ParamAccess.item, true);
            pManager.AddNumberParameter("Tolerance", "T", "Tolerance for measurements", GH_ParamAccess.item, 0.25);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
        }
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Login is checked before the justUploaded gate, so while logged out the flag is not
            // consumed.
            if (!isUserLoggedIn())
            {
                Message = "Requires Login";
                return;
            }

            if (justUploaded)
            {
                justUploaded = false;
                return;
            }

            GH_Structure<IGH_GeometricGoo> Geometry = new GH_Structure<IGH_GeometricGoo>();
            GH_String setName = null;
            GH_Structure<GH_Point> Points = new GH_Structure<GH_Point>();
            GH_Plane plane = null;
            GH_Structure<GH_String> measurementName = new GH_Structure<GH_String>();
            GH_Structure<GH_String> measurementGroup = new GH_Structure<GH_String>();
            GH_Number tolerance = null;
            GH_Boolean Toggle = null;
            GH_Boolean is3D = new GH_Boolean(true);

            // Unlike the other inputs, this result is not checked. A missing toggle leaves Toggle
            // null, and the null check below clears Message. Any other missing input returns
            // silently and leaves Message as it was.
            DA.GetData(0, ref Toggle);
            if (!DA.GetDataTree(1, out Geometry)) return;
            if (!DA.GetData(2, ref setName)) return;
            if (!DA.GetDataTree(3, out Points)) return;
            if (!DA.GetData(4, ref plane)) return;
            if (!DA.GetDataTree(5, out measurementName)) return;
            if (!DA.GetDataTree(6, out measurementGroup)) return;
            if (!DA.GetData(7, ref is3D)) return;
            if (!DA.GetData(8, ref tolerance)) return;

            if (Toggle == null)
            {
                Message = "";
                return;
            }
            if (!checkPrevToggle(Toggle.Value))
                return;

            Plane pl = plane.Value;
            // Each tree is flattened to one list in branch order, and the branch paths are
            // discarded.
            List<IGH_GeometricGoo> geometryList = Geometry.FlattenData();
            List<GH_String> measurementNameList = measurementName.FlattenData();
            List<GH_String> measurementGroupList = measurementGroup.FlattenData();
            List<GH_Point> points = Points.FlattenData();
            List<Point3d> startPointList = new List<Point3d>();
            List<Point3d> endPointList = new List<Point3d>();
            // Each end point is the plane's closest point to the input point, which is its
            // perpendicular projection onto the infinite plane. With the world XY plane, the point
            // (2,3,5) gives the end (2,3,0). A point already on the plane gives a zero-length
            // segment.
            points.ForEach(p => endPointList.Add(pl.ClosestPoint(p.Value)));
            points.ForEach(p => startPointList.Add(p.Value));
            Message = "Uploading Measurements...";
            // Task.Run lets SolveInstance return at once. The component has no outputs, so results
            // appear only through Message and the runtime messages set later on the UI thread.
            Task.Run(async () =>
            {
                // A new GUID is made on each run, so every accepted toggle creates a distinct job.
                // The same id goes to both uploads, which ties the 3D model to the 1D data set.
                string jobId = Guid.NewGuid().ToString();
                HttpResponseMessage upload1DResponse = await Upload1DDataSet(jobId,
                                                                             setName,
                                                                             startPointList,
                                                                             endPointList,
                                                                             measurementGroupList,
                                                                             measurementNameList,
                                                                             tolerance,
                                                                             plane,
                                                                             new List<GH_Point>()
                                                                             );

                //check if upload was successful
                if (upload1DResponse.IsSuccessStatusCode)
                {
                    // This is expired between the two uploads so "Uploading 3D..." is shown.
                    // justUploaded is set first, so this re-solve returns without reading the
                    // inputs.
                    RhinoApp.InvokeOnUiThread(new Action(() => { Message = "Uploading 3D..."; justUploaded = true; this.ExpireSolution(true); }));
                    // The model file name is a second fresh GUID, independent of jobId.
                    string newFileName = Guid.NewGuid().ToString();

                    //upload3D model
                    bool upload3DSuccess = await upload3DModel(jobId, geometryList, newFileName, is3D.Value);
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
                        // On success the component is expired twice, once per upload stage, and
                        // each time the flag is set first.
                        justUploaded = true;
                        this.ExpireSolution(true);
                        // Added after the re-solve, which clears runtime messages.
                        if (!upload3DSuccess) this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Upload of 3D model Failed");
                    }));

                }
                else
                {

                    RhinoApp.InvokeOnUiThread(new Action(() => {
                        // The response body is read synchronously with .Result on the UI thread.
                        // The same text becomes both the message and the runtime error.
                        string responseStr = upload1DResponse.Content.ReadAsStringAsync().Result;
                        this.Message = responseStr;
                        justUploaded = true;
                        this.ExpireSolution(true);
                        // Added after the re-solve, which clears runtime messages.
                        this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, responseStr);
                    }));
                }
            });

        }

        protected override System.Drawing.Bitmap Icon => Properties.Resources.Create3DwPlane;

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so it has to
        /// stay constant.
        /// </summary>
        public override Guid ComponentGuid => new Guid("6759B12A-1F06-4FE9-9C6B-5B7E82FFDCAD");
    }
}
