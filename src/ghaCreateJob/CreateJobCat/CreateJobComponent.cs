using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using SelroZa;
using Rhino.Geometry;
using SelroZa.Auth;
using Grasshopper.Kernel.Types;
using System.Threading.Tasks;
using SelroZa.ServerClasses;
using System.Linq;
using System.Net.Http;
using Grasshopper;
using System.Text.Json;
using SelroZa.CreateJob.Types;
using System.Security.Cryptography;
using Amazon.S3;
using Amazon.Runtime;
using Amazon;
using System.Net.Http.Headers;
using Rhino.FileIO;
using Rhino;
using Rhino.DocObjects;
using ObjectAttributes = Rhino.DocObjects.ObjectAttributes;
using System.IO;

namespace ghaCreateJob.CreateJobCat
{
  // This class contains all of the initialization for the create job component
  // As well as some additional helper functions to check requirements before running the component
  // Where helper functions are deemed errors. The helper functions call the AddRuntimeMessage function.
  public abstract class CreateJobComponent : SelroZaComponent
  {
    /// <summary>
    /// Headless document created per instance and kept for the component's lifetime.
    /// </summary>
    private RhinoDoc tempDoc;
    private IAmazonS3 s3Client;
    private bool prevToggle;
    private Http http = new Http();
    private string S3BucketName;

    private AuthProvider _auth;
    /// <summary>
    /// Every derived component lands in the "Create Job" group; the S3 client and headless document
    /// are built once per component instance.
    /// </summary>
    public CreateJobComponent(string name, string nickname, string description
    ) : base(name, nickname, "Create Job", description)
    {
      _auth = new AuthProvider();
      S3BucketName = "scout-glb-modelstoragev1-prod";
      tempDoc = RhinoDoc.CreateHeadless(null);

      AWSCredentials credentials = new BasicAWSCredentials("YOUR_AWS_ACCESS_KEY_ID", "YOUR_AWS_SECRET_ACCESS_KEY");
      s3Client = new AmazonS3Client(credentials, RegionEndpoint.USWest1);
    }

    // Function to return if the button is pressed.
    // If the button is pressed and the "Toggle" has not been reset. Stop the program until the button is set to false
    public bool checkPrevToggle(bool curToggle)
    {
      // Returns true only on a false-to-true change of the toggle, so a held-true toggle cannot
      // trigger a second upload on re-solve.
      if (curToggle && prevToggle)
      {
        Message = "Requires Toggle Restart";
        return false;
        // Give message to user to restart push button event
      }
      else
      {
        // Stores the current state so the next call can tell a fresh press from a held one.
        prevToggle = curToggle;
        if (!curToggle)
        {
          return false;
          // End Component if button is false
        }
      }
      return true;
    }

