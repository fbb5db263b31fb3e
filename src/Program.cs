using System;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            // The log lives for the whole run; disposing it writes the exit line.
            using (new StationDiagnostics(Application.ProductVersion, null, true))
                Application.Run(new Form { Text = "水火箭地面站" });
        }
    }
}
