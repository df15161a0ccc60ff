using System.Linq;
using System.Security.Cryptography;

namespace MonoPcsc.Smartcard
{
    /// <summary>
    /// The two-key triple DES (K1 K2 K1) of Secure Channel Protocol 01; stubs/VirtualCard links it.
    /// </summary>
    internal static class Scp01
    {
        public static byte[][] Diversify(byte[][] keys, byte[] kdd)
        {
            return [.. keys.Select((key, i) => Ecb(key, [kdd[0], kdd[1], .. kdd[4..8], 0xF0, (byte)(i + 1), kdd[0], kdd[1], .. kdd[4..8], 0x0F, (byte)(i + 1)]))];
        }

        public static byte[] SessionKey(byte[] key, byte[] cardChallenge, byte[] hostChallenge)
        {
            return Ecb(key, [.. cardChallenge[4..8], .. hostChallenge[0..4], .. cardChallenge[0..4], .. hostChallenge[4..8]]);
        }

        /// <summary>
        /// The last 8 bytes of 3DES-CBC over the padded data: a C-MAC or a cryptogram.
        /// </summary>
        public static byte[] Mac(byte[] key, byte[] icv, byte[] data)
        {
            return TripleDes(key).EncryptCbc(Pad(data), icv, PaddingMode.None)[^8..];
        }

        public static byte[] Pad(byte[] data)
        {
            byte[] padded = new byte[data.Length / 8 * 8 + 8];
            data.CopyTo(padded, 0);
            padded[data.Length] = 0x80;
            return padded;
        }

        public static byte[] Ecb(byte[] key, byte[] data)
        {
            return TripleDes(key).EncryptEcb(data, PaddingMode.None);
        }

        public static TripleDES TripleDes(byte[] key)
        {
            TripleDES des = TripleDES.Create();
            des.Key = [.. key, .. key[0..8]];
            return des;
        }
    }
}
