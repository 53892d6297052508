/*
 * Starts four processes named java from a shell script, calls MainForm's private LoadProcessList
 * through reflection and reads the List of ProcessInfo bound to its grid. It checks, per process,
 * the application label taken from the last argument, the type label taken from the main class,
 * the zombie flag on the older of two identical runs, the owner, the start time and the memory. It
 * then checks the row colour that cell formatting applies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using QuateBex;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs MainForm's own LoadProcessList over processes named java (needs a display: xvfb-run).
    /// </summary>
    public class QuateBexTests
    {
        /// <summary>
        /// Starts a script named java, which Linux names by the script's file name; it waits on its
        /// standard input until it is killed.
        /// </summary>
        static Process StartJava(string dir, string arguments)
        {
            // Redirecting standard input gives the script a pipe the test never writes to, so its
            // read blocks.
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(dir, "java"), arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
            };
            Process process = Process.Start(start);
            // The pause gives the new process time to appear in /proc with its name and command
            // line before the list is loaded.
            System.Threading.Thread.Sleep(300);
            return process;
        }

        [Fact]
        public void ListsJavaProcessesByTypeAndFlagsTheOlderDuplicate()
        {
            string dir = Path.Combine(Path.GetTempPath(), "quatebex" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "java"), "#!/bin/sh\nread line\n");
            // The script must be executable to be started directly.
            Process.Start("chmod", "+x " + Path.Combine(dir, "java")).WaitForExit();
            List<Process> processes = new List<Process>();
            try
            {
                // Two identical command lines: this one starts first, so it is the older duplicate
                // that is expected to be flagged.
                processes.Add(StartJava(dir, @"-cp app.jar com.brareto.rtengine.GAppEngine 'C:\apps\plant.cfg'"));
                processes.Add(StartJava(dir, @"-cp app.jar com.brareto.rtengine.GAppEngine 'C:\apps\plant.cfg'"));
                processes.Add(StartJava(dir, @"-cp app.jar com.brareto.datalinks.DataLinkApplication 'C:\links\plc.lnk'"));
                // With no file argument this process is expected to have no application label.
                processes.Add(StartJava(dir, "-cp app.jar com.brareto.memdb.server.Main"));

                using (MainForm form = new MainForm())
                {
                    // Showing the form creates the grid, so binding the list produces the rows
                    // indexed below.
                    form.Show();
                    typeof(MainForm).GetMethod("LoadProcessList", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
                    DataGridView grid = (DataGridView)typeof(MainForm).GetField("dataGridView", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                    List<ProcessInfo> list = (List<ProcessInfo>)grid.DataSource;
                    // The bound list holds every process on the machine, so rows are found by
                    // process ID.
                    Func<Process, ProcessInfo> row = process => list.Find(info => info.ProcessId == process.Id);

                    Assert.Equal(new[] { "plant.cfg (Zombie)", "plant.cfg", "plc.lnk", null },
                        processes.ConvertAll(process => row(process).AppInfo));
                    Assert.Equal(new[] { "Application", "Application", "Data Link", "Griffin Database Service" },
                        processes.ConvertAll(process => row(process).ProcessTypeString));
                    Assert.True(row(processes[0]).Zombie);
                    Assert.Equal(Environment.MachineName + "\\" + Environment.UserName, row(processes[0]).User);
                    Assert.InRange(row(processes[3]).StartTime, DateTime.Now.AddMinutes(-1), DateTime.Now);
                    Assert.True(row(processes[3]).MemoryUsageKB > 0);

                    // Formatting a cell colours the zombie's row.
                    int zombie = list.IndexOf(row(processes[0]));
                    // Reading FormattedValue runs the grid's cell formatting, which sets the row
                    // colour checked next; the newer duplicate keeps its default colour.
                    Assert.NotNull(grid.Rows[zombie].Cells[0].FormattedValue);
                    Assert.Equal(System.Drawing.Color.LightSalmon, grid.Rows[zombie].DefaultCellStyle.BackColor);
                    Assert.NotEqual(System.Drawing.Color.LightSalmon, grid.Rows[list.IndexOf(row(processes[1]))].DefaultCellStyle.BackColor);
                }
            }
            finally
            {
                // Killing the scripts ends their blocked reads before the temporary directory is
                // removed.
                processes.ForEach(process => process.Kill());
                Directory.Delete(dir, true);
            }
        }
    }
}
