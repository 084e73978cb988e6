using System.Drawing;
using System.Windows.Forms;

namespace Bravibex.Classes
{
    /// <summary>
    /// Program name and the pictures of the test window. The company pictures are blank
    /// placeholders; the traffic light shows its lit lamps.
    /// </summary>
    public static class ResourceCollection
    {
        /// <summary>
        /// Product name and version, joined by one space.
        /// </summary>
        public static string GetHeadline()
        {
            return Application.ProductName + " " + Application.ProductVersion;
        }

        /// <summary>
        /// company is not used. Each call makes a new blank bitmap of this size.
        /// </summary>
        public static Image GetBackgroundImage(string company)
        {
            return new Bitmap(1315, 782);
        }

        public static Image GetServiceProgram(string company)
        {
            return new Bitmap(248, 138);
        }

        public static Image GetCompanyLogo(string company)
        {
            return new Bitmap(251, 101);
        }

        public static class TrafficLight
        {
            public static Image Red { get; private set; }
            public static Image RedYellow { get; private set; }
            public static Image Green { get; private set; }

            /// <summary>
            /// Must run before the lights are read, because until then all three are null. company
            /// is not used.
            /// </summary>
            public static void Initialize(string company)
            {
                Red = Draw(Color.Red, Color.DimGray, Color.DimGray);
                RedYellow = Draw(Color.Red, Color.Yellow, Color.DimGray);
                Green = Draw(Color.DimGray, Color.DimGray, Color.LimeGreen);
            }

            private static Image Draw(params Color[] lamps)
            {
                // The size 72 x 200 matches the trafficLight box on FormProtocol.
                Bitmap bitmap = new Bitmap(72, 200);
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.Black);
                    for (int i = 0; i < lamps.Length; i++)
                    {
                        using (Brush brush = new SolidBrush(lamps[i]))
                        {
                            // Lamps are 50 wide at x 11, which leaves 11 pixels on each side. Rows
                            // start at y 10, 73 and 136, so the last lamp ends at 186.
                            graphics.FillEllipse(brush, 11, 10 + i * 63, 50, 50);
                        }
                    }
                }
                return bitmap;
            }
        }
    }
}
