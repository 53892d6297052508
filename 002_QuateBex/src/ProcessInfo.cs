/*
 * Carries one row of the Java process grid: the figures LoadProcessList reads from WMI, the kind
 * of process and application it found, a zombie flag, and read-only strings the grid columns bind
 * to.
 */
using System;

namespace QuateBex
{
    public enum ProcessType { Gapp, Link, GeneticTrainer, GUI, GriffinDB, ServiceManager };

    public class ProcessInfo: IComparable<ProcessInfo>
    {
        public uint ProcessId { get; set; }
        public ProcessType ProcessType { get; set; }
        /// <summary>
        /// Display label bound to the Process Type column; the empty default only comes from a
        /// value outside the enum.
        /// </summary>
        public string ProcessTypeString
        {
            get
            {
                switch(ProcessType)
                {
                    case ProcessType.Gapp:
                        return "Application";
                    case ProcessType.Link:
                        return "Data Link";
                    case ProcessType.GeneticTrainer:
                        return "Genetic Trainer";
                    case ProcessType.GUI:
                        return "User Interface";
                    case ProcessType.GriffinDB:
                        return "Griffin Database Service";
                    case ProcessType.ServiceManager:
                        return "Griffin Service Manager";
                    default:
                        return "";
                }
            }

        }
        public DateTime StartTime { get; set; }
        public string StartTimeString
        {
            // Sortable 24-hour format, shown in the Start Time column.
            get { return StartTime.ToString("yyyy-MM-dd HH:mm:ss"); }
        }
        public string User { get; set; }
        public string AppInfo { get; set; }
        public string CommandLine { get; set; }
        public bool Zombie { get; set; }

        public ulong MemoryUsageKB { get; set; }
        public ulong CpuUsagePercent { get; set; }

        /// <summary>
        /// Compares other to this, reversing the usual order, so List.Sort puts the latest start
        /// time first.
        /// </summary>
        public int CompareTo(ProcessInfo other)
        {
            return other.StartTime.CompareTo(this.StartTime);
        }
    }

}
