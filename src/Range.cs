/*
 * Immutable half-open span of unsigned offsets, from start up to start + length, compared by value
 * and reachable across application domains.
 */
using System;

namespace CSharp
{
    public class Range : MarshalByRefObject
    {
        private readonly UInt64 start;
        public UInt64 Start { get { return start; } }
        private readonly UInt64 length;
        public UInt64 Length { get { return length; } }

        public Range(ulong start, ulong length)
        {
            this.start = start;
            this.length = length;
        }

        public bool Contains(UInt64 offset)
        {
            // Subtracting instead of adding avoids ulong overflow. With start 10 and length 5 it
            // contains 10 through 14, while 15 gives 5, which is not below 5.
            return offset >= start && offset - start < length;
        }

        public override int GetHashCode()
        {
            return (int)(start * 2 + length * 4);
        }

        public override bool Equals(object obj)
        {
            if (obj is Range)
            {
                Range r = obj as Range;
                return r.start == start && r.length == length;
            }
            return false;
        }
    }
}
