/*
 * Static helpers that turn numbers into big-endian byte arrays and write them to a stream,
 * together with ASCII strings and atom headers, in the layout MP4 atoms use. The ToBuffer methods
 * build the bytes, and the matching Write methods write them at the stream's current position.
 */
using System.IO;
using System.Text;

namespace SolraVio.Downloader.AudioExtractor
{
    public static class Mp4Helper
    {
        /// <summary>
        /// Swaps the byte order: 0x11223344 becomes 0x44332211.
        /// </summary>
        public static uint Reverse(uint value)
        {
            return  ((value & 0x000000FF) << 24) |
                    ((value & 0x0000FF00) << 8) |
                    ((value & 0x00FF0000) >> 8) |
                    ((value & 0xFF000000) >> 24);
        }

        /// <summary>
        /// High byte first: 0x1234 gives 12 34.
        /// </summary>
        public static byte[] UShortToBuffer(ushort value)
        {
            byte[] buffer = new byte[]{0x00, (byte)(value & 0x00FF)};
            buffer[0] = (byte) ((value & 0xFF00) >> 8);
            return buffer;
        }

        /// <summary>
        /// Most significant byte first: 24 gives 00 00 00 18, the form Atom.ReadUInt reads back.
        /// </summary>
        public static byte[] UIntToBuffer(uint value)
        {
            byte[] buffer = new byte[] { 0x00, 0x00, 0x00, (byte)(value & 0x000000FF) };
            buffer[2] = (byte)((value & 0x0000FF00) >> 8);
            buffer[1] = (byte)((value & 0x00FF0000) >> 16);
            buffer[0] = (byte)((value & 0xFF000000) >> 24);
            return buffer;
        }

        /// <summary>
        /// 16.16 fixed point: the whole part fills the first two bytes and the fraction the last
        /// two, so (1, 0) gives 00 01 00 00.
        /// </summary>
        public static byte[] FixedPoint32ToBuffer(short wholePart, ushort decimalPart)
        {
            byte[] buffer = new byte[] { 0x00, (byte)(wholePart & 0x00FF), 0x00, 0x00 };
            buffer[0] = (byte)((wholePart & 0xFF00) >> 8);
            buffer[3] = (byte)(decimalPart & 0x00FF);
            buffer[2] = (byte)((decimalPart & 0xFF00) >> 8);
            return buffer;
        }

        /// <summary>
        /// 8.8 fixed point, one byte each, whole part first.
        /// </summary>
        public static byte[] FixedPoint16ToBuffer(sbyte wholePart, byte decimalPart)
        {
            return new byte[]{ (byte) wholePart, decimalPart};
        }

        public static void WriteBuffer(Stream stream, byte[] buffer)
        {
            stream.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Writes the 4-byte size, then the name's ASCII bytes. A four-character name gives the
        /// 8-byte header Atom expects, and Atom reads the size as covering those 8 bytes.
        /// </summary>
        public static void WriteAtomHeader(Stream stream, string name, uint size)
        {
            byte[] buffer = UIntToBuffer(size);
            stream.Write(buffer, 0, buffer.Length);

            buffer = Encoding.ASCII.GetBytes(name);
            stream.Write(buffer, 0, buffer.Length);
        }

        public static void WriteString(Stream stream, string value)
        {
            byte[] array = Encoding.ASCII.GetBytes(value);
            stream.Write(array, 0, array.Length);
        }

        public static void WriteUShort(Stream stream, ushort value)
        {
            byte[] array = UShortToBuffer(value);
            stream.Write(array, 0, array.Length);
        }

        public static void WriteUInt(Stream stream, uint value)
        {
            byte[] array = UIntToBuffer(value);
            stream.Write(array, 0, array.Length);
        }

        public static void WriteFixedPoint32(Stream stream, short wholePart, ushort decimalPart)
        {
            byte[] array = FixedPoint32ToBuffer(wholePart, decimalPart);
            stream.Write(array, 0, array.Length);
        }

        public static void WriteFixedPoint16(Stream stream, sbyte wholePart, byte decimalPart)
        {
            byte[] array = FixedPoint16ToBuffer(wholePart, decimalPart);
            stream.Write(array, 0, array.Length);
        }

        /// <summary>
        /// Writes count zero bytes; a count of 0 writes nothing.
        /// </summary>
        public static void WriteReservedZeroes(Stream stream, uint count)
        {
            byte[] array = new byte[count];
            stream.Write(array, 0, array.Length);
        }

        /// <summary>
        /// Nine 16.16 values, row by row, with 1 in the first, fifth and ninth places (the
        /// diagonal) and 0 elsewhere.
        /// </summary>
        public static void WriteGeometryMatrix(Stream stream)
        {
            WriteFixedPoint32(stream, 1, 0);
            WriteFixedPoint32(stream, 0, 0);
            WriteFixedPoint32(stream, 0, 0);
            WriteFixedPoint32(stream, 0, 0);
            WriteFixedPoint32(stream, 1, 0);
            WriteFixedPoint32(stream, 0, 0);
            WriteFixedPoint32(stream, 0, 0);
            WriteFixedPoint32(stream, 0, 0);
            WriteFixedPoint32(stream, 1, 0);
        }
    }
}
