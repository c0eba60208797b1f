// Stand-in for the BsDiff library (not served on NuGet): applies a BSDIFF40 patch as bsdiff writes it.
// Layout: a 32-byte header ("BSDIFF40", control block length, diff block length, new size), then the
// bzip2-compressed control, diff and extra blocks, read here with SharpZipLib's BZip2.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.BZip2;

namespace BsDiff
{
    public static class BinaryPatchUtility
    {
        /// <summary>
        /// Writes the new file to output; openPatchStream is called once per block. Throws when the
        /// patch is not a BSDIFF40 patch or is cut short.
        /// </summary>
        public static void Apply(Stream input, Func<Stream> openPatchStream, Stream output)
        {
            var header = new byte[32];
            using (var patch = openPatchStream())
                patch.ReadExactly(header);
            if (Encoding.ASCII.GetString(header, 0, 8) != "BSDIFF40")
                throw new InvalidDataException("not a BSDIFF40 patch");
            var controlLength = ReadInt64(header, 8);
            var diffLength = ReadInt64(header, 16);
            var newSize = ReadInt64(header, 24);
            if (controlLength < 0 || diffLength < 0 || newSize < 0)
                throw new InvalidDataException("corrupt patch header");

            var old = new MemoryStream();
            input.CopyTo(old);
            var oldData = old.ToArray();
            using var control = OpenBlock(openPatchStream, 32);
            using var diff = OpenBlock(openPatchStream, 32 + controlLength);
            using var extra = OpenBlock(openPatchStream, 32 + controlLength + diffLength);
            var triple = new byte[24];
            long newPosition = 0, oldPosition = 0;
            while (newPosition < newSize)
            {
                control.ReadExactly(triple);
                var addLength = ReadInt64(triple, 0);
                var copyLength = ReadInt64(triple, 8);
                var seek = ReadInt64(triple, 16);
                if (addLength < 0 || copyLength < 0 || newPosition + addLength + copyLength > newSize)
                    throw new InvalidDataException("corrupt patch control block");

                // Diff bytes are added to the old bytes at the same place.
                var bytes = new byte[addLength];
                diff.ReadExactly(bytes);
                for (long i = 0; i < addLength; i++)
                    if (oldPosition + i >= 0 && oldPosition + i < oldData.Length)
                        bytes[i] += oldData[oldPosition + i];
                output.Write(bytes);

                bytes = new byte[copyLength];
                extra.ReadExactly(bytes);
                output.Write(bytes);
                newPosition += addLength + copyLength;
                oldPosition += addLength + seek;
            }
        }

        private static Stream OpenBlock(Func<Stream> openPatchStream, long offset)
        {
            var patch = openPatchStream();
            patch.Seek(offset, SeekOrigin.Begin);
            return new BZip2InputStream(patch);
        }

        /// <summary>
        /// Eight bytes, little-endian magnitude, sign in the top bit of the last byte.
        /// </summary>
        private static long ReadInt64(byte[] buffer, int offset)
        {
            var value = BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(offset)) & long.MaxValue;
            return (buffer[offset + 7] & 0x80) != 0 ? -value : value;
        }
    }
}
