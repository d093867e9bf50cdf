/*
 * Every member of Log has an empty body except InitPerformanceLog, which returns true. Creating,
 * disposing, finalizing or reporting errors through an instance therefore has no effect.
 */
using System;

namespace CCServerProxies.Performance
{
    public class Log : IDisposable
    {
        public Log(string methodname, string param)
        {
        }

        ~Log()
        {
        }

        public void DisposeWithError(string sError)
        {
        }

        public void Dispose()
        {
        }

        private void Dispose(bool disposing)
        {
        }

        public void WriteException()
        {
        }

        private void Write(string action, string methodname, string param)
        {
        }

        private bool InitPerformanceLog()
        {
            return true;
        }
    }
}
