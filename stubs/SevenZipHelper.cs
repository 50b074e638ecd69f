// Stand-in for the LZMA SDK's SevenZipHelper, which no registry serves here. It hands the
// compression on to SharpCompress and writes the plain .lzma ("LZMA alone") layout: the 5
// property bytes, the uncompressed length as 8 bytes little-endian, then the LZMA stream.
using System;
using System.Buffers.Binary;
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace SevenZip.Compression.LZMA
{
    public static class SevenZipHelper
    {
        public static byte[] Compress(byte[] Ftu8Input)
        {
            MemoryStream objCompressed = new MemoryStream();
            byte[] tu8Properties;
            byte[] tu8Length = new byte[8];

            using (LzmaStream objEncoder = new LzmaStream(new LzmaEncoderProperties(), false, objCompressed))
            {
                tu8Properties = objEncoder.Properties;
                objEncoder.Write(Ftu8Input, 0, Ftu8Input.Length);
            }

            BinaryPrimitives.WriteInt64LittleEndian(tu8Length, Ftu8Input.Length);
            return [.. tu8Properties, .. tu8Length, .. objCompressed.ToArray()];
        }
    }
}
