using System;

namespace BriraVan
{
    /// <summary>
    /// An exception whose message has been logged already; it gets no dialog.
    /// </summary>
    public class LogException : Exception
    {
        public LogException(string message) : base(message) { }
    }
}
