namespace DorsaZo.Properties
{
    /// <summary>The images in Resources.resx.</summary>
    internal class Resources
    {
        private static readonly global::System.Resources.ResourceManager resourceMan =
            new global::System.Resources.ResourceManager("DorsaZo.Properties.Resources", typeof(Resources).Assembly);

        internal static global::System.Drawing.Bitmap Red_dot
        {
            get { return (global::System.Drawing.Bitmap)resourceMan.GetObject("Red_dot"); }
        }

        internal static global::System.Drawing.Bitmap Green_dot
        {
            get { return (global::System.Drawing.Bitmap)resourceMan.GetObject("Green_dot"); }
        }
    }
}
