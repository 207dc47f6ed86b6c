// Replacement for the maker's OTH.Common.XMsgBox: its error box; this library shows no window, so the
// message goes to the trace log.
using System.Diagnostics;

namespace OTH.Common
{
    public static class XMsgBox
    {
        public static void Error(string message)
        {
            Trace.TraceError(message);
        }
    }
}
