/*
 * Runs the program's entry point in-process, with console input and output redirected, against the
 * reader named below. The tests cover scripts, reader choice, secure channels, key loading, applet
 * loading and the status-word filter. Each test builds typed lines, runs the program, and compares
 * what it printed after the banner.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using MonoPcsc.Smartcard.StatusWord;
using Xunit;

namespace MonoScriptor.Tests
{
    /// <summary>
    /// Program.Main against the stand-in card; one class, so that the tests run one at a time.
    /// </summary>
    public class ProgramTests
    {
        private const string Reader = "Virtual PCD 00 00";
        private const string SampleKey = " 47454D5850524553534F53414D504C45";
        /// <summary>
        /// Each key string starts with a space so it can be appended straight after the version or
        /// another key.
        /// </summary>
        private const string NewKey = " 404142434445464748494A4B4C4D4E4F";

        /// <summary>
        /// Runs the program with the typed lines and gives what it printed after its banner.
        /// </summary>
        private static string Run(string[] args, params string[] typed)
        {
            // The typed lines become console input, one per line.
            Console.SetIn(new StringReader(string.Join("\n", typed)));
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            Assembly.Load("MonoScriptor").EntryPoint.Invoke(null, [args]);
            // Drops everything up to the end of the banner; a missing banner makes the index fail.
            return output.ToString().Split("GPLv3 for details.\n")[1];
        }

        private static string[] Replies(params string[] typed)
        {
            // Splits the output at each > prompt and drops the text before the first reply, so
            // element n is the reply to typed line n.
            return Run([Reader], typed).Split('>', StringSplitOptions.RemoveEmptyEntries)[1..].Select(reply => reply.TrimEnd('\n')).ToArray();
        }

        [Fact]
        public void ScriptRunsApdusAndCommandsUntilQ()
        {
            string script = Path.GetTempFileName();
            // After q the script stops, so its last APDU is never sent. The invalid hex, help and
            // comment lines each print their own reply.
            File.WriteAllLines(script, ["00A4040008A000000003000000", "00A4040005A000000099", "zz", "?", "# note", "reset", "q", "00A4040008A000000003000000"]);
            Assert.Equal("Please enter APDU, '?' for help or 'Q' to quit\n><9000\n><6A82\n>The input is not a valid hex string as it contains a non-hex character.\n"
                + ">Commands: openchannel, loadapplet, q\nOtherwise enter the APDU as a hex string\n<\n><# note\n><Card reset\n>", Run([Reader, script]));
            // Each exchange is logged as a > command line and a < response line.
            Assert.Contains("> 00A4040005A000000099\n< 6A82\n", File.ReadAllText("log.txt"));
        }

        [Fact]
        public void WithoutArgumentsTheTypedNumberPicksTheReader()
        {
            // With no arguments, readers are listed as "n) name" and the typed number picks one; a
            // non-number prints the parse error.
            string output = Run([], "0", "00A4040008A000000003000000");
            Assert.StartsWith("0) " + Reader + "\n", output);
            Assert.EndsWith("><9000\n>", output);
            Assert.EndsWith("Please enter reader number\nThe input string 'x' was not in a correct format.\n", Run([], "x"));
        }

        [Fact]
        public void OpenChannelChecksTheCardCryptogramAndWrapsCommands()
        {
            // Without diversification, SampleKey fails the cryptogram check, and with it the
            // channel opens. Under level 3, the wrapped 80CA006600 gets 6D00, and a short
            // openchannel prints the usage.
            Assert.Equal(["<9000", "The card cryptogram does not match: wrong keys or diversification", "<9000", "<9000", "<6D00",
                "<Usage: openchannel version autkey [mackey] [kekkey] -div:{true|false} 00|01|03"],
                Replies("openchannel", "openchannel 0" + SampleKey + " -div:false 1", "openchannel 0" + SampleKey + " -div:true 1",
                    "openchannel 0" + SampleKey + SampleKey + SampleKey + " -div:true 3", "80CA006600", "openchannel 1 2"));
        }

        [Fact]
        public void PutKeyAddsAKeySetThatOpensAChannel()
        {
            string[] replies = Replies("putkey 2" + NewKey + " -div:false", "openchannel 0" + SampleKey + " -div:true 3", "putkey 2" + NewKey + " -div:false",
                "openchannel 2" + NewKey + " -div:false 1", "putkey 3" + NewKey + SampleKey + NewKey + " -div:true", "openchannel 3" + NewKey + SampleKey + NewKey + " -div:true 3");
            // Writing NewKey three times repeats its check value 8BAF47 three times after version
            // 02. The diversified set gives three different check values, 18 hex digits in all.
            Assert.Matches("^PUT KEY needs an open secure channel,<9000,<028BAF478BAF478BAF479000,<9000,<03[0-9A-F]{18}9000,<9000$", string.Join(",", replies));
        }

        [Fact]
        public void LoadAppletInstallsAndSelectsTheCapFilesApplet()
        {
            File.Delete("HSM.cap");
            using (ZipArchive zip = ZipFile.Open("HSM.cap", ZipArchiveMode.Create))
            {
                // Each entry name is the first six characters of the string and its content is the
                // rest as hex, stored under test/javacard/.
                foreach (string component in new[] { "Header010011DECAFFED010200000107A0000000620301", "Applet03000C0108A000000062030101000C", "Method" + new string('0', 1200) })
                {
                    using Stream entry = zip.CreateEntry("test/javacard/" + component[0..6] + ".cap").Open();
                    entry.Write(Convert.FromHexString(component[6..]));
                }
            }
            // Loading fails without a channel and succeeds once one is open, including a second
            // load; the instance AID then selects.
            Assert.Equal(["<Error installing applet", "<9000", "<9000", "<9000", "<9000", "<9000"],
                Replies("loadapplet", "openchannel", "loadapplet", "openchannel", "loadapplet", "00A4040008A000000062030101"));
            File.Delete("HSM.cap");
            // Once the file is gone, loading reports an error, while the applet already installed
            // still selects.
            Assert.Equal(["Error loading file", "<9000"], Replies("loadapplet", "00A4040008A000000062030101"));
        }

        [Fact]
        public void RelaxedFilterAccepts9000And61xxAnd62xxOnly()
        {
            // 6110 and 6283 pass on their high byte; 6300 and 6982 fail.
            Assert.Equal([true, true, true, false, false], new[] { 0x9000, 0x6110, 0x6283, 0x6300, 0x6982 }.Select(new RelaxedStatusWordFilter().IsSuccess));
        }
    }
}
