/*
 * Immutable pair of a source file name and a line number. Deriving from MarshalByRefObject makes
 * other application domains use it through a proxy rather than a copy.
 */
using System;

namespace CSharp
{
    public class LineInfo : MarshalByRefObject
    {
        private readonly string fileName;
        private readonly ulong lineNumber;

        public LineInfo(string fileName, ulong lineNumber)
        {
            this.fileName = fileName;
            this.lineNumber = lineNumber;
        }

        public ulong LineNumber
        {
            get { return lineNumber; }
        }

        public string FileName
        {
            get { return fileName; }
        }
    }
}
