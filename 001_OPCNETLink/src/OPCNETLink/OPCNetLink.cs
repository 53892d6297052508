/*
 * Serves as a line-based console front end to one OPC server. Main connects by host plus either a
 * CLSID in braces or a ProgID, then Run reads commands from standard input, with fields separated
 * by tabs. AddGroup and Write read further lines until a line holding only "." or the end of
 * input. Most replies end with a "." line. Per-item errors go to standard error and everything
 * else to standard output. When Run returns, Main removes the server groups through Close.
 */
using System;
using System.Collections.Generic;

namespace OPCNETLink
{
    class OPCNetLink
    {
        /// <summary>
        /// One server connection serves every command, so groups created by AddGroup stay available
        /// to later Read and Write commands.
        /// </summary>
        private OPCServer server;

        public OPCNetLink(string host, string progId)
        {
            server = new OPCServer(host, progId);
        }

        public OPCNetLink(string host, Guid clsId)
        {
            server = new OPCServer(host, clsId);
        }

        public void Run()
        {
            Console.WriteLine("Connected. Use ? for help");
            string input = null;
            // The loop ends when input ends (ReadLine returns null) or when a close, quit or exit
            // command arrives.
            while ((input = Console.ReadLine()) != null)
            {
                // The command is lowercased only for matching. Handlers receive the original line,
                // so group, item and user names keep their case. Matching is by prefix, so
                // "readings" also runs Read, while "?" must match exactly with no padding.
                string command = input.ToLower().Trim();
                if (command == "close" || command == "quit" || command == "exit")
                    return;
                else if (command.StartsWith("login"))
                    Login(input);
                else if (command.StartsWith("addgroup"))
                    AddGroup(input);
                else if (command.StartsWith("read"))
                    ReadGroup(input);
                else if (command.StartsWith("write"))
                    WriteGroup(input);
                else if (input == "?")
                {
                    Console.WriteLine("Commands: AddGroup, Read, Write, Close");
                }
                else
                    Console.WriteLine("ERROR: Unknown command " + input);

            }
        }

        private void AddGroup(string command)
        {
            // For example, "AddGroup\tLine1" splits into ["AddGroup", "Line1"]; any fields after
            // the group name are ignored.
            String[] parms = command.Split('\t');

            if (parms.Length < 2)
            {
                Console.WriteLine("ERROR: Usage: AddGroup<TAB>GroupName");
                return;
            }

            OPCGroup group;

            // An existing group is reused and the new items are added to it; only unknown names
            // create a server group.
            if (server.ContainsGroup(parms[1]))
                group = server[parms[1]];
            else
                group = server.AddGroup(parms[1]);

            string input = null;
            List<string> itemNames = new List<string>();
            // Item names are read one per line and trimmed. Blank lines are skipped.
            while ((input = Console.ReadLine()) != null)
            {
                if (input.Trim() == "")
                {
                    ;
                }
                else if (input.Trim() == ".")
                    break;
                else
                    itemNames.Add(input.Trim());
            }

            // AddItems returns one message per name in request order, so index i maps back to
            // itemNames[i].
            string[] addMsgs = group.AddItems(itemNames.ToArray());

            for (int i = 0; i < addMsgs.Length; i++)
            {
                if (addMsgs[i] != null)
                    Console.Error.WriteLine("Error adding " + itemNames[i] + ": " + addMsgs[i]);
                else
                    Console.WriteLine(itemNames[i] + "\tAdded");
            }

            Console.WriteLine(".");
        }

        private void ReadGroup(string command)
        {
            String[] parms = command.Split('\t');

            if (parms.Length < 2)
            {
                Console.WriteLine("ERROR: Usage: Read<TAB>GroupName");
                return;
            }

            if (!server.ContainsGroup(parms[1]))
            {
                Console.WriteLine("ERROR: Unknown Group " + parms[1]);
                return;
            }

            OPCGroup group = server[parms[1]];
            // Results come back in the group's item order, each with its name, so the output lines
            // identify the items regardless of order.
            OPCItem[] results = group.ReadValues();

            for (int i = 0; i < results.Length; i++)
            {
                if (results[i].ReadError == null)
                    Console.WriteLine(results[i].Name + "\t" + QualityString(results[i].ItemQuality) + "\t" + results[i].DoubleValue);
                else
                    Console.Error.WriteLine("Error reading " + results[i].Name + ": " + results[i].ReadError);
            }

            Console.WriteLine(".");
        }

