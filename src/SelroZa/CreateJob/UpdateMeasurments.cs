/*
 * Sends measurements for an existing data set. Measurements can be curves, points or both,
 * together with names, groups and a tolerance. After the login, re-solve and toggle-edge gates,
 * the generic input must cast to a ScoutSet that passes verifyScoutSet. The flattened lists must
 * also pass checkValidMeasurements. updateMeasurements then posts them on a background task, and
 * the UI thread shows either success or the server's response text.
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
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace SelroZa.CreateJob
{
    public class UpdateMeasurments : CreateJobComponent
    {
        /// <summary>
        /// Holds the last toggle value. Two trues in a row are refused, so each update needs the
        /// toggle to go false and then true.
        /// </summary>
        bool prevToggle;
        bool justUploaded = true;
        public UpdateMeasurments()
          : base("UpdateMeasurements", "UpdateMeasurements",
              "Component updates an existing Job")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBooleanParameter("Toggle", "T", "Toggle to update a project", GH_ParamAccess.item);
            pManager.AddGenericParameter("Scout Set", "SC", "Scout Set from fetch Scopes, use the Fetch Scope component for this input", GH_ParamAccess.item);
            pManager.AddCurveParameter("Measurements", "C", "Curves for Measurements by Measuring Tape", GH_ParamAccess.tree);
            pManager.AddPointParameter("Measurement Points", "MP", "Points for Measurements by Total Station", GH_ParamAccess.tree);
            pManager.AddTextParameter("Measurement Name", "MN", "Unique ID for Measurements", GH_ParamAccess.tree);
            pManager.AddTextParameter("Measurement Group", "MG", "Grouping for Measurements", GH_ParamAccess.tree);
            // The 0.25 default gives this input a value when nothing is connected.
            pManager.AddNumberParameter("Tolerance", "T", "Tolerance for measurements", GH_ParamAccess.item, 0.25);
            // Curves and points are optional so either kind of measurement can be given alone.
            pManager[2].Optional = true;
            pManager[3].Optional = true;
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
            GH_Structure<GH_Curve> Curves = new GH_Structure<GH_Curve>();
            GH_Structure<GH_String> measurementName = new GH_Structure<GH_String>();
            GH_Structure<GH_String> measurementGroup = new GH_Structure<GH_String>();
            GH_Structure<GH_Point> Points = new GH_Structure<GH_Point>();
            GH_Number tolerance = null;
            GH_Boolean Toggle = null;

            if (!DA.GetData(0, ref Toggle)) return;
            if (!DA.GetData(1, ref scope)) return;
            // The results for curves and points are not checked, unlike the required inputs, so an
            // unconnected input does not stop the solve. Judging the combination is left to
            // checkValidMeasurements.
            DA.GetDataTree(2, out Curves);
            DA.GetDataTree(3, out Points);
            if (!DA.GetDataTree(4, out measurementName)) return;
            if (!DA.GetDataTree(5, out measurementGroup)) return;
            if (!DA.GetData(6, ref tolerance)) return;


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

            //inputs look good!
            ScoutSet scoutSet = new ScoutSet();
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
            List<GH_Curve> measurementList = Curves.FlattenData();
            List<GH_String> measurementNamesList = measurementName.FlattenData();
            List<GH_String> measurementGroupsList = measurementGroup.FlattenData();
            List<GH_Point> measurementPointsList = Points.FlattenData();

            // This method sets no message when validation fails. "Updating..." is shown only after
            // it passes.
            if (!checkValidMeasurements(measurementList, measurementGroupsList, measurementNamesList, measurementPointsList))
            {
                return;
            }

            Message = "Updating... ";
            Task.Run(async () =>
            {
                // Only the set's id is sent, along with the four flattened lists and the
                // tolerance.
                HttpResponseMessage res = await updateMeasurements(scoutSet.id,
                                                                   measurementList,
                                                                   measurementGroupsList,
                                                                   measurementNamesList,
                                                                   measurementPointsList,
                                                                   tolerance
                                                                   );

                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    if (res.IsSuccessStatusCode)
                    {
                        Message = "Upload Successful";
                    }
                    else
                    {
                        // Every double quote in the body is removed, including any inside the
                        // text. For example, a body of "Bad input" with its quotes shows as Bad
                        // input.
                        Message = res.Content.ReadAsStringAsync().Result.Replace("\"", "");
                    }
                    justUploaded = true;
                    this.ExpireSolution(true);
                }));
            });
        }

        protected override System.Drawing.Bitmap Icon => Properties.Resources.Update1D;

        public override Guid ComponentGuid => new Guid("74B43151-0B49-4830-A034-8B2D02B578B4");

    }
}
