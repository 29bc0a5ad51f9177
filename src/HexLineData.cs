/*
 * Value struct grouping one record's length, 16-bit address, type text, payload and checksum.
 */
using System;


namespace GARLATIX
{
    public struct HexLineData
    {
        public byte DataLength;
        public UInt16 Address;
        public String DataType;
        public Byte[] Data;
        public byte CheckSum;
    }
}
