// Stand-in for a GlobalPlatform smart card in a PC/SC reader. It connects to the vpcd reader
// driver of pcscd and answers SELECT, Secure Channel Protocol 01, PUT KEY, and the INSTALL, LOAD
// and DELETE of packages. Its key sets and packages last as long as it runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using static MonoPcsc.Smartcard.Scp01;

namespace VirtualCard
{
    class Program
    {
        // Key diversification data: the card's serial.
        static readonly byte[] Kdd = Convert.FromHexString("4D4F4E4F0001C0FFEE42");

        // AUT, MAC and KEK by key version (P1 00 asks for the first), and the instances by package.
        static Dictionary<byte, byte[][]> keySets = new Dictionary<byte, byte[][]>();

        static Dictionary<string, List<string>> packages = new Dictionary<string, List<string>>();

        static byte[][] keys;
        static byte[] sessionEnc, sessionMac, hostChallenge, cardChallenge, chaining;
        static int sessionLevel = -1, nextBlock;
        static string loadingPackage;
        static List<byte> loadData;

        /// <summary>
        /// args[0] is vpcd's port. A message is a 2-byte length and its bytes; a 1-byte one from the
        /// reader is a control: 00 power off, 01 on, 02 reset, 04 ATR.
        /// </summary>
        static void Main(string[] args)
        {
            byte[] sample = Convert.FromHexString("47454D5850524553534F53414D504C45");
            keySets[1] = Diversify([sample, sample, sample], Kdd);
            TcpClient client = new TcpClient();
            while (!client.Connected)
            {
                try
                {
                    client.Connect("127.0.0.1", args.Length > 0 ? int.Parse(args[0]) : 35963);
                }
                catch (SocketException)
                {
                    Thread.Sleep(500);
                }
            }
            NetworkStream stream = client.GetStream();
            byte[] length = new byte[2];
            while (true)
            {
                stream.ReadExactly(length);
                byte[] message = new byte[length[0] << 8 | length[1]];
                stream.ReadExactly(message);
                byte[] answer;
                try
                {
                    // The ATR is a fixed value in this stub; a real card sends its own.
                    answer = message.Length > 1 ? Process(message) : message[0] == 4 ? Convert.FromHexString("3B800181") : [];
                }
                catch (Exception)
                {
                    answer = Status(0x6F00);
                }
                sessionLevel = message.Length > 1 || message[0] == 4 ? sessionLevel : -1;
                Console.WriteLine("> " + Convert.ToHexString(message) + "\n< " + Convert.ToHexString(answer));
                if (answer.Length > 0)
                {
                    stream.Write([(byte)(answer.Length >> 8), (byte)answer.Length, .. answer]);
                }
            }
        }

