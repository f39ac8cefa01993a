// Stands in for the Nini library's IniException: an INI document that cannot be read.
using System;

namespace Nini.Ini
{
    public class IniException : Exception
    {
        public IniException(string message, int lineNumber)
            : base(string.Format("{0} - Line: {1}", message, lineNumber))
        {
            LineNumber = lineNumber;
        }

        public int LineNumber { get; private set; }
    }
}
