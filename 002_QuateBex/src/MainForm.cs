/*
 * Shows a self-refreshing grid of the running Java processes, each tagged by the main class found
 * in its command line. A timer calls LoadProcessList, which first reads per-process CPU figures
 * from one WMI query into a dictionary keyed by process ID. It then walks Win32_Process, keeps
 * only java.exe and javaw.exe, and builds a ProcessInfo for each. The list is sorted newest first,
 * older duplicates of the same kind and application are marked as zombies, and the list is bound
 * to the grid, whose CellFormatting handler paints zombie rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Management;
using System.Windows.Forms;

namespace QuateBex
{
    public partial class MainForm : Form
    {
        public MainForm()
        {
            InitializeComponent();
            // Only the designer columns are shown, each bound to a ProcessInfo property through
            // its DataPropertyName; without this the grid would add a column for every public
            // property.
            dataGridView.AutoGenerateColumns = false;

            this.updateTimer = new System.Windows.Forms.Timer();
            // The first tick comes after 100 ms so the grid fills almost at once; the tick handler
            // then raises the interval to 5000 ms for later refreshes.
            this.updateTimer.Interval = 100;
            this.updateTimer.Tick += new System.EventHandler(this.updateTimer_Tick);
            this.updateTimer.Start();
        }

        private void updateTimer_Tick(object sender, EventArgs e)
        {
            // Any exception from WMI or parsing is dropped so the timer keeps ticking; the grid
            // then keeps the list from the last good refresh.
            try
            {
                if (this.updateTimer.Interval < 5000)
                {
                    this.updateTimer.Interval = 5000;
                }
                LoadProcessList();
            }
            catch (Exception)
            {

            }
        }

        private void LoadProcessList()
        {
            List<ProcessInfo> processList = new List<ProcessInfo>();

            // Create a dictionary to store CPU usage for each process ID.
            Dictionary<uint, ulong> processCpuUsage = new Dictionary<uint, ulong>();

            using (ManagementObjectSearcher cpuUsageSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_PerfFormattedData_PerfProc_Process"))
            {
                ManagementObjectCollection cpuUsageCollection = cpuUsageSearcher.Get();

                foreach (ManagementObject cpuUsageObject in cpuUsageCollection)
                {
                    // Assigned through the indexer, so a repeated IDProcess overwrites the earlier
                    // value instead of throwing as Add would.
                    processCpuUsage[(uint)cpuUsageObject["IDProcess"]] = (ulong)cpuUsageObject["PercentProcessorTime"];
                }
            }


            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Process"))
            {
                ManagementObjectCollection collection = searcher.Get();

                foreach (ManagementObject obj in collection)
                {
                    string name = obj["Name"].ToString();
                    // Exact, case-sensitive match: only processes named java.exe or javaw.exe are
                    // listed.
                    if ((name != "java.exe") && (name != "javaw.exe"))
                    {
                        continue;
                    }

                    ManagementBaseObject outParams = obj.InvokeMethod("GetOwner", null, null);

                    // Domain and User are null when the owner can't be had (access denied, or the
                    // process has ended); Convert.ToString gives "" for them.
                    string domain = Convert.ToString(outParams["Domain"]);
                    string user = Convert.ToString(outParams["User"]);

                    ProcessInfo pi = new ProcessInfo();

                    pi.ProcessId = (uint)obj["ProcessId"];
                    // A process missing from the CPU query, such as one started between the two
                    // queries, keeps CpuUsagePercent at 0.
                    if (processCpuUsage.ContainsKey(pi.ProcessId)) 
                    { 
                        pi.CpuUsagePercent = processCpuUsage[pi.ProcessId];
                    }
                    // WorkingSetSize is in bytes and integer division truncates, e.g. 1,049,600
                    // bytes gives 1025 KB.
                    pi.MemoryUsageKB = (ulong)obj["WorkingSetSize"] / 1024;
                    // When the owner is unknown both parts are empty and the column shows just a
                    // backslash.
                    pi.User = domain + "\\" + user;
                    // Null for another account's process when not elevated.
                    pi.CommandLine = Convert.ToString(obj["CommandLine"]);
                    string startTimeStr = obj["CreationDate"].ToString();
                    // CreationDate is a DMTF datetime string; the converter turns it into a local
                    // DateTime used for display and for the sort below.
                    pi.StartTime = ManagementDateTimeConverter.ToDateTime(startTimeStr);

                    // The checks run in order and the first matching main class wins; a java
                    // process matching none keeps the enum default, Gapp, with AppInfo null.
                    if (pi.CommandLine.Contains("com.brareto.memdb.server.Main"))
                    {
                        pi.ProcessType = QuateBex.ProcessType.GriffinDB;
                    }
                    else if (pi.CommandLine.Contains("processmanager.server.Server"))
                    {
                        pi.ProcessType = QuateBex.ProcessType.ServiceManager;
                    }
                    else if (pi.CommandLine.Contains("com.brareto.rtengine.GAppEngine"))
                    {
                        pi.ProcessType = QuateBex.ProcessType.Gapp;
                        // AppInfo is the last space-separated token, then only the part after its
                        // last backslash, e.g. "... GAppEngine C:\apps\demo.cfg" gives
                        // "C:\apps\demo.cfg" and then "demo.cfg". With no space LastIndexOf gives
                        // -1 and the whole command line is kept; a backslash at index 0 is not
                        // stripped.
                        pi.AppInfo = pi.CommandLine.Substring(pi.CommandLine.LastIndexOf(' ') + 1);

                        if (pi.AppInfo.LastIndexOf('\\') > 0)
                        {
                            pi.AppInfo = pi.AppInfo.Substring(pi.AppInfo.LastIndexOf('\\') + 1);
                        }
                    }
                    else if (pi.CommandLine.Contains("com.brareto.datalinks.DataLinkApplication"))
                    {
                        // Same last-token and file-name extraction as for Gapp.
                        pi.ProcessType = QuateBex.ProcessType.Link;
                        pi.AppInfo = pi.CommandLine.Substring(pi.CommandLine.LastIndexOf(' ') + 1);

                        if (pi.AppInfo.LastIndexOf('\\') > 0)
                        {
                            pi.AppInfo = pi.AppInfo.Substring(pi.AppInfo.LastIndexOf('\\') + 1);
                        }
                    }
                    else if (pi.CommandLine.Contains("com.brareto.models.genetictrainer.runtime.GeneticTrainerApp"))
                    {
                        // Same last-token and file-name extraction as for Gapp.
                        pi.ProcessType = QuateBex.ProcessType.GeneticTrainer;
                        pi.AppInfo = pi.CommandLine.Substring(pi.CommandLine.LastIndexOf(' ') + 1);

                        if (pi.AppInfo.LastIndexOf('\\') > 0)
                        {
                            pi.AppInfo = pi.AppInfo.Substring(pi.AppInfo.LastIndexOf('\\') + 1);
                        }
                    }
                    else if (pi.CommandLine.Contains("com.brareto.maingui.MainApp"))
                    {
                        // GUI, like GriffinDB and ServiceManager, sets no AppInfo, so it stays
                        // null.
                        pi.ProcessType = QuateBex.ProcessType.GUI;
                    }

                    pi.Zombie = false;

                    processList.Add(pi);
                }
            }

            // ProcessInfo.CompareTo orders by start time descending, so index 0 is the most
            // recently started process; the zombie scan depends on this order.
            processList.Sort();

            int count = processList.Count;
            // Index 0 is skipped because nothing precedes it. An entry is a zombie when a newer
            // entry of the same type has the same AppInfo, so the newest instance stays unmarked
            // and every older copy is flagged. Marked entries get " (Zombie)" appended and stop
            // matching, but later copies still match the unmarked newest one, e.g. three copies of
            // demo.cfg at indexes 0, 1 and 2 mark 1 and 2.
            for (int i = 1; i < count; i++)
            {
                // Database, service manager and GUI processes are never flagged, however many run.
                if (processList[i].ProcessType != QuateBex.ProcessType.GriffinDB && processList[i].ProcessType != QuateBex.ProcessType.ServiceManager &&
                    processList[i].ProcessType != QuateBex.ProcessType.GUI)
                {
                    for (int j = 0; j < i; j++)
                    {
                        if (processList[i].ProcessType == processList[j].ProcessType && processList[i].AppInfo == processList[j].AppInfo)
                        {
                            processList[i].Zombie = true;
                            processList[i].AppInfo += " (Zombie)";
                            break;
                        }
                    }
                }
            }


            // A new list is bound on every refresh, replacing all previous rows.
            dataGridView.DataSource = processList;
        }

        private void dataGridView_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Before the first load DataSource is null, but the grid then has no rows
            // (AllowUserToAddRows is false), so the loop never indexes the list. Row i is taken to
            // show list[i].
            List<ProcessInfo> list = (List<ProcessInfo>)dataGridView.DataSource;

            // Runs for each formatted cell and repaints every zombie row; other rows keep their
            // default background.
            for (int i = 0; i < dataGridView.Rows.Count; i++)
            {
                if (list[i].Zombie)
                {
                    dataGridView.Rows[i].DefaultCellStyle.BackColor = System.Drawing.Color.LightSalmon;
                }
            }
        }


        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.dataGridView = new System.Windows.Forms.DataGridView();
            this.ProcessId = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.StartTime = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.CPUUsage = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.MemoryKB = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ProcessType = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.User = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.AppName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView)).BeginInit();
            this.SuspendLayout();
            // 
            // dataGridView
            // 
            this.dataGridView.AllowUserToAddRows = false;
            this.dataGridView.AllowUserToDeleteRows = false;
            this.dataGridView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.ProcessId,
            this.StartTime,
            this.CPUUsage,
            this.MemoryKB,
            this.ProcessType,
            this.User,
            this.AppName});
            this.dataGridView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridView.Location = new System.Drawing.Point(0, 0);
            this.dataGridView.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.dataGridView.Name = "dataGridView";
            this.dataGridView.ReadOnly = true;
            this.dataGridView.Size = new System.Drawing.Size(1309, 698);
            this.dataGridView.TabIndex = 0;
            this.dataGridView.CellFormatting += new System.Windows.Forms.DataGridViewCellFormattingEventHandler(this.dataGridView_CellFormatting);
            // 
            // ProcessId
            // 
            this.ProcessId.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            this.ProcessId.DataPropertyName = "ProcessId";
            this.ProcessId.HeaderText = "Process ID";
            this.ProcessId.Name = "ProcessId";
            this.ProcessId.ReadOnly = true;
            this.ProcessId.ToolTipText = "Process ID";
            this.ProcessId.Width = 97;
            // 
            // StartTime
            // 
            this.StartTime.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            this.StartTime.DataPropertyName = "StartTimeString";
            this.StartTime.HeaderText = "Start Time";
            this.StartTime.Name = "StartTime";
            this.StartTime.ReadOnly = true;
            this.StartTime.Width = 94;
            // 
            // CPUUsage
            // 
            this.CPUUsage.DataPropertyName = "CPUUsagePercent";
            this.CPUUsage.HeaderText = "CPU Usage %";
            this.CPUUsage.Name = "CPUUsage";
            this.CPUUsage.ReadOnly = true;
            // 
            // MemoryKB
            // 
            this.MemoryKB.DataPropertyName = "MemoryUsageKB";
            this.MemoryKB.HeaderText = "Memory Usage (KB)";
            this.MemoryKB.Name = "MemoryKB";
            this.MemoryKB.ReadOnly = true;
            // 
            // ProcessType
            // 
            this.ProcessType.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            this.ProcessType.DataPropertyName = "ProcessTypeString";
            this.ProcessType.HeaderText = "Process Type";
            this.ProcessType.Name = "ProcessType";
            this.ProcessType.ReadOnly = true;
            this.ProcessType.ToolTipText = "Process Type";
            this.ProcessType.Width = 114;
            // 
            // User
            // 
            this.User.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            this.User.DataPropertyName = "User";
            this.User.HeaderText = "User";
            this.User.Name = "User";
            this.User.ReadOnly = true;
            this.User.ToolTipText = "User";
            this.User.Width = 67;
            // 
            // AppName
            // 
            this.AppName.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.AppName.DataPropertyName = "AppInfo";
            this.AppName.HeaderText = "Application / Link";
            this.AppName.Name = "AppName";
            this.AppName.ReadOnly = true;
            this.AppName.ToolTipText = "Application / Link Information";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1309, 698);
            this.Controls.Add(this.dataGridView);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.Name = "MainForm";
            this.Text = "QuateBex";
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView)).EndInit();
            this.ResumeLayout(false);

        }
        
        #endregion

        private System.Windows.Forms.DataGridView dataGridView;
        /// <summary>
        /// Created and started in the constructor rather than in InitializeComponent.
        /// </summary>
        private System.Windows.Forms.Timer updateTimer;
        /// <summary>
        /// These columns bind to ProcessInfo by DataPropertyName; StartTime and ProcessType show
        /// the formatted string properties rather than the raw values.
        /// </summary>
        private System.Windows.Forms.DataGridViewTextBoxColumn ProcessId;
        private System.Windows.Forms.DataGridViewTextBoxColumn StartTime;
        private System.Windows.Forms.DataGridViewTextBoxColumn CPUUsage;
        private System.Windows.Forms.DataGridViewTextBoxColumn MemoryKB;
        private System.Windows.Forms.DataGridViewTextBoxColumn ProcessType;
        private System.Windows.Forms.DataGridViewTextBoxColumn User;
        private System.Windows.Forms.DataGridViewTextBoxColumn AppName;
        private System.ComponentModel.IContainer components;
    }
}