        static byte[] Process(byte[] apdu)
        {
            byte instruction = apdu[1], p1 = apdu[2];
            byte[] data = apdu.Length > 5 ? apdu[5..(5 + apdu[4])] : [];
            bool macChecked = false;
            if (apdu[0] == 0x84 && instruction != 0x82 && sessionLevel >= 0)
            {
                byte[] body = data[..^8];
                if (sessionLevel == 3)
                {
                    byte[] clear = TripleDes(sessionEnc).DecryptCbc(body, new byte[8], PaddingMode.None);
                    body = clear[1..(1 + clear[0])];
                }
                byte[] mac = Mac(sessionMac, chaining, [.. apdu[0..4], (byte)(body.Length + 8), .. body]);
                if (!mac.SequenceEqual(data[^8..]))
                {
                    return Status(0x6982);
                }
                chaining = mac;
                data = body;
                macChecked = true;
            }
            // PUT KEY, DELETE, INSTALL and LOAD need a session, and a C-MAC at levels 01 and 03.
            if (instruction is 0xD8 or 0xE4 or 0xE6 or 0xE8 && !(sessionLevel == 0 || sessionLevel > 0 && macChecked))
            {
                return Status(0x6982);
            }
            switch (instruction)
            {
                case 0xA4:
                    string aid = Convert.ToHexString(data);
                    // This stub answers SELECT with a status word alone and ignores P1 and P2. A
                    // real GlobalPlatform card returns file control information along with 9000
                    // when its security domain is selected.
                    return Status(aid == "A000000003000000" || packages.Values.Any(instances => instances.Contains(aid)) ? 0x9000 : 0x6A82);
                case 0x50:
                    sessionLevel = -1;
                    p1 = p1 == 0 ? keySets.Keys.First() : p1;
                    if (!keySets.TryGetValue(p1, out keys))
                    {
                        return Status(0x6A88);
                    }
                    hostChallenge = data;
                    cardChallenge = RandomNumberGenerator.GetBytes(8);
                    sessionEnc = SessionKey(keys[0], cardChallenge, hostChallenge);
                    sessionMac = SessionKey(keys[1], cardChallenge, hostChallenge);
                    return [.. Kdd, p1, 0x01, .. cardChallenge, .. Mac(sessionEnc, new byte[8], [.. hostChallenge, .. cardChallenge]), 0x90, 0x00];
                case 0x82:
                    byte[] authenticateMac = Mac(sessionMac, new byte[8], [.. apdu[0..5], .. data[0..8]]);
                    if (!Mac(sessionEnc, new byte[8], [.. cardChallenge, .. hostChallenge]).SequenceEqual(data[0..8]) || !authenticateMac.SequenceEqual(data[8..16]))
                    {
                        return Status(0x6300);
                    }
                    chaining = authenticateMac;
                    sessionLevel = p1;
                    return Status(0x9000);
                case 0xD8:
                    return PutKey(data);
                case 0xE4:
                    // DELETE here works only on package AIDs and drops the instances with the
                    // package whatever P2 holds. On a real card an instance AID can be deleted
                    // too. A package that still has instances is removed only when P2 asks for
                    // related objects.
                    return Status(packages.Remove(Convert.ToHexString(data[2..(2 + data[1])])) ? 0x9000 : 0x6A88);
                case 0xE6:
                    return Install(p1, data);
                case 0xE8:
                    return Load(p1, apdu[3], data);
                default:
                    return Status(0x6D00);
            }
        }

        // Each key comes as 80 10, the key under the session's KEK, 03 and its check value.
        static byte[] PutKey(byte[] data)
        {
            byte[][] newKeys = new byte[3][];
            for (int i = 0; i < 3; i++)
            {
                byte[] field = data[(1 + 22 * i)..(23 + 22 * i)];
                newKeys[i] = TripleDes(keys[2]).DecryptEcb(field[2..18], PaddingMode.None);
                if (!Ecb(newKeys[i], new byte[8])[0..3].SequenceEqual(field[19..22]))
                {
                    return Status(0x6A80);
                }
            }
            keySets[data[0]] = newKeys;
            return [data[0], .. data[20..23], .. data[42..45], .. data[64..67], 0x90, 0x00];
        }

        // P1 02: INSTALL [for load]; else [for install], with package, module and instance AIDs.
        static byte[] Install(byte p1, byte[] data)
        {
            string package = Convert.ToHexString(data[1..(1 + data[0])]);
            if (p1 == 0x02)
            {
                if (packages.ContainsKey(package))
                {
                    return Status(0x6985);
                }
                loadingPackage = package;
                loadData = new List<byte>();
                nextBlock = 0;
                return Status(0x9000);
            }
            if (!packages.TryGetValue(package, out List<string> instances))
            {
                return Status(0x6A88);
            }
            int instance = 2 + data[0] + data[1 + data[0]];
            // This stub records the instance AID without checking the module AID, the privileges
            // or the install parameters. It also accepts an AID that already exists, which a real
            // card refuses.
            instances.Add(Convert.ToHexString(data[(instance + 1)..(instance + 1 + data[instance])]));
            return Status(0x9000);
        }

        // Blocks come in order; the last one checks the C4 length and loads the package.
        static byte[] Load(byte p1, byte block, byte[] data)
        {
            if (block != nextBlock++)
            {
                return Status(0x6A86);
            }
            loadData.AddRange(data);
            if (p1 != 0x80)
            {
                return Status(0x9000);
            }
            int header = loadData[1] == 0x81 ? 3 : loadData[1] == 0x82 ? 4 : 2;
            int length = header == 3 ? loadData[2] : header == 4 ? loadData[2] << 8 | loadData[3] : loadData[1];
            if (length != loadData.Count - header)
            {
                return Status(0x6A80);
            }
            // The stub checks nothing in the load file beyond the C4 length. A real card verifies
            // and links the package before registering it.
            packages[loadingPackage] = new List<string>();
            return Status(0x9000);
        }

        static byte[] Status(int statusWord)
        {
            return [(byte)(statusWord >> 8), (byte)statusWord];
        }
    }
}
