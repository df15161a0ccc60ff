/*
 * Connects to a smart card reader and runs an interactive command loop against the card. The
 * reader comes from the first command-line argument, from the ReaderName setting, or from a
 * numbered prompt. Commands come from the console, or from a script file named in the second
 * argument. Each line is either a keyword command (openchannel, putkey, loadapplet, reset, a "#"
 * echo) or a raw hex APDU passed to card.Send, and the reply is printed after "<". An error inside
 * one command is caught so the loop goes on; an error while connecting ends the program.
 */
using System;
using System.IO;

namespace MonoScriptor
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("Monoscriptor Copyright (C) 2007 Jane Doe");
            Console.WriteLine("This program comes with ABSOLUTELY NO WARRANTY.");
            Console.WriteLine("This is free software, and you are welcome to redistribute it");
            Console.WriteLine("under certain conditions; see GPLv3 for details.");
            try
            {
                string command, response;
                // Redirecting standard input makes every later ReadLine read from the script file.
                // At end of file ReadLine returns null, which ends the loop below.
                if (args.Length.Equals(2))
                {
                    Console.SetIn(new StreamReader(args[1]));
                }

                MonoPcsc.Smartcard.GPCard card;
                int cardHandle;
                // With one or two arguments, args[0] is the reader name. With more than two, the
                // arguments are ignored and the setting or the prompt decides.
                if (args.Length.Equals(2))
                {
                    cardHandle = MonoPcsc.Smart.Connect(args[0]);
                }
                else if (args.Length.Equals(1))
                {
                    cardHandle = MonoPcsc.Smart.Connect(args[0]);
                }
                else if (CardSettings.Default.ReaderName.Equals(""))
                {
                    string[] readers = MonoPcsc.Smart.ListReaders();
                    for (int i = 0; i < readers.Length; i++)
                    {
                        Console.WriteLine(i + ") " + readers[i]);
                    }
                    Console.WriteLine("Please enter reader number");
                    // A non-numeric entry makes Int32.Parse throw, and an index outside
                    // 0..readers.Length-1 throws on the lookup. Either error reaches the outer
                    // catch, which prints it and exits.
                    int idx = Int32.Parse(Console.ReadLine());

                    cardHandle = MonoPcsc.Smart.Connect(readers[idx]);
                }
                else
                {
                    cardHandle = MonoPcsc.Smart.Connect(CardSettings.Default.ReaderName);
                }

                card = new MonoPcsc.Smartcard.GPCard(cardHandle,
                        new MonoPcsc.Smartcard.StatusWord.RelaxedStatusWordFilter());

                card.CardLog = new Common.Log("log.txt");

                Console.WriteLine("Please enter APDU, '?' for help or 'Q' to quit");
                Console.Write(">");
                command = Console.ReadLine();
                // The loop stops on null (end of input) or on "q" in either case.
                while (command != null && command.ToUpper() != "Q")
                {
                    try
                    {
                        // A "?" anywhere in the line shows help, so such a line is never sent to
                        // the card.
                        if (command.Contains("?"))
                        {
                            Console.WriteLine("Commands: openchannel, loadapplet, q");
                            Console.WriteLine("Otherwise enter the APDU as a hex string");
                            response = "";
                        }
                        else if (command.ToUpper().StartsWith("OPENCHANNEL"))
                        {
                            MonoPcsc.Smartcard.GPKeySet keys = new MonoPcsc.Smartcard.GPKeySet();
                            // The keyword is removed and the rest is split on spaces. "openchannel
                            // 1 AABB -div:true 3" gives ["1","AABB","-DIV:TRUE","3"], four
                            // elements. Uppercasing the whole line makes hex keys upper case and
                            // lets the -DIV:TRUE comparison match any case.
                            command = command.ToUpper().Replace("OPENCHANNEL", "");
                            string[] elements = command.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            // The four-element form uses the one key in element 1 for AUT, MAC and
                            // KEK alike. "-div:true", in any case, turns diversification on;
                            // any other text turns it off.
                            if(elements.Length.Equals(4))
                            {
                                keys.AutKey = Common.Util.HexToBin(elements[1]);
                                keys.MacKey = Common.Util.HexToBin(elements[1]);
                                keys.KekKey = Common.Util.HexToBin(elements[1]);
                                keys.KeyVersion = Byte.Parse(elements[0]);
                                byte level = Byte.Parse(elements[3]);
                                // OpenSecureChannel receives only the level and the flag, so the
                                // key set must be stored on the card first.
                                card.Keys = keys;
                                response = card.OpenSecureChannel(level, elements[2] == "-DIV:TRUE");
                            }
                            else if (elements.Length.Equals(6))
                            {
                                keys.AutKey = Common.Util.HexToBin(elements[1]);
                                keys.MacKey = Common.Util.HexToBin(elements[2]);
                                keys.KekKey = Common.Util.HexToBin(elements[3]);
                                keys.KeyVersion = Byte.Parse(elements[0]);
                                byte level = Byte.Parse(elements[5]);
                                card.Keys = keys;
                                response = card.OpenSecureChannel(level, elements[4] == "-DIV:TRUE");
                            }
                            else if (elements.Length.Equals(0))
                            {
                                keys.AutKey = Common.Util.HexToBin(CardSettings.Default.AUT);
                                keys.MacKey = Common.Util.HexToBin(CardSettings.Default.MAC);
                                keys.KekKey = Common.Util.HexToBin(CardSettings.Default.KEK);
                                keys.KeyVersion = CardSettings.Default.KeyVersion;
                                card.Keys = keys;
                                response = card.OpenSecureChannel(CardSettings.Default.SecLevel,CardSettings.Default.Diversify);
                            }
                            else
                            {
                                // Any other count, for example five, only prints usage and does
                                // not touch the card.
                                response = "Usage: openchannel version autkey [mackey] [kekkey] -div:{true|false} 00|01|03";
                            }
                        }
                        else if (command.ToUpper().StartsWith("PUTKEY"))
                        {
                            MonoPcsc.Smartcard.GPKeySet keys = new MonoPcsc.Smartcard.GPKeySet();
                            command = command.ToUpper().Replace("PUTKEY", "");
                            string[] elements = command.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            // "putkey 2 AABB -div:false" splits to three elements: version, one
                            // shared key, flag. Five elements carry three separate keys. The keys
                            // go straight to PutKey, and card.Keys is left unchanged.
                            if (elements.Length.Equals(3))
                            {
                                keys.AutKey = Common.Util.HexToBin(elements[1]);
                                keys.MacKey = Common.Util.HexToBin(elements[1]);
                                keys.KekKey = Common.Util.HexToBin(elements[1]);
                                keys.KeyVersion = Byte.Parse(elements[0]);
                                response = card.PutKey(keys, elements[2] == "-DIV:TRUE");
                            }
                            else if (elements.Length.Equals(5))
                            {
                                keys.AutKey = Common.Util.HexToBin(elements[1]);
                                keys.MacKey = Common.Util.HexToBin(elements[2]);
                                keys.KekKey = Common.Util.HexToBin(elements[3]);
                                keys.KeyVersion = Byte.Parse(elements[0]);
                                response = card.PutKey(keys, elements[4] == "-DIV:TRUE");
                            }
                            else
                            {
                                response = "Usage: putkey version autkey [mackey] [kekkey] -div:{true|false}";
                            }
                        }
                        else if (command.ToUpper().Equals("LOADAPPLET"))
                        {
                            MonoPcsc.Smartcard.GPLoadFile loadfile = new MonoPcsc.Smartcard.GPLoadFile(
                                CardSettings.Default.AppletLoadFile,
                                CardSettings.Default.AppletParams);
                            if (!loadfile.ReadCapFile())
                            {
                                // Thrown to the inner catch, which prints the message and keeps
                                // the loop running.
                                throw new Exception("Error loading file");
                            }
                            loadfile.GenerateLoadCommands("");
                            // A GlobalPlatform DELETE (INS E4) naming the package AID under tag
                            // 4F. Its response is not checked and is replaced by the install or
                            // select result.
                            response = card.Send("80E40080" + Common.Util.AddHexLength("4F" + Common.Util.AddHexLength(loadfile.PackageAID)));
                            if (card.InstallCapFile(loadfile))
                            {
                                // After a successful install the instance is selected, and the
                                // select response is what gets printed.
                                response = card.SelectAID(loadfile.InstanceAID);
                            }
                            else
                            {
                                response = "Error installing applet";
                            }
                        }
                        else if (command.ToUpper().Equals("RESET") || command.ToUpper().Equals("RST"))
                        {
                            response = card.Reset() ? "Card reset" : "Error resetting card";
                        }
                        else if (command.ToUpper().StartsWith("#"))
                        {
                            // Lines starting with "#" are echoed back and never sent, so script
                            // files can carry remarks.
                            response = command;
                        }
                        else
                            response = card.Send(command);
                        // Lines matching no keyword, including blank ones, reach card.Send as
                        // typed, without uppercasing.
                        Console.WriteLine("<" + response);
                    }
                    catch (Exception ex)
                    {
                        // Catching here keeps the session open after a bad hex string, a failed
                        // parse or a card error.
                        Console.WriteLine(ex.Message);
                    }
                    Console.Write(">");
                    command = Console.ReadLine();
                }
            }
            catch (Exception ex)
            {
                // Catches failures in opening the script file, choosing the reader or connecting.
                // After printing the message, Main returns.
                Console.WriteLine(ex.Message);
            }
        }
    }
}
