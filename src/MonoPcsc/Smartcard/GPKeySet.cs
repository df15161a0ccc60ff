/*
 * Three static keys and the key version that names them together.
 */
namespace MonoPcsc.Smartcard
{
    public class GPKeySet
    {
        public byte[] AutKey;
        public byte[] MacKey;
        public byte[] KekKey;
        public byte KeyVersion;
    }
}
