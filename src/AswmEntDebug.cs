using System.Diagnostics;

namespace DbgLib
{
    /// <summary>
    /// The library's debug log: each line goes to System.Diagnostics.Trace.
    /// </summary>
    public static class AswmEntDebug
    {
        public static void WriteLine(string message)
        {
            Trace.WriteLine(message);
        }
    }
}
