/*
 * Reads a CAP file as a zip, joining the components found under a javacard/ folder, in a fixed
 * order, into one hex load file. It takes the package AID from the Header component and the first
 * applet's AID from the Applet component. GenerateLoadCommands then turns these into hex APDUs,
 * which GPCard.InstallCapFile sends in order. ReadCapFile must return true first, or the AIDs and
 * data are unset.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Common;

namespace MonoPcsc.Smartcard
{
    public class GPLoadFile
    {
        /// <summary>
        /// Components are joined in this order, and any that are absent are skipped.
        /// </summary>
        private static readonly string[] Components = ["Header", "Directory", "Import", "Applet", "Class", "Method", "StaticField", "Export", "ConstantPool", "RefLocation"];

        /// <summary>
        /// The most that one LOAD carries, so that Lc stays within 255 after C-DECRYPTION and C-MAC.
        /// </summary>
        private const int BlockSize = 239;

        private string fileName, installParams;
        private string loadFileData;

        public string PackageAID, InstanceAID;
        public List<string> LoadCommands = new List<string>();

        public GPLoadFile(string fileName, string installParams)
        {
            this.fileName = fileName;
            this.installParams = installParams;
        }

        public bool ReadCapFile()
        {
            if (!File.Exists(fileName))
            {
                return false;
            }
            using ZipArchive zip = ZipFile.OpenRead(fileName);
            loadFileData = "";
            byte[] header = null, applet = null;
            foreach (string component in Components)
            {
                ZipArchiveEntry entry = zip.Entries.FirstOrDefault(e => e.FullName.EndsWith("javacard/" + component + ".cap"));
                if (entry != null)
                {
                    MemoryStream stream = new MemoryStream();
                    entry.Open().CopyTo(stream);
                    byte[] content = stream.ToArray();
                    loadFileData += Util.BinToHex(content);
                    header = component == "Header" ? content : header;
                    applet = component == "Applet" ? content : applet;
                }
            }
            if (header == null)
            {
                return false;
            }
            // Byte 12 of Header holds the package AID length, and the AID starts at byte 13. With
            // the test's Header, byte 12 is 07 and the AID is A0000000620301.
            PackageAID = Util.BinToHex(header[13..(13 + header[12])]);
            // Byte 4 of Applet holds the first applet's AID length, and the AID starts at byte 5.
            // Without an Applet component the instance AID is empty.
            InstanceAID = applet == null ? "" : Util.BinToHex(applet[5..(5 + applet[4])]);
            return true;
        }

        /// <summary>
        /// INSTALL [for load], LOAD and INSTALL [for install]; "" names the card's own domain.
        /// </summary>
        public void GenerateLoadCommands(string securityDomainAID)
        {
            // The data holds the package AID and the security domain AID, each with its length,
            // then zero lengths for the hash, parameters and token. An empty domain AID becomes
            // 00.
            LoadCommands.Add("80E60200" + Util.AddHexLength(Util.AddHexLength(PackageAID) + Util.AddHexLength(securityDomainAID) + "000000"));
            int length = loadFileData.Length / 2;
            // Lengths under 256 use 81 and one byte; longer ones use 82 and two. The test's 20 +
            // 15 + 600 = 635 bytes give C482027B, making a 639-byte block.
            string block = "C4" + (length < 256 ? "81" + length.ToString("X2") : "82" + length.ToString("X4")) + loadFileData;
            for (int offset = 0; offset < block.Length; offset += BlockSize * 2)
            {
                // The block is sent in 239-byte chunks, 239 + 239 + 161 for the test file. P1 80
                // marks the last chunk and P2 counts chunks from 00.
                string last = offset + BlockSize * 2 >= block.Length ? "80" : "00";
                LoadCommands.Add("80E8" + last + (offset / BlockSize / 2).ToString("X2") + Util.AddHexLength(block[offset..System.Math.Min(offset + BlockSize * 2, block.Length)]));
            }
            string instance = Util.AddHexLength(InstanceAID);
            // INSTALL for install and make selectable: the package AID, then InstanceAID as both
            // module and instance AID, then one zero privilege byte, then the C9 parameter TLV,
            // then an empty token.
            LoadCommands.Add("80E60C00" + Util.AddHexLength(Util.AddHexLength(PackageAID) + instance + instance + "0100"
                + Util.AddHexLength("C9" + Util.AddHexLength(installParams)) + "00"));
        }
    }
}