    // Check if the user is logged in
    public bool isUserLoggedIn()
    {
      if (!_auth.isUserLoggedIn())
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "User is not logged in");
        return false;
      }
      return true;
    }

    // Check if the unique ids are unique
    // E.g. "Arrow 1" and "Arrow 2" names are unique. If a unique id is a duplicate, return false
    public bool checkUniqueIds(List<GH_String> unique_ids)
    {
      // Names are trimmed before comparison, so "Arrow 1" and "Arrow 1 " count as duplicates.
      HashSet<string> hashSet = new HashSet<string>();
      foreach (GH_String str in unique_ids)
      {
        if (hashSet.Contains(str.Value.Trim()))
        {
          AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Unique Ids are not unique");
          return false;
        }
        hashSet.Add(str.Value.Trim());
      }
      return true;
    }

    // Check if the measurements are valid and in a legal format
    // Specifcially checks lines
    // Make sure the group names, names, and measurement lines are the same length
    public bool checkValidMeasurements(List<GH_Curve> measurementList, List<GH_String> measurementGroupList, List<GH_String> measurementNameList, List<GH_Point> measurementCoordinates)
    {
      // Names and groups are one list covering line measurements first, then coordinates, so their
      // counts must equal the sum.
      int totalMeasurements = measurementList.Count + measurementCoordinates.Count;
      if (measurementGroupList.Count != totalMeasurements || totalMeasurements != measurementNameList.Count)
      {
        string message = $"Measurement Count Mismatch:\nMeasurements & Coordinates Total: {totalMeasurements}\nNames: {measurementNameList.Count}\nGroups: {measurementGroupList.Count}";

        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, message);
        return false;
      }
      // Runs after the count check, so all-empty inputs pass that check and are rejected here.
      if (totalMeasurements == 0)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No Measurements to Upload");
        return false;
      }
      if (!checkUniqueIds(measurementNameList))
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Measurement Names are not unique");
        return false;
      }
      return true;
    }

    // Check if the measurements are valid and in a legal format
    // Specifcially checks points
    public bool checkValidMeasurements(List<Point3d> startPointList, List<Point3d> endPointList, List<GH_String> measurementGroupList, List<GH_String> measurementNameList, List<GH_Point> measurementCoordinates)
    {
      // Start and end points pair by index, so both lists must have the same length.
      if (startPointList.Count != endPointList.Count)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Start Point and End Point Count do not match");
        return false;
      }
      int totalMeasurements = startPointList.Count + measurementCoordinates.Count;
      if (measurementGroupList.Count != totalMeasurements || totalMeasurements != measurementNameList.Count)
      {
        string message = $"Measurement Count Mismatch:\nMeasurements and Coordinate Total: {totalMeasurements}\nNames: {measurementNameList.Count}\nGroups: {measurementGroupList.Count}";

        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, message);
        return false;
      }
      if (totalMeasurements == 0)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No Measurements to Upload");
        return false;
      }
      if (!checkUniqueIds(measurementNameList))
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Measurement Names are not unique");
        return false;
      }
      return true;
    }


    // Upload function for 1D CreateJob components
    // Uses the start and end points to create the measurement lines
    // All other inputs are other factors to create the measurements
    public async Task<HttpResponseMessage> Upload1DDataSet(string scopeId, GH_String setName, List<Point3d> startPointList, List<Point3d> endPointList, List<GH_String> measurementGroupList, List<GH_String> measurementNameList, GH_Number tolerance, GH_Plane plane, List<GH_Point> measurementCoordinates)
    {
      if (!checkValidMeasurements(startPointList, endPointList, measurementGroupList, measurementNameList, measurementCoordinates)) return null;

      // The trimmed name is written back into the caller's GH_String.
      setName.Value = setName.Value.Trim();
      // Get Model units to micro Meters as scaling factor
      double units2microMeterScaler = getUnits2microMeterConstant(RhinoDoc.ActiveDoc.ModelUnitSystem.ToString());
      // Get Model units to meter as scaling factor
      double units2meterScaler = units2microMeterScaler / 1000000;
      // Create a list of json objects to send to the server
      List<Dictionary<string, object>> measurements = new List<Dictionary<string, object>>();
      for (int i = 0; i < startPointList.Count; i++)
      {
        Dictionary<string, object> measurement = new Dictionary<string, object>();
        Point3d startPoint = startPointList[i];
        Point3d endPoint = endPointList[i];
        measurement.Add("type", "measurement");
        // Nerds do Y-Z flip and invert Y-Axis
        measurement.Add("startPoint", new double[] { startPoint.X * units2meterScaler, startPoint.Z * units2meterScaler, startPoint.Y * units2meterScaler * -1 });
        measurement.Add("endPoint", new double[] { endPoint.X * units2meterScaler, endPoint.Z * units2meterScaler, endPoint.Y * units2meterScaler * -1 });
        measurement.Add("unique_id", measurementNameList[i].Value.Trim());
        measurement.Add("name", measurementGroupList[i].Value.Trim());
        // Tolerance is entered in model units and sent in micrometres, e.g. 0.5 mm becomes 500.
        measurement.Add("tolerance", tolerance.Value * units2microMeterScaler);
        // As-built values start empty and are filled later by measurement.
        measurement.Add("asblt_timestamp", new double[0]);
        measurement.Add("asblt_measurement", new double[0]);
        // Theoretical length is the straight start-to-end distance in micrometres, e.g. 10 mm
        // gives 10000.
        measurement.Add("theo_measurement", startPoint.DistanceTo(endPoint) * units2microMeterScaler);
        measurements.Add(measurement);

      }

      for (int i = 0; i < measurementCoordinates.Count; i++)
      {
        Dictionary<string, object> measurement = new Dictionary<string, object>();
        Point3d coordinate = measurementCoordinates[i].Value;
        measurement.Add("type", "coordinate");
        measurement.Add("theo_coordinate", new double[] { coordinate.X * units2meterScaler, coordinate.Z * units2meterScaler, coordinate.Y * units2meterScaler * -1 });
        // Coordinate i takes its name and group from the slot after all line measurements.
        measurement.Add("unique_id", measurementNameList[i + startPointList.Count].Value.Trim());
        measurement.Add("name", measurementGroupList[i + startPointList.Count].Value.Trim());
        measurement.Add("tolerance", tolerance.Value * units2microMeterScaler);
        measurements.Add(measurement);
      }
      // Create the set json, with the plane's distance from origin if a plane is given
      Dictionary<string, object> measurementJson = new Dictionary<string, object>();
      measurementJson.Add("measurements", measurements);
      measurementJson.Add("setName", setName.Value.Trim());
      measurementJson.Add("measurementset_id", scopeId);

      // The plane is optional; when present, its offset is its signed distance from the world
      // origin along its normal, so opposite planes differ.
      if (plane != null)
      {
        Point3d origin = Point3d.Origin;
        Plane measurementPlane = plane.Value;
        double distance = (measurementPlane.ClosestPoint(origin) - origin) * measurementPlane.Normal;
        Dictionary<string, object> planeJson = new Dictionary<string, object>();
        // The normal gets the same axis swap as points but is not scaled, since it is a direction.
        planeJson.Add("normal", new double[] { measurementPlane.Normal.X, measurementPlane.Normal.Z, measurementPlane.Normal.Y * -1 });
        planeJson.Add("offset", distance * units2meterScaler);
        measurementJson.Add("plane", planeJson);
      }


      var json = JsonSerializer.Serialize(measurementJson);

      return await http.Post("/scope/uploadScopeSet", json);

    }


    // Upload the model for an existing set
    // Reuses the set's model id if it has one, otherwise creates a new one
    // Fails if the set does not exist
    public async Task<bool> upload3DtoexistingProject(string scopeId, List<IGH_GeometricGoo> geometry, bool is3D)
    {
      // Fetch the model id of the set from the server, then upload the model

      Dictionary<string, string> jsonDictionary = new Dictionary<string, string>();
      jsonDictionary.Add("measurementset_id", scopeId);
      var json = JsonSerializer.Serialize(jsonDictionary);
      var response = await http.Post("/scope/getModelId", json);
      // The body is a JSON string literal, so the comparisons below include the surrounding
      // quotes.
      string id = response.Content.ReadAsStringAsync().Result;

      if (id.CompareTo("\"Set Does Not Exist\"") == 0)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Item did not upload, set does not exist. Please use create component to create set");
        Message = "Set Does Not Exist";
        return false;
      }
      if (id.CompareTo("\"Set Does Not have Model\"") == 0)
      {
        // A set without a model gets a fresh GUID, which also becomes its S3 object key.
        var modelId = Guid.NewGuid().ToString();
        return await upload3DModel(scopeId, geometry, modelId, is3D);
      }
      // Deserializing strips the JSON quotes from the returned model id.
      string existingModelId = JsonSerializer.Deserialize<string>(id);
      return await upload3DModel(scopeId, geometry, existingModelId, is3D);
    }

    // Upload the data for a 3D Create Job component
    // Serializes and uploads the model to S3
    // Then uploads the metadata to the server
    public async Task<bool> upload3DModel(string scopeId, List<IGH_GeometricGoo> geometry, string modelId, bool is3D)
    {

      // The export document uses the active document's unit system so exported geometry keeps its
      // model-unit scale.
      var tempDocument = RhinoDoc.CreateHeadless(null);
      tempDocument.AdjustModelUnitSystem(RhinoDoc.ActiveDoc.ModelUnitSystem, true);
      int errorCount = 0;
      foreach (var entry in geometry)
      {
        // Only null entries count as errors; entries with no reference id, no object left in the
        // document or no geometry are skipped without counting.
        if (entry == null)
        {
          errorCount++;
          continue;
        }
        Guid guid = entry.ReferenceID;
        if (guid == Guid.Empty)
        {
          continue;
        }

        var geometryBase = RhinoDoc.ActiveDoc.Objects.Find(guid)?.Geometry;
        if (geometryBase == null)
        {
          continue;
        }

        if (geometryBase.ObjectType == ObjectType.Curve)
        {
          Curve curve = (Curve)geometryBase;
          try
          {
            // Curves are exported as polylines; if conversion throws, the original curve is added
            // instead.
            geometryBase = curve.ToPolyline(0.1, 0.1, 0.1, 1);
          }
          catch
          {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Some Curves could not be depicted as Polylines");
          }
        }

        ObjectAttributes objectAttributes = RhinoDoc.ActiveDoc.Objects.Find(guid).Attributes;
        tempDocument.Objects.Add(geometryBase, objectAttributes);       
      }
      // An empty geometry list also reaches this error, since both counts are zero.
      if(errorCount == geometry.Count)
      {
        tempDocument.Dispose();
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No Geometry to Upload");
        Message = "No Geometry to Upload";
        return false;
      }
      // The file is named after the model, so uploads running at once do not share it.
      var path = Path.GetTempPath() + modelId + ".glb";
      FileGltfWriteOptions fileGltfWriteOptions = new FileGltfWriteOptions();
      fileGltfWriteOptions.CullBackfaces = false;
      // glTF is Y-up, so Z is mapped to Y to match the axis swap used for measurement points.
      fileGltfWriteOptions.MapZToY = true;
      fileGltfWriteOptions.UseDisplayColorForUnsetMaterials = true;

      FileGltf.Write(path, tempDocument, fileGltfWriteOptions);
      var request = new Amazon.S3.Model.PutObjectRequest()
      {
        BucketName = S3BucketName,
        Key = modelId + ".glb",
        FilePath = path
      };

      await s3Client.PutObjectAsync(request);
      var jsonDictionary = new Dictionary<string, object>();
      jsonDictionary.Add("unique_id", modelId);
      jsonDictionary.Add("measurementset_id", scopeId);
      // The reported size is read from the local file written above.
      jsonDictionary.Add("fileSize", new FileInfo(path).Length);
      jsonDictionary.Add("ext", "glb");
      jsonDictionary.Add("viewType", is3D ? "3D" : "2D");

      var json = JsonSerializer.Serialize(jsonDictionary);
      var response = await http.Post("/scope/uploadModelMetaData", json);
      var message = response.Content.ReadAsStringAsync().Result;
      tempDocument.Dispose();
      // Success requires this exact quoted response; any other body is a failure.
      if (message.CompareTo("\"Model Upload Complete\"") == 0) return true;
      AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Model Upload Failed");
      return false;
    }

    // Server call to delete the data for a selected scope
    public async Task<HttpResponseMessage> deleteMeasurementSet(ScoutSet scoutSet)
    {
      // The set is identified only by its id; its other fields are not sent.
      Dictionary<string, string> jsonDictionary = new Dictionary<string, string>();
      jsonDictionary.Add("measurementset_id", scoutSet.id);
      var json = JsonSerializer.Serialize(jsonDictionary);
      return await http.Post("/scope/deleteScope", json);
    }

    public async Task<HttpResponseMessage> updateViewType(ScoutSet scoutSet, string viewType)
    {
      Dictionary<string, string> jsonDictionary = new Dictionary<string, string>();
      jsonDictionary.Add("measurementset_id", scoutSet.id);
      jsonDictionary.Add("viewType", viewType);
      var json = JsonSerializer.Serialize(jsonDictionary);
      Message = "Updating View Type...";
      // The server call is waited on synchronously here.
      return http.Post("/scope/updateViewType", json).Result;
    }

    public async Task<HttpResponseMessage> updateMeasurements(string setId, List<GH_Curve> measurementList, List<GH_String> measurementGroupList, List<GH_String> measurementNameList, List<GH_Point> measurementCoordinates, GH_Number tolerance)
    {
      // No count validation happens here, so callers must make sure names and groups cover every
      // line and coordinate.
      double units2microMeterScaler = getUnits2microMeterConstant(RhinoDoc.ActiveDoc.ModelUnitSystem.ToString());
      // Get Model units to meter as scaling factor
      double units2meterScaler = units2microMeterScaler / 1000000;
      List<Dictionary<string, object>> measurements = new List<Dictionary<string, object>>();
      for (int i = 0; i < measurementList.Count; i++)
      {
        Dictionary<string, object> measurement = new Dictionary<string, object>();
        // Start and end points come from the curve ends, but the theoretical value below uses the
        // full curve length, so curved inputs give a length longer than the end-to-end distance.
        Point3d startPoint = measurementList[i].Value.PointAtStart;
        Point3d endPoint = measurementList[i].Value.PointAtEnd;

        measurement.Add("startPoint", new double[] { startPoint.X * units2meterScaler, startPoint.Z * units2meterScaler, startPoint.Y * units2meterScaler * -1 });
        measurement.Add("endPoint", new double[] { endPoint.X * units2meterScaler, endPoint.Z * units2meterScaler, endPoint.Y * units2meterScaler * -1 });
        measurement.Add("unique_id", measurementNameList[i].Value.Trim());
        measurement.Add("name", measurementGroupList[i].Value.Trim());
        measurement.Add("tolerance", tolerance.Value * units2microMeterScaler);
        measurement.Add("theo_measurement", measurementList[i].Value.GetLength() * units2microMeterScaler);
        measurement.Add("type", "measurement");
        measurements.Add(measurement);

      }

      for (int i = 0; i < measurementCoordinates.Count; i++)
      {
        Dictionary<string, object> measurement = new Dictionary<string, object>();
        Point3d coordinate = measurementCoordinates[i].Value;
        measurement.Add("type", "coordinate");
        measurement.Add("theo_coordinate", new double[] { coordinate.X * units2meterScaler, coordinate.Z * units2meterScaler, coordinate.Y * units2meterScaler * -1 });
        // Names and groups use the same lines-then-coordinates layout as the upload.
        measurement.Add("unique_id", measurementNameList[i + measurementList.Count].Value.Trim());
        measurement.Add("name", measurementGroupList[i + measurementList.Count].Value.Trim());
        measurement.Add("tolerance", tolerance.Value * units2microMeterScaler);
        measurements.Add(measurement);
      }

      var json = JsonSerializer.Serialize(new Dictionary<string, object>{
        { "measurements", measurements },
        { "measurementset_id", setId },
      });
      Message = "Updating Measurements...";
      return await http.Post("/scope/updateScopeSet", json);
    }

    // Verify the scout set. If the scout set is not valid, return false
    // returns true if the scout set is valid
    public bool verifyScoutSet(ScoutSet set)
    {
      // A null set fails without adding a runtime message; a blank or whitespace-only name adds an
      // error.
      if (set == null) return false;
      if (set.name == null || (set.name.Trim()).Length == 0)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Set Name is Empty");
        return false;
      }
      return true;
    }
  }
}
