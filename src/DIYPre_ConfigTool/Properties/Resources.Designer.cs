namespace DIYPre_ConfigTool.Properties
{
    /// <summary>
    /// Strongly typed access to the icons in Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new global::System.Resources.ResourceManager("DIYPre_ConfigTool.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static System.Drawing.Icon IconOem
        {
            get { return (System.Drawing.Icon)ResourceManager.GetObject("IconOem"); }
        }

        internal static System.Drawing.Icon IconRenritroDirect
        {
            get { return (System.Drawing.Icon)ResourceManager.GetObject("IconRenritroDirect"); }
        }

        internal static System.Drawing.Icon IconJallaLin
        {
            get { return (System.Drawing.Icon)ResourceManager.GetObject("IconJallaLin"); }
        }
    }
}
