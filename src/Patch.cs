/*
 * Serializable record pairing a start position with an array of 64-bit code values.
 */
using System;
using System.Windows.Forms;

namespace MorrowindPatch
{
    [Serializable()]
    public struct Patch
    {
        public Int64 StartPos;
        public Int64[] Code;
    }
}
