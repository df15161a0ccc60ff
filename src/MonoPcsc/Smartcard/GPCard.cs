/*
 * Drives a GlobalPlatform card through Smart: it turns hex APDUs into bytes, logs each exchange,
 * and checks status words with the injected filter. OpenSecureChannel derives session keys with
 * Scp01, checks the card cryptogram, sends EXTERNAL AUTHENTICATE, and stores the keys and the MAC
 * chaining value in fields. While the channel is open, Send wraps later proprietary commands with
 * that state. SelectAID, Reset and each new OpenSecureChannel close the channel, and PutKey
 * refuses to run without one.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using Common;
using static MonoPcsc.Smartcard.Scp01;
using MonoPcsc.Smartcard.StatusWord;

namespace MonoPcsc.Smartcard
{
    public class GPCard
    {
        private int card;
        private IStatusWordFilter filter;
        /// <summary>
        /// True only after EXTERNAL AUTHENTICATE succeeds.
        /// </summary>
        private bool channelOpen;
        /// <summary>
        /// The P1 of EXTERNAL AUTHENTICATE. Zero sends plain, 3 adds encryption, and any other
        /// nonzero value adds only the C-MAC.
        /// </summary>
        private byte level;
        /// <summary>
        /// chainingValue holds the last C-MAC, which becomes the starting vector of the next one.
        /// diversificationData is reused by PutKey when it diversifies.
        /// </summary>
        private byte[] sessionEncKey, sessionMacKey, kekKey, chainingValue, diversificationData;

        /// <summary>
        /// When null, nothing is logged.
        /// </summary>
        public Log CardLog;

        /// <summary>
        /// The static keys for the next OpenSecureChannel.
        /// </summary>
        public GPKeySet Keys;

        public GPCard(int card, IStatusWordFilter filter)
        {
            this.card = card;
            this.filter = filter;
        }

        /// <summary>
        /// Gives the whole response as hex; at levels 01 and 03 commands of CLA 80 are wrapped.
        /// </summary>
        public string Send(string apduHex)
        {
            byte[] apdu = Util.HexToBin(apduHex);
            // Only commands with the CLA bit 0x80 set are wrapped; a CLA 00 command such as SELECT
            // goes plain.
            if (channelOpen && level != 0 && (apdu[0] & 0x80) != 0)
            {
                apdu = Wrap(apdu, level == 3);
            }
            return Exchange(apdu);
        }

        public string SelectAID(string aidHex)
        {
            channelOpen = false;
            return Send("00A40400" + Util.AddHexLength(aidHex) + "00");
        }

        public bool Reset()
        {
            channelOpen = false;
            return Smart.Reset(card);
        }

        /// <summary>
        /// INITIALIZE UPDATE and EXTERNAL AUTHENTICATE with Keys; gives the last response.
        /// </summary>
        public string OpenSecureChannel(byte level, bool diversify)
        {
            channelOpen = false;
            byte[] hostChallenge = RandomNumberGenerator.GetBytes(8);
            // INITIALIZE UPDATE, with P1 set to the key version and an 8-byte host challenge. It
            // is sent plain because the channel was just closed.
            string response = Send("8050" + Keys.KeyVersion.ToString("X2") + "0008" + Util.BinToHex(hostChallenge) + "00");
            if (!Succeeded(response))
            {
                return response;
            }
            // Bytes 0 to 9 of the response are diversification data, 12 to 19 the card challenge,
            // and 20 to 27 the card cryptogram, followed by the status word.
            byte[] data = Util.HexToBin(response);
            diversificationData = data[0..10];
            byte[] cardChallenge = data[12..20];
            byte[][] staticKeys = StaticKeys(Keys, diversify);
            sessionEncKey = SessionKey(staticKeys[0], cardChallenge, hostChallenge);
            sessionMacKey = SessionKey(staticKeys[1], cardChallenge, hostChallenge);
            kekKey = staticKeys[2];
            // The card cryptogram is the MAC, with a zero vector, over the host challenge followed
            // by the card challenge. The host cryptogram below uses the reverse order.
            if (!Mac(sessionEncKey, new byte[8], [.. hostChallenge, .. cardChallenge]).SequenceEqual(data[20..28]))
            {
                throw new Exception("The card cryptogram does not match: wrong keys or diversification");
            }
            // Chaining restarts from zero for each session, before the first wrapped command.
            chainingValue = new byte[8];
            byte[] authenticate = Util.HexToBin("8482" + level.ToString("X2") + "0008" + Util.BinToHex(Mac(sessionEncKey, new byte[8], [.. cardChallenge, .. hostChallenge])));
            // EXTERNAL AUTHENTICATE always gets a C-MAC and is never encrypted, whatever the
            // level.
            response = Exchange(Wrap(authenticate, false));
            // The new level only affects later Send calls.
            this.level = level;
            channelOpen = Succeeded(response);
            return response;
        }

        public string PutKey(GPKeySet keys, bool diversify)
        {
            if (!channelOpen)
            {
                throw new Exception("PUT KEY needs an open secure channel");
            }
            string data = keys.KeyVersion.ToString("X2");
            foreach (byte[] key in StaticKeys(keys, diversify))
            {
                // Each key adds type 80, length 10, the key encrypted under the KEK, length 03,
                // and a check value: the first three bytes of eight zero bytes encrypted under the
                // key. With 16-byte keys the data is 1 + 3 × 22 = 67 bytes.
                data += "8010" + Util.BinToHex(Ecb(kekKey, key)) + "03" + Util.BinToHex(Ecb(key, new byte[8])[0..3]);
            }
            // Send wraps this command at the channel's level.
            return Send("80D80081" + Util.AddHexLength(data) + "00");
        }

        public bool InstallCapFile(GPLoadFile loadFile)
        {
            // All stops at the first refused command, so later commands are not sent; an empty
            // list gives true.
            return loadFile.LoadCommands.All(command => Succeeded(Send(command)));
        }

        private byte[][] StaticKeys(GPKeySet keys, bool diversify)
        {
            byte[][] staticKeys = [keys.AutKey, keys.MacKey, keys.KekKey];
            return diversify ? Diversify(staticKeys, diversificationData) : staticKeys;
        }

        private string Exchange(byte[] apdu)
        {
            CardLog?.Write("> " + Util.BinToHex(apdu));
            string response = Util.BinToHex(Smart.Transmit(card, apdu));
            CardLog?.Write("< " + response);
            return response;
        }

        private bool Succeeded(string response)
        {
            // The last four hex digits are the status word, SW1 then SW2.
            return filter.IsSuccess(Convert.ToInt32(response[^4..], 16));
        }

        /// <summary>
        /// Adds the C-MAC, chained on the previous one, and with encrypt the C-DECRYPTION.
        /// </summary>
        private byte[] Wrap(byte[] apdu, bool encrypt)
        {
            // For 80CA006600, the length is 5, so start is 4, the data is empty and Le is 00. The
            // result is 84 CA 00 66 08, then the 8-byte MAC, then 00.
            int start = apdu.Length > 5 ? 5 : 4;
            int length = start == 5 ? apdu[4] : 0;
            byte[] data = apdu[start..(start + length)];
            byte[] le = apdu[(start + length)..];
            byte[] header = [(byte)(apdu[0] | 0x04), apdu[1], apdu[2], apdu[3]];
            // The MAC covers the header with the secure-messaging CLA and Lc raised by 8, over the
            // plain data, before any encryption.
            chainingValue = Mac(sessionMacKey, chainingValue, [.. header, (byte)(length + 8), .. data]);
            if (encrypt)
            {
                byte[] clear = [(byte)length, .. data];
                // The cleartext starts with the original Lc. It is padded only when its length is
                // not a multiple of 8; 7 data bytes plus Lc make 8 and are not padded.
                data = TripleDes(sessionEncKey).EncryptCbc(clear.Length % 8 == 0 ? clear : Pad(clear), new byte[8], PaddingMode.None);
            }
            return [.. header, (byte)(data.Length + 8), .. data, .. chainingValue, .. le];
        }
    }
}
