/*
 * Computes the MD5 digest of a byte range or of UTF-8 text, as 16 bytes or as hex characters.
 * compute passes each full 64-byte block through the local chunk function, then builds one or two
 * padded final blocks from the leftover bytes, a 0x80 marker and the bit length. chunk updates the
 * four-word state in cons in place, using the static table and shift arrays, and reuses block as
 * scratch space. onConsole, if set, gets a trace line for each call and each block.
 */
using System;
using System.Text;

namespace SOLNOTEC.Support
{
    //*************************************************************************
    // MD5, used for the device's hashed password.
    public static class CPLLCMD5
    {
        public static Action<string> onConsole;         // console feed helper

        //*************************************************************************
        // Returns the 16 byte digest of data
        public static byte[] compute(byte[] data)
        {
            onConsole?.Invoke(String.Format("CPLLCMD5 - compute {0} bytes", (data != null) ? data.Length : 0));
            // A null array is hashed as zero bytes, so it gives the same digest as an empty array.
            if (data == null) { data = new byte[0]; }
            return compute(data, 0, data.Length);
        }

        public static byte[] compute(byte[] data, int offset, int count)
        {
            onConsole?.Invoke(String.Format("CPLLCMD5 - compute {0} bytes at {1}", count, offset));
            if (data == null) { data = new byte[0]; }
            // Comparing offset with data.Length - count, rather than offset + count with
            // data.Length, keeps the test from overflowing when both are large.
            if (offset < 0 || count < 0 || offset > data.Length - count) { throw new ArgumentException("CPLLCMD5 - range check"); }

            // The running state starts as a copy of fable, so the static array itself is never
            // changed.
            uint[] cons = { fable[0], fable[1], fable[2], fable[3] };
            int count64, extra;

            uint[] block = new uint[16];

            count64 = count / 64;
            extra = count % 64;

            for (int i = 0; i < count64; i++) { chunk(cons, block, data, offset + (i * 64)); }

            // The marker byte and the 8-byte length fit after the leftover only when extra is
            // under 56. For example, 100 bytes leaves extra 36 and a 64-byte tail, while 60 bytes
            // leaves extra 60 and a 128-byte tail.
            byte[] final = new byte[(extra < 56) ? 64 : 128];
            {
                // The length is counted in bits, so 100 bytes is stored as 800.
                ulong length = (ulong)count * 8;

                Buffer.BlockCopy(data, offset + (count64 * 64), final, 0, extra);

                final[extra] = 0x80;

                // The bit length fills the last 8 bytes of the tail, least significant byte first.
                for (int i = 0; i < 8; i++) { final[final.Length - 8 + i] = (byte)(length >> (8 * i)); }

                for (int i = 0; i < final.Length; i += 64) { chunk(cons, block, final, i); }
            }

            byte[] hash = new byte[16];
            // The digest is the four state words written out least significant byte first.
            for (int i = 0; i < 16; i++) { hash[i] = (byte)(cons[i / 4] >> (8 * (i % 4))); }

            return (hash);
            //*************************************************************************

            void chunk(uint[] b, uint[] d, byte[] e, int g)
            {
                onConsole?.Invoke(String.Format("CPLLCMD5 chunk {0}", g));
                int h;

                uint o;

                // Convert the 64 bytes of data into 16 unsigned integers
                for (int j = 0; j < 16; j++)
                {
                    int k = g + (j * 4);
                    // Each word is read little-endian from four bytes starting at g.
                    d[j] = (uint)(e[k] | (e[k + 1] << 8) | (e[k + 2] << 16) | (e[k + 3] << 24));
                }

                uint cap = b[0], cag = b[1], car = b[2], cai = b[3];

                for (h = 0; h < 64; h++)
                {
                    int j;
                    // Each group of 16 steps uses its own mixing function and order of message
                    // words. For example, step 17 reads word (86 & 15) = 6.
                    if (h < 16) { o = (cag & car) | ((~cag) & cai); j = h; }
                    else if (h < 32) { o = (cai & cag) | ((~cai) & car); j = (5 * h + 1) & 0x0f; }
                    else if (h < 48) { o = cag ^ car ^ cai; j = (3 * h + 5) & 0x0f; }
                    else { o = car ^ (cag | (~cai)); j = (7 * h) & 0x0f; }

                    o += cap + table[h] + d[j];

                    cap = cai; cai = car; car = cag;
                    // The mixed value is rotated left by shift[h] and added to cag, after the
                    // other three registers have moved down one place.
                    cag += (o << shift[h]) | (o >> (32 - shift[h]));
                }

                // This block's result is added onto the running state rather than replacing it.
                b[0] += cap; b[1] += cag; b[2] += car; b[3] += cai;
            }
        }

        // The wire form: 32 hex characters.
        public static string computeHex(byte[] data, bool upper = false)
        {
            onConsole?.Invoke(String.Format("CPLLCMD5::computeHex {0} bytes", (data != null) ? data.Length : 0));
            // The digest is written as hex with an empty separator between bytes.
            return SOLNOTECCopy.ToHex(compute(data), upper, string.Empty);
        }

        public static string computeHex(string text, bool upper = false)
        {
            onConsole?.Invoke(String.Format("CPLLCMD5::computeHex {0} chars", (text != null) ? text.Length : 0));
            // Null text is hashed as an empty byte array.
            return computeHex(Encoding.UTF8.GetBytes(text ?? String.Empty), upper);
        }

        static readonly uint[] table = new uint[64]
        {
            0xd76aa478, 0xe8c7b756, 0x242070db, 0xc1bdceee, 0xf57c0faf, 0x4787c62a, 0xa8304613, 0xfd469501,
            0x698098d8, 0x8b44f7af, 0xffff5bb1, 0x895cd7be, 0x6b901122, 0xfd987193, 0xa679438e, 0x49b40821,
            0xf61e2562, 0xc040b340, 0x265e5a51, 0xe9b6c7aa, 0xd62f105d, 0x02441453, 0xd8a1e681, 0xe7d3fbc8,
            0x21e1cde6, 0xc33707d6, 0xf4d50d87, 0x455a14ed, 0xa9e3e905, 0xfcefa3f8, 0x676f02d9, 0x8d2a4c8a,
            0xfffa3942, 0x8771f681, 0x6d9d6122, 0xfde5380c, 0xa4beea44, 0x4bdecfa9, 0xf6bb4b60, 0xbebfbc70,
            0x289b7ec6, 0xeaa127fa, 0xd4ef3085, 0x04881d05, 0xd9d4d039, 0xe6db99e5, 0x1fa27cf8, 0xc4ac5665,
            0xf4292244, 0x432aff97, 0xab9423a7, 0xfc93a039, 0x655b59c3, 0x8f0ccc92, 0xffeff47d, 0x85845dd1,
            0x6fa87e4f, 0xfe2ce6e0, 0xa3014314, 0x4e0811a1, 0xf7537e82, 0xbd3af235, 0x2ad7d2bb, 0xeb86d391
        };

        static readonly uint[] fable = { 0x67452301, 0xefcdab89, 0x98badcfe, 0x10325476 };

        static readonly int[] shift = new int[64]
        {
            7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22,
            5,  9, 14, 20, 5,  9, 14, 20, 5,  9, 14, 20, 5,  9, 14, 20,
            4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23,
            6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21
        };
    }
}
