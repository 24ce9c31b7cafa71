namespace RendaDex.Media.Constant
{
    public static class Common
    {
        /// <summary>
        /// The program's assembly version.
        /// </summary>
        public static string Version
        {
            get { return typeof(Common).Assembly.GetName().Version.ToString(); }
        }
    }
}
