using System.Drawing;

namespace RoundedCorner.Properties
{
    /// <summary>
    /// the plug-in's resources, read from the embedded files beside this one
    /// </summary>
    internal class Resources
    {
        /// <summary>
        /// the component's 24x24 icon (a blank placeholder)
        /// </summary>
        internal static Bitmap roundedcorner_logo
        {
            get
            {
                return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("RoundedCorner.Properties.roundedcorner_logo.png"));
            }
        }
    }
}
