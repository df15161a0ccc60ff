using System;

namespace Common
{
    public static class Util
    {
        public static byte[] HexToBin(string hex)
        {
            return Convert.FromHexString(hex);
        }

        public static string BinToHex(byte[] data)
        {
            return Convert.ToHexString(data);
        }

        /// <summary>
        /// The byte count of hex as two hex digits, followed by hex.
        /// </summary>
        public static string AddHexLength(string hex)
        {
            return (hex.Length / 2).ToString("X2") + hex;
        }
    }
}
