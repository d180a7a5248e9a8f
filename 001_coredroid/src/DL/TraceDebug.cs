/*
 * Forwards each SQLite.Net trace message to Utilities.WriteLine for output.
 */
using SQLite.Net;

namespace com.torrolix.mobile.core.DL
{
    class TraceDebug : ITraceListener
    {
        public void Receive(string message)
        {
            Utilities.WriteLine(message);
        }
    }
}
