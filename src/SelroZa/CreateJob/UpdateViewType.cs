/*
 * Switches an existing set's model between 3D and 2D viewing. The login, re-solve and toggle-edge
 * gates are the same as in the other update components. An invalid Scout Set is reported as a
 * runtime error rather than through Message. No in-progress message is set before the request goes
 * out. The background call to updateViewType sets Message to "Success" or to the server's text.
 */
using ghaCreateJob.CreateJobCat;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using SelroZa.CreateJob.Types;
using SelroZa.Types;
using Rhino;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace SelroZa.CreateJob
{
    public class UpdateViewType : CreateJobComponent
    {
        /// <summary>
        /// Holds the last toggle value. A true following a true returns with "Requires Toggle
        /// Restart".
        /// </summary>
        bool prevToggle;
        bool justUploaded = true;

        public UpdateViewType()
          : base("UpdateViewType", "UpdateView",
              "Updates a 3D model from a 3D to 2D view and vice versa")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBooleanParameter("Toggle", "T", "Toggle to update a project", GH_ParamAccess.item);
            pManager.AddGenericParameter("Scout Sec", "SC", "Scout Set, Use fetch all jobs to get", GH_ParamAccess.item);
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
            IGH_Goo scope = null;
            GH_Boolean Toggle = null;
            GH_Boolean is3D = new GH_Boolean(true);

            if (!DA.GetData(0, ref Toggle)) return;
            if (!DA.GetData(1, ref scope)) return;
            if (!DA.GetData(2, ref is3D)) return;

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

            ScoutSet scoutSet = new ScoutSet();
            if (!scope.CastTo(out scoutSet))
            {
                // Errors here go to runtime messages, and Message keeps its previous text.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid Scout Set");
                return;
            }

            if (!verifyScoutSet(scoutSet))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid Scout Set");
                return;
            }

            Task.Run(async () =>
            {
                // Is 3D true sends "3D" and false sends "2D". The whole ScoutSet is passed, not
                // only its id.
                HttpResponseMessage response = await updateViewType(scoutSet, is3D.Value ? "3D" : "2D");
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {

                    if (response.IsSuccessStatusCode)
                    {
                        Message = "Success";
                    }
                    else
                    {
                        // Trim removes quotes only at the two ends, so quotes inside the text are
                        // kept. UpdateMeasurments instead removes every quote.
                        Message = response.Content.ReadAsStringAsync().Result.Trim('"');
                    }
                    // As in the other components, the flag is set before expiring, so the forced
                    // re-solve does no work.
                    justUploaded = true;
                    this.ExpireSolution(true);
                }));


            });
        }

        protected override System.Drawing.Bitmap Icon => getMap(Properties.Resources.View_3D_2D);

        public override Guid ComponentGuid => new Guid("B4372B30-B7A6-47FC-A018-D47D2A5EE6FC");
    }
}
