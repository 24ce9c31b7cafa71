using System;

namespace RendaDex.Media.Constant
{
    /// <summary>
    /// The program's own exception: missing settings and failed conversions.
    /// </summary>
    public class ExSys : Exception
    {
        public ExSys(string message)
            : base(message)
        {
        }
    }
}
