using System;

namespace Velneto.RetailPlatform.RpCommonCode
{    
// Returns the current time as a System.DateTime structure similar to calling
// DateTime.Now, but allows tests to replace the default implementation with
// something returning a fixed value. This makes the currently running thread's
// "wall clock" time much more deterministic from a test perspective.
    public static class SystemTime
    {
        /// <summary>
        /// This is a public static field, so a replacement affects every caller on every thread
        /// until it is assigned back.
        /// </summary>
        public static Func<DateTime> Now = () => DateTime.Now;
    }
}
