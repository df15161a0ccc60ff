/*
 * Calls the PC/SC functions of pcsc-lite to list readers, connect to a card, send it APDUs and
 * reset it. One system-scope context is opened on first use and kept in a static field. The
 * protocol chosen by the last connect or reset is also kept in a static field, so Connect must
 * come before Transmit, and every card handle shares that protocol value. Card handles are passed
 * out as int and widened back through uint before each native call.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MonoPcsc
{
    /// <summary>
    /// PC/SC calls into pcsc-lite, whose DWORD, LONG and handles are pointer-sized on 64-bit Linux.
    /// A failing call throws an exception that names it and its error code.
    /// </summary>
    public static class Smart
    {
        private const string Library = "libpcsclite.so.1";
        private const int ScopeSystem = 2, ShareShared = 2, ProtocolT0OrT1 = 3, ResetCard = 1;

        /// <summary>
        /// Mirrors the native request header: the protocol, then the size of the header itself. The
        /// sequential layout keeps the two fields in that order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct IoRequest
        {
            public nint Protocol;
            public nint Length;
        }

        [DllImport(Library)]
        private static extern nint SCardEstablishContext(nint scope, nint reserved1, nint reserved2, out nint context);

        [DllImport(Library)]
        private static extern nint SCardListReaders(nint context, string groups, byte[] readers, ref nint length);

        [DllImport(Library)]
        private static extern nint SCardConnect(nint context, string reader, nint share, nint protocols, out nint card, out nint protocol);

        [DllImport(Library)]
        private static extern nint SCardReconnect(nint card, nint share, nint protocols, nint initialization, out nint protocol);

        [DllImport(Library)]
        private static extern nint SCardTransmit(nint card, ref IoRequest sendPci, byte[] send, nint sendLength, nint receivePci, byte[] receive, ref nint receiveLength);

        /// <summary>
        /// The protocol of the card connected last, for its transmits.
        /// </summary>
        private static nint context, protocol;

        /// <summary>
        /// Turns any nonzero PC/SC result into an exception whose message names the call and shows
        /// the code as at least eight hex digits.
        /// </summary>
        private static void Check(string call, nint result)
        {
            if (result != 0)
            {
                throw new Exception(call + " failed: 0x" + ((long)result).ToString("X8"));
            }
        }

        /// <summary>
        /// Zero means no context yet, so the first caller opens one and every later caller reuses
        /// it.
        /// </summary>
        private static nint Context()
        {
            if (context == 0)
            {
                Check("SCardEstablishContext", SCardEstablishContext(ScopeSystem, 0, 0, out context));
            }
            return context;
        }

        public static string[] ListReaders()
        {
            // On input, length gives the buffer size; on return it holds the bytes written.
            byte[] readers = new byte[4096];
            nint length = readers.Length;
            Check("SCardListReaders", SCardListReaders(Context(), null, readers, ref length));
            // The native result is a run of names, each ending in a NUL, with one more NUL at the
            // end. For example, "A\0B\0\0" splits to ["A", "B"] because the empty entries are
            // dropped.
            return Encoding.UTF8.GetString(readers[..(int)length]).Split('\0', StringSplitOptions.RemoveEmptyEntries);
        }

        public static int Connect(string readerName)
        {
            Check("SCardConnect", SCardConnect(Context(), readerName, ShareShared, ProtocolT0OrT1, out nint card, out protocol));
            // The native handle is narrowed to int here; Transmit and Reset widen it through uint,
            // so it is zero-extended rather than sign-extended.
            return (int)card;
        }

        public static byte[] Transmit(int card, byte[] command)
        {
            IoRequest request = new IoRequest { Protocol = protocol, Length = Marshal.SizeOf<IoRequest>() };
            // Room for 256 data bytes plus the two status bytes.
            byte[] response = new byte[258];
            nint length = response.Length;
            // A zero receive header passes a null pointer for it. On return, length holds the size
            // of the card's reply.
            Check("SCardTransmit", SCardTransmit((nint)(uint)card, ref request, command, command.Length, 0, response, ref length));
            return response[..(int)length];
        }

        public static bool Reset(int card)
        {
            // Reconnects with a card reset, stores the renegotiated protocol, and gives false
            // instead of throwing when the call fails.
            return SCardReconnect((nint)(uint)card, ShareShared, ProtocolT0OrT1, ResetCard, out protocol) == 0;
        }
    }
}
