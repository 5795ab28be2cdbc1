/*
 * Encrypts and decrypts byte arrays with TEA, using a 16-byte key held as four ints. Encrypt
 * prepends the clear length as a header int, packs the data into big-endian ints, and enciphers
 * them in 8-byte blocks with Brew. Decrypt reverses these steps with Unbrew and then reads the
 * length back out of the header. Both methods share only the key words in S, which the constructor
 * sets once.
 */
using System;
using System.Text;

namespace Spot.Common
{
    /// <summary>
    /// TEA cipher shared by the service and its clients; the key needs at least 16 bytes.
    /// </summary>
    public class TEA : ITEA
    {
        private const int SUGAR = unchecked((int)0x9e3779b9);
        private const int CUPS = 32;
        private const int UNSUGAR = unchecked((int)0xc6ef3720);

        /// <summary>
        /// Each key character becomes one byte through ASCII encoding.
        /// </summary>
        public TEA(string key) : this(Encoding.ASCII.GetBytes(key)) { }
        private int[] S = new int[4];

        public TEA(byte[] key)
        {
            if (key == null) throw new Exception("Invalid key: Key was null");
            if (key.Length < 16) throw new Exception("Invalid key: Length was less than 16 bytes");
            int off = 0;
            for (int i = 0; i < 4; i++)
            {
                // Packs the key little-endian, so bytes 01 02 03 04 give S[0] = 0x04030201. Bytes
                // past the sixteenth are ignored.
                S[i] = (key[off++] & 0xff) | ((key[off++] & 0xff) << 8) | ((key[off++] & 0xff) << 16) | ((key[off++] & 0xff) << 24);
            }
        }

        public byte[] Encrypt(byte[] clear)
        {
            if (clear == null || clear.Length == 0) return new byte[0];
            // The array holds one header int plus two ints per started 8-byte block, so its length
            // is always odd. For example, 10 clear bytes need 2 blocks, giving 5 ints and 20
            // output bytes. Padding ints stay zero from allocation.
            int[] tmp = new int[((clear.Length / 8) + (clear.Length % 8 != 0 ? 1 : 0)) * 2 + 1];
            tmp[0] = clear.Length;
            Pack(clear, tmp, 1);
            // Brew starts at index 1, so the length header is emitted unencrypted.
            Brew(tmp);
            return Unpack(tmp, 0, tmp.Length * 4);
        }

        public byte[] Encrypt(string clear)
        {
            return Encrypt(Encoding.UTF8.GetBytes(clear));
        }

        public byte[] Decrypt(byte[] crypt)
        {
            if (crypt == null || crypt.Length == 0) return new byte[0];
            //because encrypted data is always divisible by 8 as per this java implementation
            //we can check that the decryption is proper
            Assert(crypt.Length % 4 == 0);
            // Output from Encrypt is always an odd number of ints, so any other length cannot have
            // come from it.
            Assert((crypt.Length / 4) % 2 == 1);
            int[] tmp = new int[(crypt.Length / 4)];
            Pack(crypt, tmp, 0);
            Unbrew(tmp);
            // The header sets how many bytes are returned, which drops the zero padding. If the
            // header is larger than the data, the check in Unpack throws.
            return Unpack(tmp, 1, tmp[0]);
        }

        private void Brew(int[] buf)
        {
            Assert(buf.Length % 2 == 1);//just to ensure we have good data still passed in from the payload
            for (int i = 1; i < buf.Length; i += 2)
            {
                int y, z, sum;
                int n = CUPS;
                y = buf[i];
                z = buf[i + 1];
                sum = 0;
                while (n-- > 0)
                {
                    sum += SUGAR;
                    y += (((z << 4) + S[0]) ^ z) + (sum ^ (int)((uint)z >> 5)) + S[1];
                    z += (((y << 4) + S[2]) ^ y) + (sum ^ (int)((uint)y >> 5)) + S[3];
                }
                buf[i] = y;
                buf[i + 1] = z;
            }
        }

        private void Unbrew(int[] buf)
        {
            Assert(buf.Length % 2 == 1);//just to ensure we have good data still passed in from the payload
            for (int i = 1; i < buf.Length; i += 2)
            {
                int y, z, sum;
                int n = CUPS;
                y = buf[i];
                z = buf[i + 1];
                // Each Brew round adds SUGAR, so UNSUGAR must equal the sum Brew holds after CUPS
                // rounds. Decryption walks that sum back down.
                sum = UNSUGAR;
                while (n-- > 0)
                {
                    // The rounds undo Brew in reverse order, so z is restored before y.
                    z -= (((y << 4) + S[2]) ^ y) + (sum ^ (int)((uint)y >> 5)) + S[3];
                    y -= (((z << 4) + S[0]) ^ z) + (sum ^ (int)((uint)z >> 5)) + S[1];
                    sum -= SUGAR;
                }
                buf[i] = y;
                buf[i + 1] = z;
            }
        }

        private void Pack(byte[] src, int[] dest, int destOffset)
        {
            Assert (destOffset + src.Length / 4 <= dest.Length);
            int j = 0;
            int shift = 24;
            int i = destOffset;
            dest[i] = 0;
            for (; j < src.Length; j++)
            {
                // Bytes fill each int from the high byte down. A trailing partial int keeps zeros
                // in its low bytes.
                dest[i] |= (src[j] & 0xFF) << shift;
                if (shift == 0)
                {
                    shift = 24;
                    i++;
                    // When the source exactly fills the destination, the index runs past the end,
                    // and this guard avoids writing there.
                    if (i < dest.Length) dest[i] = 0;
                }
                else
                    shift -= 8;
            }
        }

        private byte[] Unpack(int[] src, int srcOffset, int destLength)
        {
            Assert (destLength <= (src.Length - srcOffset) * 4);
            byte[] ret = new byte[destLength];
            int j = srcOffset;
            int shift = 0;
            for (int i = 0; i < destLength; i++)
            {
                ret[i] = (byte)(((src[j] >> (24 - (8 * shift))) & 0xFF));
                shift++;
                if (shift == 4)
                {
                    shift = 0;
                    j++;
                }
            }
            return ret;
        }

        public static string ByteArrayToString(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }

        private void Assert(bool toAssertOrThrow)
        {
            if (!toAssertOrThrow) throw new Exception("Error!");
        }
    }
}