        private void WriteGroup(string command)
        {
            String[] parms = command.Split('\t');

            if (parms.Length < 2)
            {
                Console.WriteLine("ERROR: Usage: Write<TAB>GroupName");
                return;
            }

            if (!server.ContainsGroup(parms[1]))
            {
                Console.WriteLine("ERROR: Unknown Group " + parms[1]);
                return;
            }

            OPCGroup group = server[parms[1]];

            String input = null;
            List<string> itemNames = new List<string>();
            List<double> values = new List<double>();

            // Each line has the form "name\tvalue", for example "Tag1\t12.5". A line with fewer
            // than two fields, or whose value Double.Parse (which uses the current culture)
            // rejects, is skipped without any message.
            while ((input = Console.ReadLine()) != null)
            {
                if (input.Trim() == "")
                {
                    ;
                }
                else if (input.Trim() == ".")
                    break;
                else
                {
                    string[] inputParms = input.Split('\t');
                    if (inputParms.Length < 2)
                        continue;

                    double valueParsed = 0.0;

                    try
                    {
                        valueParsed = Double.Parse(inputParms[1]);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    itemNames.Add(inputParms[0]);
                    values.Add(valueParsed);
                }

            }
            // With no valid lines the command returns before the server call, and so also without
            // printing the closing "." line.
            if (itemNames.Count < 1)
                return;

            // The messages align with itemNames by index, one per line kept above.
            string[] writeMsgs = group.WriteValue(itemNames.ToArray(), values.ToArray());

            for (int i = 0; i < writeMsgs.Length; i++)
            {
                if (writeMsgs[i] != null)
                    Console.Error.WriteLine("Error writing " + itemNames[i] + ": " + writeMsgs[i]);
                else
                    Console.WriteLine(itemNames[i] + "\twritten");
            }

            Console.WriteLine(".");
        }

        public void Login(string command)
        {
            String[] parms = command.Split('\t');

            // The user name and password are required. A fourth field sets the domain; otherwise
            // "." is passed to LogonUser, which means the local account database.
            if (parms.Length < 3)
            {
                Console.WriteLine("ERROR: Usage: Login<TAB>UserName<TAB>Password<TAB>DOMAIN");
                return;
            }

            string domain = ".";
            if (parms.Length >= 4)
                domain = parms[3];

            // The impersonation applies to the calling thread, which is the same thread that runs
            // every later command.
            if (Auth.impersonateValidUser(parms[1], parms[2], domain))
                Console.WriteLine("SUCCESS");
            else
                Console.WriteLine("FAILURE");
        }

        public void Close()
        {
            server.Close();
        }

        /// <summary>
        /// For example, 0 and 28 give BAD, 64 gives WARNING, and 192 or more gives GOOD.
        /// </summary>
        public string QualityString(int code)
        {
            if (code <= 28)
                return "BAD";
            else if (code >= 192)
                return "GOOD";
            else
                return "WARNING";
        }

        /// <summary>
        /// STAThread puts the main thread, which makes every COM call here, in a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: Link hostname programId");
                Environment.Exit(1);
            }

            try
            {
                OPCNetLink link;

                // An argument starting with "{" is parsed as a GUID, and a malformed one throws
                // FormatException, which the catch below reports.
                if (args[1].StartsWith("{"))
                {
                    Guid clsId = new Guid(args[1]);
                    link = new OPCNetLink(args[0], clsId);
                }
                else
                    link = new OPCNetLink(args[0], args[1]);
                // Run blocks until a close command or the end of input. Close is reached only if
                // nothing threw before it.
                link.Run();
                link.Close();
            }
            catch (Exception e)
            {
                // Any exception reaching this point, including one from a command inside Run, ends
                // the process with exit code 1.
                Console.WriteLine("ERROR: " + e.Message);
                Environment.Exit(1);
            }
        }

    }
}
