/*
 * Starts OPCNETLink.exe as a child process under mono for each Run, writes a whole command script
 * to its standard input and compares its standard output, standard error and exit code with exact
 * text, connecting to the in-memory StandInServer whose items all start at zero. Because every Run
 * is a fresh process, groups and written values never carry from one Run to the next. The later
 * facts call OPCNetLink, OPCServer, OPCGroup and OPCItem directly in the test process to pin down
 * quality words, conversions between doubles and variant values, and how per-item server errors
 * map back to item names. ClampingGroup replaces a group's synchronous IO to return success codes
 * other than S_OK.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using OPCNETLink;
using OpcRcw.Da;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Drives the built OPCNETLink.exe through its standard input and output, against the stand-in
    /// OPC DA server, then the rules that its commands rest on.
    /// </summary>
    public class OPCNETLinkTests
    {
        /// <summary>
        /// Matches the ProgId attribute on StandInServer; the braced Guid used in the connection
        /// test matches its Guid attribute.
        /// </summary>
        const string ProgId = "OpcStandIn.Server.1";

        /// <summary>
        /// Runs OPCNETLink.exe under Mono with the given input, as a user does.
        /// </summary>
        static (string Output, string Error, int ExitCode) Run(string input, params string[] args)
        {
            // The executable is found by replacing every "/tests/" segment of the test output
            // directory with "/001_OPCNETLink/", so both projects must build into parallel
            // directory trees.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory.Replace("/tests/", "/001_OPCNETLink/"), "OPCNETLink.exe");
            // Arguments are joined with single spaces and not quoted, so an argument containing a
            // space reaches the program as two.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(start))
            {
                process.StandardInput.Write(input);
                // Closing standard input gives the program end-of-file after the last command,
                // which is how a script without QUIT ends.
                process.StandardInput.Close();
                // Standard error is drained asynchronously while standard output is read to the
                // end, so neither pipe can fill up and stall the child while the other is being
                // read.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Carriage returns are stripped so the expected strings can use "\n" alone.
                return (output.Replace("\r", ""), error.Result, process.ExitCode);
            }
        }

        static (string Output, string Error, int ExitCode) Run(string input)
        {
            return Run(input, "localhost", ProgId);
        }

        [Fact]
        public void ConnectsByProgIdOrClsidAndRefusesOtherwise()
        {
            // With empty input the program prints only its greeting and exits with 0.
            Assert.Equal(("Connected. Use ? for help\n", "", 0), Run(""));
            Assert.Equal(("Connected. Use ? for help\n", "", 0), Run("", "localhost", "{ba56524f-0de7-4913-b730-7371bce52270}"));

            var usage = Run("", "localhost");
            Assert.Equal(1, usage.ExitCode);
            Assert.StartsWith("Usage:", usage.Error);

            var unknown = Run("", "localhost", "No.Such.Server");
            Assert.Equal(1, unknown.ExitCode);
            Assert.StartsWith("ERROR: ", unknown.Output);
        }

        [Fact]
        public void HelpListsCommandsAndUnknownCommandsAreReported()
        {
            // An unknown command is echoed back whole, tab and argument included, after "Unknown
            // command".
            Assert.Equal("Connected. Use ? for help\nCommands: AddGroup, Read, Write, Close\nERROR: Unknown command Fetch\tG\n",
                Run("?\nFetch\tG\n").Output);
        }

        [Fact]
        public void AddGroupAddsKnownItemsAndAddsToTheSameGroupAgain()
        {
            // Trace: the unknown item is reported only on standard error and the empty line
            // produces no output at all; the second "AddGroup\tG" adds to the existing group, so
            // the later Read lists all three items in the order they were added; "AddGroup"
            // without a name gives the usage error; Plant.Running holds false and reads as 0.
            var run = Run("AddGroup\tG\nPlant.Temperature\nNo.Such.Item\n\nPlant.Counter\n.\nAddGroup\tG\nPlant.Running\n.\nAddGroup\nRead\tG\n");
            Assert.Equal("Connected. Use ? for help\nPlant.Temperature\tAdded\nPlant.Counter\tAdded\n.\nPlant.Running\tAdded\n.\n"
                + "ERROR: Usage: AddGroup<TAB>GroupName\n"
                + "Plant.Temperature\tGOOD\t0\nPlant.Counter\tGOOD\t0\nPlant.Running\tGOOD\t0\n.\n", run.Output);
            Assert.StartsWith("Error adding No.Such.Item: ", run.Error);
        }

        [Fact]
        public void ReadListsEveryItemOfAGroup()
        {
            var run = Run("AddGroup\tG\nPlant.Pressure\nPlant.Setpoint\nPlant.Level\n.\nRead\tG\nRead\tH\n");
            // Reading a group that was never added reports the group name instead of listing
            // items.
            Assert.EndsWith(".\nPlant.Pressure\tGOOD\t0\nPlant.Setpoint\tGOOD\t0\nPlant.Level\tGOOD\t0\n.\nERROR: Unknown Group H\n", run.Output);
        }

        [Fact]
        public void WriteStoresValuesInTheItemsTypes()
        {
            // Trace: 3.25 stays 3.25 in the double item; 2.5 in the Int32 counter reads back as 2,
            // consistent with rounding half to even; Plant.Missing fails on standard error; "many"
            // produces no line on either stream; 300 overflows the byte item, which keeps 0; 7 in
            // the Boolean item reads back as 1.
            var run = Run("AddGroup\tG\nPlant.Temperature\nPlant.Counter\nPlant.Level\nPlant.Running\n.\n"
                + "Write\tG\nPlant.Temperature\t3.25\nPlant.Counter\t2.5\nPlant.Missing\t1\nPlant.Level\tmany\nPlant.Level\t300\nPlant.Running\t7\n.\nRead\tG\n");
            Assert.EndsWith(".\nPlant.Temperature\twritten\nPlant.Counter\twritten\nPlant.Running\twritten\n.\n"
                + "Plant.Temperature\tGOOD\t3.25\nPlant.Counter\tGOOD\t2\nPlant.Level\tGOOD\t0\nPlant.Running\tGOOD\t1\n.\n", run.Output);
            Assert.Equal("Error writing Plant.Missing: Item not found in group\n"
                + "Error writing Plant.Level: Value was either too large or too small for an unsigned byte.\n", run.Error);
        }

        /// <summary>
        /// Makes its own account, as the sign-in stand-in checks this machine's accounts (needs root).
        /// </summary>
        [Fact]
        public void LoginChecksTheAccountAndPassword()
        {
            // The process ID in the account name keeps concurrent runs from colliding; -M creates
            // no home directory.
            string user = "opclink" + Process.GetCurrentProcess().Id;
            Process.Start("useradd", "-M " + user).WaitForExit();
            try
            {
                // chpasswd reads "user:password" lines from its standard input.
                ProcessStartInfo chpasswd = new ProcessStartInfo("chpasswd") { UseShellExecute = false, RedirectStandardInput = true };
                using (Process process = Process.Start(chpasswd))
                {
                    process.StandardInput.Write(user + ":Right#Pass1\n");
                    process.StandardInput.Close();
                    process.WaitForExit();
                }
                // Trace: the right password gives SUCCESS, a wrong one FAILURE, a missing password
                // the usage line naming four fields; after signing in again, adding and reading a
                // group still works.
                Assert.Equal("Connected. Use ? for help\nSUCCESS\nFAILURE\nERROR: Usage: Login<TAB>UserName<TAB>Password<TAB>DOMAIN\n"
                    + "SUCCESS\nPlant.Level\tAdded\n.\nPlant.Level\tGOOD\t0\n.\n",
                    Run("Login\t" + user + "\tRight#Pass1\nLogin\t" + user + "\twrong\nLogin\t" + user + "\n"
                        + "Login\t" + user + "\tRight#Pass1\nAddGroup\tG\nPlant.Level\n.\nRead\tG\n").Output);
            }
            finally
            {
                // The account is deleted in finally, so it goes even when the assertion fails.
                Process.Start("userdel", user).WaitForExit();
            }
        }

        [Fact]
        public void QuitEndsTheProgramAndLeavesLaterLinesUnread()
        {
            // Nothing after QUIT is answered, so the trailing "?" prints no help and the exit code
            // is still 0.
            var run = Run("AddGroup\tG\nPlant.Level\n.\nQUIT\n?\n");
            Assert.Equal(0, run.ExitCode);
            Assert.Equal("Connected. Use ? for help\nPlant.Level\tAdded\n.\n", run.Output);
        }

        [Fact]
        public void QualityWordsFollowTheQualityCode()
        {
            OPCNetLink link = new OPCNetLink("localhost", ProgId);
            // The expected words set the boundaries: codes 0 to 28 are BAD, 29 to 191 WARNING, and
            // 192 (0xC0, StandInServer's good quality) GOOD.
            Assert.Equal(new[] { "BAD", "BAD", "WARNING", "WARNING", "GOOD" },
                Array.ConvertAll(new[] { 0, 28, 29, 191, 192 }, link.QualityString));
        }

        static OPCItem Item(VarEnum type)
        {
            // Only the canonical type is set; the server handle is left at zero.
            return new OPCItem("X", new OPCITEMRESULT { vtCanonicalDataType = (short)type });
        }

        [Fact]
        public void WrittenValuesTakeTheCanonicalType()
        {
            // Each case assigns a double and asks for the value in the item's canonical type.
            Func<VarEnum, double, object> convert = (type, value) =>
            {
                OPCItem item = Item(type);
                item.DoubleValue = value;
                return item.GetVariantValue();
            };
            // 2.5 becomes short 2 and 3.5 becomes int 4 (half to even); NaN is nonzero and so
            // true; 300 throws OverflowException instead of wrapping into a byte.
            Assert.Equal((short)2, convert(VarEnum.VT_I2, 2.5));
            Assert.Equal(4, convert(VarEnum.VT_I4, 3.5));
            Assert.Equal(1.5f, convert(VarEnum.VT_R4, 1.5));
            Assert.Equal(true, convert(VarEnum.VT_BOOL, double.NaN));
            Assert.Equal(false, convert(VarEnum.VT_BOOL, 0));
            Assert.Equal("1.5", convert(VarEnum.VT_BSTR, 1.5));
            Assert.Throws<OverflowException>(() => convert(VarEnum.VT_UI1, 300));
        }

        [Fact]
        public void ReadValuesBecomeNumbers()
        {
            // Read values become doubles: true gives 1, ushort 65535 keeps its full value with no
            // sign wrap, a date gives NaN, and decimal 12.5 gives 12.5.
            OPCItem item = Item(VarEnum.VT_BOOL);
            item.SetVariantValue(true);
            Assert.Equal(1, item.DoubleValue);
            item = Item(VarEnum.VT_UI2);
            item.SetVariantValue((ushort)65535);
            Assert.Equal(65535, item.DoubleValue);
            item = Item(VarEnum.VT_DATE);
            item.SetVariantValue(DateTime.Now);
            Assert.True(double.IsNaN(item.DoubleValue));
            item = Item(VarEnum.VT_CY);
            item.SetVariantValue(12.5m);
            Assert.Equal(12.5, item.DoubleValue);
            // A boxed short handed to a VT_I4 item is expected to throw InvalidCastException
            // instead of being widened.
            Assert.Throws<InvalidCastException>(() => Item(VarEnum.VT_I4).SetVariantValue((short)1));
        }

        /// <summary>
        /// An item whose server handle the server does not know: its error must reach that item only.
        /// </summary>
        [Fact]
        public void ServerErrorsMapBackToTheirItems()
        {
            // Trace: "Stale" is inserted straight into the item table with server handle 999,
            // which StandInServer never issued, between two real items.
            OPCGroup group = new OPCServer("localhost", ProgId).AddGroup("G");
            group.AddItems(new[] { "Plant.Temperature" });
            group.items.Add("Stale", new OPCItem("Stale", new OPCITEMRESULT { hServer = 999, vtCanonicalDataType = (short)VarEnum.VT_R8 }));
            group.AddItems(new[] { "Plant.Counter" });

            // The messages line up with the names passed in: "Unknown" is not in the group and is
            // refused before the server is called, the server's invalid-handle error reaches
            // "Stale" only, and both real items succeed.
            string[] messages = group.WriteValue(new[] { "Plant.Temperature", "Unknown", "Stale", "Plant.Counter" }, new[] { 1.0, 2, 3, 4 });
            Assert.Equal(new[] { null, "Item not found in group" }, new[] { messages[0], messages[1] });
            Assert.NotNull(messages[2]);
            Assert.Null(messages[3]);
            // A call whose names are all outside the group still returns one message per name.
            Assert.Equal(new[] { "Item not found in group" }, group.WriteValue(new[] { "Unknown" }, new[] { 1.0 }));

            // Items come back in insertion order (Temperature, Stale, Counter), so only the middle
            // one carries a read error and the last reads the 4 written to it.
            OPCItem[] items = group.ReadValues();
            Assert.Equal(new[] { null, "", null }, Array.ConvertAll(items, item => item.ReadError == null ? null : ""));
            Assert.Equal(4, items[2].DoubleValue);

            // A success code other than S_OK is no error.
            OPCGroup clamped = new OPCServer("localhost", ProgId).AddGroup("C");
            clamped.AddItems(new[] { "Plant.Temperature" });
            // Replacing grpObj sends the group's reads and writes to ClampingGroup while the items
            // keep their real handles.
            clamped.grpObj = new ClampingGroup();
            Assert.Equal(new string[] { null }, clamped.WriteValue(new[] { "Plant.Temperature" }, new[] { 150.0 }));
            OPCItem read = clamped.ReadValues()[0];
            Assert.Equal((null, 100.0), (read.ReadError, read.DoubleValue));
        }

        /// <summary>
        /// A server group that answers every item with OPC_S_CLAMP, a success code, as a server does
        /// for a value it clamped to the item's range; it reads 100.
        /// </summary>
        class ClampingGroup : IOPCSyncIO
        {
            /// <summary>
            /// The high bit is clear, so as an HRESULT this is a success code, unlike
            /// StandInServer's OPC_E_ constants.
            /// </summary>
            const int OPC_S_CLAMP = 0x0004000E;

            public void Read(OPCDATASOURCE dwSource, int dwCount, int[] phServer, out IntPtr ppItemValues, out IntPtr ppErrors)
            {
                int size = Marshal.SizeOf(typeof(OPCITEMSTATE));
                ppItemValues = Marshal.AllocCoTaskMem(dwCount * size);
                for (int i = 0; i < dwCount; i++)
                {
                    // Every slot holds 100.0 whatever handle was asked for.
                    Marshal.StructureToPtr(new OPCITEMSTATE { wQuality = 0x56, vDataValue = 100.0 }, IntPtr.Add(ppItemValues, i * size), false);
                }
                // The error buffer is built by Write, which ignores its values argument, so null
                // is passed.
                Write(dwCount, phServer, null, out ppErrors);
            }

            public void Write(int dwCount, int[] phServer, object[] pItemValues, out IntPtr ppErrors)
            {
                int[] errors = new int[dwCount];
                for (int i = 0; i < dwCount; i++)
                {
                    errors[i] = OPC_S_CLAMP;
                }
                // Allocated with AllocCoTaskMem, the same way StandInServer.ToCoTaskMem builds its
                // error buffers.
                ppErrors = Marshal.AllocCoTaskMem(dwCount * sizeof(int));
                Marshal.Copy(errors, 0, ppErrors, dwCount);
            }
        }

        [Fact]
        public void RemoveGroupForgetsTheGroup()
        {
            OPCServer server = new OPCServer("localhost", ProgId);
            server.AddGroup("G");
            server.RemoveGroup("G");
            Assert.False(server.ContainsGroup("G"));
        }
    }
}
