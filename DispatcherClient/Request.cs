/*
 * Builds request frames for the TCP link. The overloads lay out two 4-byte magic words, a 2-byte
 * len and a 4-byte cmd, then subcmd at offset 14 and the payload from offset 16, in BitConverter's
 * machine byte order. len counts cmd, subcmd, payload and the final checksum byte, so a frame is
 * len + 10 bytes. Each overload ends with a loop that builds the checksum in the last byte from
 * the bytes before it.
 */
using System;
using System.Text;

namespace DispatcherClient
{
    public class Request
    {
        /// <summary>
        /// Defaults written as the first two header words of every frame; the setters replace them
        /// for later frames of this instance.
        /// </summary>
        private UInt32 MagicNumber01 = 2882400001;
        private UInt32 MagicNumber02 = 591751049;
        public UInt32 MagicNumberOne { set { MagicNumber01 = value; } }
        public UInt32 MagicNumberTwo { set { MagicNumber02 = value; } }
        /// <summary>
        /// Frame for an int array. Example: three ints give len 7 + 12 = 19 and a 29-byte buffer,
        /// with values at 16, 20 and 24 and the checksum at 28. len must fit UInt16, which allows
        /// at most 16382 ints.
        /// </summary>
        public byte[] CreateRequest(UInt32 cmd, UInt16 subcmd, int[] val)
        {
            UInt16 len = (UInt16) (7 + 4 * val.Length);
            byte[] buffer = new byte[len + 10];
            Array.Copy(BitConverter.GetBytes(MagicNumber01), 0, buffer, 0, 4);
            Array.Copy(BitConverter.GetBytes(MagicNumber02), 0, buffer, 4, 4);
            Array.Copy(BitConverter.GetBytes(len), 0, buffer, 8, 2);
            Array.Copy(BitConverter.GetBytes(cmd), 0, buffer, 10, 4);
            Array.Copy(BitConverter.GetBytes(subcmd), 0, buffer, 14, 2);
            for (int i = 0; i < val.Length; i++) Array.Copy(BitConverter.GetBytes(val[i]), 0, buffer, 16 + i*4, 4);
            // The sum starts at zero and adds bytes 0 to len + 8 into a byte, so it wraps: a frame
            // whose bytes add up to 300 gets checksum 44.
            buffer[len + 9] = 0;
            for (int i = 0; i < len + 9; i++) buffer[len + 9] += buffer[i];
            return buffer;
        }
        /// <summary>
        /// One int: len 11, a 21-byte frame, value at 16 to 19, checksum at 20.
        /// </summary>
        public byte[] CreateRequest(UInt32 cmd, UInt16 subcmd, int val)
        {
            UInt16 len = 11;
            byte[] buffer = new byte[len + 10];
            Array.Copy(BitConverter.GetBytes(MagicNumber01), 0, buffer, 0, 4);
            Array.Copy(BitConverter.GetBytes(MagicNumber02), 0, buffer, 4, 4);
            Array.Copy(BitConverter.GetBytes(len), 0, buffer, 8, 2);
            Array.Copy(BitConverter.GetBytes(cmd), 0, buffer, 10, 4);
            Array.Copy(BitConverter.GetBytes(subcmd), 0, buffer, 14, 2);
            Array.Copy(BitConverter.GetBytes(val), 0, buffer, 16, 4);
            buffer[len + 9] = 0;
            for (int i = 0; i < len + 9; i++) buffer[len + 9] += buffer[i];
            return buffer;
        }
        /// <summary>
        /// Doubles take 8 bytes each, so n values give len 7 + 8n; at most 8191 fit UInt16, and two
        /// values give len 23 and a 33-byte frame.
        /// </summary>
        public byte[] CreateRequest(UInt32 cmd, UInt16 subcmd, double[] val)
        {
            UInt16 len = (UInt16)(7 + 8 * val.Length);
            byte[] buffer = new byte[len + 10];
            Array.Copy(BitConverter.GetBytes(MagicNumber01), 0, buffer, 0, 4);
            Array.Copy(BitConverter.GetBytes(MagicNumber02), 0, buffer, 4, 4);
            Array.Copy(BitConverter.GetBytes(len), 0, buffer, 8, 2);
            Array.Copy(BitConverter.GetBytes(cmd), 0, buffer, 10, 4);
            Array.Copy(BitConverter.GetBytes(subcmd), 0, buffer, 14, 2);
            for (int i = 0; i < val.Length; i++) Array.Copy(BitConverter.GetBytes(val[i]), 0, buffer, 16 + i * 8, 8);
            buffer[len + 9] = 0;
            for (int i = 0; i < len + 9; i++) buffer[len + 9] += buffer[i];
            return buffer;
        }
        /// <summary>
        /// One double: len 15, a 25-byte frame, value at 16 to 23, checksum at 24.
        /// </summary>
        public byte[] CreateRequest(UInt32 cmd, UInt16 subcmd, double val)
        {
            UInt16 len = 15;
            byte[] buffer = new byte[len + 10];
            Array.Copy(BitConverter.GetBytes(MagicNumber01), 0, buffer, 0, 4);
            Array.Copy(BitConverter.GetBytes(MagicNumber02), 0, buffer, 4, 4);
            Array.Copy(BitConverter.GetBytes(len), 0, buffer, 8, 2);
            Array.Copy(BitConverter.GetBytes(cmd), 0, buffer, 10, 4);
            Array.Copy(BitConverter.GetBytes(subcmd), 0, buffer, 14, 2);
            Array.Copy(BitConverter.GetBytes(val), 0, buffer, 16, 8);
            buffer[len + 9] = 0;
            for (int i = 0; i < len + 9; i++) buffer[len + 9] += buffer[i];
            return buffer;
        }
        /// <summary>
        /// Header-only frame: len 7, 17 bytes, checksum at 16.
        /// </summary>
        public byte[] CreateRequest(UInt32 cmd, UInt16 subcmd)
        {
            UInt16 len = 7;
            byte[] buffer = new byte[len + 10];
            Array.Copy(BitConverter.GetBytes(MagicNumber01), 0, buffer, 0, 4);
            Array.Copy(BitConverter.GetBytes(MagicNumber02), 0, buffer, 4, 4);
            Array.Copy(BitConverter.GetBytes(len), 0, buffer, 8, 2);
            Array.Copy(BitConverter.GetBytes(cmd), 0, buffer, 10, 4);
            Array.Copy(BitConverter.GetBytes(subcmd), 0, buffer, 14, 2);
            buffer[len + 9] = 0;
            for (int i = 0; i < len + 9; i++) buffer[len + 9] += buffer[i];
            return buffer;
        }
        /// <summary>
        /// Raw payload copied unchanged from offset 16; len is 7 plus its length, so at most 65528
        /// bytes fit.
        /// </summary>
        public byte[] CreateRequest(UInt32 cmd, UInt16 subcmd, byte[] bx)
        {
            UInt16 len = (UInt16)(7 + bx.Length);
            byte[] buffer = new byte[len + 10];
            Array.Copy(BitConverter.GetBytes(MagicNumber01), 0, buffer, 0, 4);
            Array.Copy(BitConverter.GetBytes(MagicNumber02), 0, buffer, 4, 4);
            Array.Copy(BitConverter.GetBytes(len), 0, buffer, 8, 2);
            Array.Copy(BitConverter.GetBytes(cmd), 0, buffer, 10, 4);
            Array.Copy(BitConverter.GetBytes(subcmd), 0, buffer, 14, 1);
            Array.Copy(bx, 0, buffer, 16, bx.Length);
            buffer[len + 9] = 0;
            for (int i = 0; i < len + 9; i++) buffer[len + 9] += buffer[i];
            return buffer;
        }
        /// <summary>
        /// A single byte goes to offset 16 while len 11 reserves four payload bytes, so offsets 17
        /// to 19 stay zero.
        /// </summary>
        public byte[] CreateRequest(UInt32 cmd, UInt16 subcmd, byte bx)
        {
            UInt16 len = 11;
            byte[] buffer = new byte[len + 10];
            Array.Copy(BitConverter.GetBytes(MagicNumber01), 0, buffer, 0, 4);
            Array.Copy(BitConverter.GetBytes(MagicNumber02), 0, buffer, 4, 4);
            Array.Copy(BitConverter.GetBytes(len), 0, buffer, 8, 2);
            Array.Copy(BitConverter.GetBytes(cmd), 0, buffer, 10, 4);
            Array.Copy(BitConverter.GetBytes(subcmd), 0, buffer, 14, 1);
            buffer[16] = bx;
            buffer[len + 9] = 0;
            for (int i = 0; i < len + 8; i++) buffer[len + 9] += buffer[i];
            return buffer;
        }
    }
}
