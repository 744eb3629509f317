/*
 * Helpers for a pak archive: resource names are stored as bytes XOR-masked with a key built from
 * the name's length, a 16x16 table and the resource's index, and resource data goes through the
 * native zlib compress and uncompress calls. CreateCodeTable must run first, since both name
 * converters index the static table it fills. CleanupFilename turns a stored name into a relative
 * path for the current platform, and the structs at the end carry per-resource values and
 * extraction callbacks.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace PainkillerPak
{
    internal class PakHelper
    {
        /// <summary>
        /// Stays null until CreateCodeTable runs, and both name converters read it.
        /// </summary>
        private static int[,] codeTable;

        // zlib1.dll is zlib's name on Windows; elsewhere load the system's zlib
        static PakHelper()
        {
            // Returning IntPtr.Zero leaves loading to the runtime's default search, so on Windows
            // zlib1.dll is found as usual.
            NativeLibrary.SetDllImportResolver(typeof(PakHelper).Assembly, (LibraryName, Assembly, SearchPath) =>
                LibraryName == "zlib1.dll" && !OperatingSystem.IsWindows() ? NativeLibrary.Load("libz.so.1") : IntPtr.Zero);
        }

        // zlib's lengths are C's unsigned long: 4 bytes on Windows, 8 on 64-bit Linux
        [DllImport("zlib1.dll", EntryPoint = "compress")]
        private static extern int ZLibCompress(IntPtr Destination, ref CULong DestinationLength,
            IntPtr Source, CULong SourceLength);

        [DllImport("zlib1.dll", EntryPoint = "uncompress")]
        private static extern int ZLibUncompress(IntPtr Destination, ref CULong DestinationLength,
            IntPtr Source, CULong SourceLength);

        // Create special 16x16 "code" table
        internal static void CreateCodeTable()
        {
            codeTable = new int[16, 16];
            // Each row cycles -2..2 and starts one step later than the row above, so entry [r,c]
            // equals ((r + c) mod 5) - 2; for example, [1,4] is -2 and [0,3] is 1.
            int value = -2;
            int rowStart = -2;
            for (int row = 0; row < 16; row++)
            {
                for (int column = 0; column < 16; column++)
                {
                    codeTable[row, column] = value;
                    value++;
                    if (value == 3)
                        value = -2;
                }
                rowStart++;
                if (rowStart == 3)
                    rowStart = -2;
                value = rowStart;
            }
        }

        // Cleanup a filename so it can be written
        internal static string CleanupFilename(string Filename)
        {
            // Forward slashes become backslashes first, so the single split below handles both
            // separators.
            string cleaned = Filename.Replace("/", @"\");
            cleaned = cleaned.Replace(":", "");
            cleaned = cleaned.Replace("*", "");
            cleaned = cleaned.Replace("?", "");
            cleaned = cleaned.Replace("\"", "");
            cleaned = cleaned.Replace("<", "");
            cleaned = cleaned.Replace(">", "");
            cleaned = cleaned.Replace("|", "");

            // Keep the name relative: drop empty, "." and ".." segments
            List<string> segments = new List<string>();
            foreach (string segment in cleaned.Split('\\'))
            {
                // Trim makes " .. " count as a parent step too; a name made only of such segments
                // comes back as an empty string.
                if (segment.Length == 0 || segment.Trim() == "." || segment.Trim() == "..")
                    continue;
                segments.Add(segment);
            }
            // Segments are rejoined with the platform separator, so the same stored name maps to a
            // native path on Windows and Linux.
            return String.Join(System.IO.Path.DirectorySeparatorChar, segments.ToArray());
        }

        // Convert data to string using codeTable
        internal static string ResourceNameToString(byte[] ResourceName, int ResourceIndex)
        {
            StringBuilder builder = new StringBuilder(ResourceName.Length);

            int offset = 0;
            // Length picks the table cell, so names must be shorter than 256 bytes, or the row
            // index passes 15.
            int column = ResourceName.Length % 16;
            int row = ResourceName.Length / 16;
            // Worked example: 20 bytes at index 3 reads cell [1,4] = -2, so key = 40 - 2 + 3 + 2 =
            // 43.
            int key = (ResourceName.Length * 2) + codeTable[row, column] + ResourceIndex + 2;
            int keyByte;
            for (int index = 0; index < ResourceName.Length; index++)
            {
                // The mask for byte i is (key + 2i) mod 256, so with key 43 the masks run 43, 45,
                // 47, and so on.
                keyByte = key + offset;
                if (keyByte > 255)
                    keyByte %= 256;
                // Each unmasked byte becomes one char with the same code, 0 to 255.
                builder.Append((char)(ResourceName[index] ^ Convert.ToByte(keyByte)));
                offset += 2;
                if (offset > 255)
                    offset %= 256;
            }
            return builder.ToString();
        }

        // Convert string to data using codeTable
        internal static byte[] StringToResourceName(string ResourceName, int ResourceIndex)
        {
            // An empty name gives null rather than an empty array.
            if (ResourceName == String.Empty)
                return null;

            // ASCII turns each char into one byte, so the string length matches the array length
            // used for the key; non-ASCII chars become '?'.
            byte[] data = System.Text.Encoding.ASCII.GetBytes(ResourceName);

            int offset = 0;
            int column = ResourceName.Length % 16;
            int row = ResourceName.Length / 16;
            int key = (ResourceName.Length * 2) + codeTable[row, column] + ResourceIndex + 2;
            int keyByte;
            for (int index = 0; index < ResourceName.Length; index++)
            {
                keyByte = key + offset;
                if (keyByte > 255)
                    keyByte %= 256;
                // This is the same XOR as ResourceNameToString, so converting one way and then
                // back with the same index returns the input.
                data[index] = (byte)(data[index] ^ Convert.ToByte(keyByte));
                offset += 2;
                if (offset > 255)
                    offset %= 256;
            }
            return data;
        }

        // Uncompress a byte array of data
        internal static byte[] UncompressData(byte[] Data, int UncompressedSize)
        {
            // The caller must pass the exact unpacked size: if zlib fails or writes fewer bytes,
            // PakException is thrown.
            byte[] buffer = new byte[UncompressedSize];
            CULong length = new CULong((uint)UncompressedSize);
            // Both arrays are pinned so the garbage collector cannot move them while zlib holds
            // their addresses; the finally block always unpins them.
            GCHandle bufferHandle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            GCHandle dataHandle = GCHandle.Alloc(Data, GCHandleType.Pinned);
            try
            {
                if (ZLibUncompress(bufferHandle.AddrOfPinnedObject(), ref length, dataHandle.AddrOfPinnedObject(), new CULong((uint)Data.Length)) != 0
                    || length.Value != (uint)UncompressedSize)
                {
                    throw new PakException("Resource data is corrupt or its stored size is wrong");
                }
            }
            finally
            {
                dataHandle.Free();
                bufferHandle.Free();
            }
            return buffer;
        }

        // Compress a byte array of data
        internal static byte[] CompressData(byte[] Data, ref int CompressedSize)
        {
            byte[] result;
            // Incompressible input can grow, so the buffer gets 1% plus 12 bytes of headroom; for
            // example, 1000 bytes gets 1022.
            int size = (int)Math.Ceiling(((double)Data.Length) * 1.01) + 12;
            byte[] buffer = new byte[size];
            CULong length = new CULong((uint)size);
            GCHandle bufferHandle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            GCHandle dataHandle = GCHandle.Alloc(Data, GCHandleType.Pinned);
            try
            {
                ZLibCompress(bufferHandle.AddrOfPinnedObject(), ref length, dataHandle.AddrOfPinnedObject(), new CULong((uint)Data.Length));
            }
            finally
            {
                dataHandle.Free();
                bufferHandle.Free();
            }
            // zlib rewrites length to the number of bytes it wrote, and only that many are copied
            // into the returned array.
            size = (int)length.Value;
            result = new byte[size];
            Array.Copy(buffer, 0, result, 0, size);
            CompressedSize = size;
            return result;
        }
    }

    /// <summary>
    /// Passed to an ExtractionHandler, naming a resource by its index and its name.
    /// </summary>
    public struct ExtractionEventArgs
    {
        public int ResourceIndex;
        public string ResourceName;
    }

    public delegate void ExtractionHandler(ExtractionEventArgs e);

    public struct Resource
    {
        public string Name;
        public int Size;
        public int CompressedSize;
    }
}
