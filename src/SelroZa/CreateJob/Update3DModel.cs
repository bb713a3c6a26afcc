/*
 * Uploads geometry as the 3D model of an existing data set. After the login and justUploaded
 * gates, an upload happens only when the toggle turns from false to true. The generic Scout Set
 * input must cast to ScoutSet and pass verifyScoutSet. The flattened geometry is then sent in the
 * background with upload3DtoexistingProject, keyed by the set's id, and the resulting bool is
 * shown as a status message.
 */
using ghaCreateJob.CreateJobCat;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using SelroZa.CreateJob.Types;
using SelroZa.Types;
using Rhino;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Threading.Tasks;

namespace SelroZa.CreateJob
{
    public class Update3DModel : CreateJobComponent
    {
        /// <summary>
        /// Holds the last toggle value that got past the null check. A true that follows a true is
        /// refused with "Requires Toggle Restart" and leaves this flag true. For example, after an
        /// upload the toggle is still true, so the next real solve is refused until the toggle goes
        /// false and then true again.
        /// </summary>
        bool prevToggle;
        bool justUploaded = true;
        public Update3DModel()
          : base("Update3DModel", "Update3DModel",
              "Updates/Adds 3D model for an existing data set ")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBooleanParameter("Toggle", "T", "Toggle to update a project", GH_ParamAccess.item);
            pManager.AddGeometryParameter("Geometry", "G", "Geometry to create a project from", GH_ParamAccess.tree);
            pManager.AddGenericParameter("Scout Set", "SC", "Scout Set to update, use the Fetch Scope component to get input", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Is 3D", "3D", "Sets Orbit Controls of Model \nTrue=> Allows 3 degrees of movement\nFalse=> Allows only Pan and Zoom", GH_ParamAccess.item, true);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {

        }
        protected override void SolveInstance(IGH_DataAccess DA)
        {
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
            IGH_Goo scope = null;
            GH_Boolean Toggle = null;
            GH_Boolean is3D = new GH_Boolean(true);

            // A missing toggle returns here, before the null check, so Message is left unchanged.
            if (!DA.GetData(0, ref Toggle)) return;
            if (!DA.GetDataTree(1, out Geometry)) return;
            if (!DA.GetData(2, ref scope)) return;
            if (!DA.GetData(3, ref is3D)) return;

            if (Toggle == null)
            {
                Message = "";
                return;
            }
            if (Toggle.Value && prevToggle)
            {
                Message = "Requires Toggle Restart";
                return;
            }
            prevToggle = Toggle.Value;
            if (Toggle.Value == false)
            {
                return;
            }

            if (Geometry == null)
            {
                Message = "No Geometry";
                return;
            }

            //inputs look good!
            List<IGH_GeometricGoo> geoList = Geometry.FlattenData();
            ScoutSet scoutSet = new ScoutSet();
            // Both a failed cast and a failed verification give the same message, so the two cases
            // cannot be told apart on the canvas.
            if (!scope.CastTo(out scoutSet))
            {
                Message = "Scope is not a valid Scout Set";
                return;
            }
            if (!verifyScoutSet(scoutSet))
            {
                Message = "Scope is not a valid Scout Set";
                return;
            }
            Message = "Updating...";
            // scoutSet and geoList are captured by the task; is3D is read inside the task when it
            // runs.
            Task.Run(async () =>
            {
                // Only a bool comes back, so on failure no server text is available to show.
                bool uploadSuccess = await upload3DtoexistingProject(scoutSet.id, geoList, is3D.Value);
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    if (uploadSuccess == true)
                    {
                        Message = "Upload Successful";
                    }
                    else
                    {
                        Message = "Upload Failed";
                    }
                    // The flag is set before the re-solve so that re-solve returns early. The
                    // solve after it then meets the toggle rule above.
                    justUploaded = true;
                    this.ExpireSolution(true);
                }));

            });
        }

        protected override System.Drawing.Bitmap Icon => Properties.Resources.Update3D;

        public override Guid ComponentGuid => new Guid("4814CC20-C5B9-43C6-998A-7C60149037DF");

    }
}
