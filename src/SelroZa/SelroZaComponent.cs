using Grasshopper.Kernel;
using System.Drawing;
using System;
using System.Net.NetworkInformation;
using dotenv.net;

using System.IO;
using System.Reflection;
namespace SelroZa
{
     // This abstract class holds smaller helper functions for all Scout Grasshopper Interface GH Components, including Create and Viewer
    public abstract class SelroZaComponent : GH_Component
    {

        /// <summary>
        /// The base constructor takes the description before the category, so every component sits
        /// under the "Scout" tab with the given group.
        /// </summary>
        public SelroZaComponent(string name, string nickname, string group, string description
    ) : base(name, nickname, description, "Scout", group)
        {
            LoadEnvironmentVariables();
        }

        /// <summary>
        /// With debug fixed to false, only envFiles/.env.release beside the assembly is read;
        /// ignoreExceptions means a missing file does not throw.
        /// </summary>
        private void LoadEnvironmentVariables()
        {
            try
            {
                string assemblyDirectory = Path.GetDirectoryName(
                    Assembly.GetExecutingAssembly().Location);
                bool debug = false;
                // Choose the appropriate .env file based on the environment
                string envFileName = debug ? ".env.debug" : ".env.release";
                string envFilePath = Path.Combine(assemblyDirectory, "envFiles", envFileName);
                
                // overwriteExistingVars lets file values replace variables already set in the
                // process.
                DotEnv.Load(new DotEnvOptions(
                    ignoreExceptions: true,
                    envFilePaths: new[] { envFilePath },
                    trimValues: false,
                    overwriteExistingVars: true,
                    probeForEnv: false,
                    probeLevelsToSearch: 4));
                
                
                Console.WriteLine($"Loaded environment variables from {envFilePath}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading environment variables: {ex.Message}");
            }
        }

    // This function takes in an image and converts it to a bitmap so it can be added to Grasshopper
    public Bitmap getMap(byte[] image)
    {
      return new Bitmap(new MemoryStream(image));
    }

    // This function takes in a string of the units and returns the scaling factor to convert the units to micro meters
    // Used frequently in micron scaling
    private protected double getUnits2microMeterConstant(string units)
    {
      // Cases match UnitSystem enum names. Any other unit, such as None or a custom unit, falls
      // through to 1 and is treated as micrometres.
      switch (units)
      {
        case ("Angstroms"):
          return 0.0001;
        case ("Nanometers"):
          return 0.001;
        case ("Microns"):
          return 1;
        case ("Millimeters"):
          return 1000;
        case ("Centimeters"):
          return 10000;
        case ("Meters"):
          return 1000000;
        case ("Kilometers"):
          return 1000000000;
        case ("Inches"):
          // Example: 1 inch = 25.4 mm = 25400 micrometres.
          return 25400;
        case ("Feet"):
          return 304800;
        case ("Miles"):
          return 1609344000;
        case ("Yards"):
          return 914400;
      }
      return 1;
    }

  }
}
