// Stand-in for WMI (System.Management), which Mono does not implement. It answers the two queries
// that QuateBex makes from /proc, with only the members that QuateBex calls, each value boxed in the
// type WMI gives it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace System.Management
{
    /// <summary>
    /// A WMI object: its properties by name.
    /// </summary>
    public class ManagementBaseObject
    {
        internal Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }
    }

    /// <summary>
    /// A Win32_Process or Win32_PerfFormattedData_PerfProc_Process instance.
    /// </summary>
    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementBaseObject owner;

        /// <summary>
        /// Answers GetOwner, the one method asked for: User and Domain of the process.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            return owner;
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        internal List<ManagementObject> objects = new List<ManagementObject>();

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    /// <summary>
    /// Runs "SELECT * FROM Win32_Process" or "SELECT * FROM Win32_PerfFormattedData_PerfProc_Process"
    /// over the processes in /proc.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        /// <summary>
        /// USER_HZ, the unit of the times in /proc/PID/stat: 100 on Linux.
        /// </summary>
        private const double ClockTicksPerSecond = 100;

        private string className;

        public ManagementObjectSearcher(string queryString)
        {
            // The class is the last word of the query.
            className = queryString.Substring(queryString.LastIndexOf(' ') + 1);
        }

        public ManagementObjectCollection Get()
        {
            ManagementObjectCollection collection = new ManagementObjectCollection();
            DateTime bootTime = DateTime.Now;
            foreach (string line in File.ReadAllLines("/proc/stat"))
            {
                if (line.StartsWith("btime "))
                    bootTime = DateTimeOffset.FromUnixTimeSeconds(long.Parse(line.Substring(6))).LocalDateTime;
            }
            double upTime = double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], CultureInfo.InvariantCulture);
            Dictionary<string, string> userNames = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines("/etc/passwd"))
            {
                string[] fields = line.Split(':');
                if (fields.Length > 2)
                    userNames[fields[2]] = fields[0];
            }

            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                uint pid;
                if (!uint.TryParse(Path.GetFileName(dir), out pid))
                    continue;
                try
                {
                    // The fields after the name in parentheses, from the state (field 3) on.
                    string stat = File.ReadAllText(dir + "/stat");
                    string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                    double startTime = double.Parse(fields[19]) / ClockTicksPerSecond;
                    ManagementObject obj = new ManagementObject();
                    if (className == "Win32_Process")
                    {
                        obj.properties["Name"] = File.ReadAllText(dir + "/comm").TrimEnd('\n') + ".exe";
                        obj.properties["ProcessId"] = pid;
                        obj.properties["WorkingSetSize"] = ulong.Parse(fields[21]) * (ulong)Environment.SystemPageSize;
                        obj.properties["CommandLine"] = File.ReadAllText(dir + "/cmdline").TrimEnd('\0').Replace('\0', ' ');
                        obj.properties["CreationDate"] = ManagementDateTimeConverter.ToDmtfDateTime(bootTime.AddSeconds(startTime));
                        string uid = "";
                        foreach (string line in File.ReadAllLines(dir + "/status"))
                        {
                            if (line.StartsWith("Uid:"))
                                uid = line.Split('\t')[1];
                        }
                        obj.owner = new ManagementBaseObject();
                        obj.owner.properties["User"] = userNames.ContainsKey(uid) ? userNames[uid] : uid;
                        obj.owner.properties["Domain"] = Environment.MachineName;
                    }
                    else
                    {
                        // CPU time used as a share of the time since the process started.
                        double cpuTime = (double.Parse(fields[11]) + double.Parse(fields[12])) / ClockTicksPerSecond;
                        obj.properties["IDProcess"] = pid;
                        obj.properties["PercentProcessorTime"] = (ulong)(100 * cpuTime / Math.Max(upTime - startTime, 0.01));
                    }
                    collection.objects.Add(obj);
                }
                catch (IOException)
                {
                    // The process ended while it was being read.
                }
            }
            return collection;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Converts between DateTime and WMI's DMTF date-time strings, yyyyMMddHHmmss.ffffff+UUU, where
    /// UUU is the offset from UTC in minutes.
    /// </summary>
    public static class ManagementDateTimeConverter
    {
        public static DateTime ToDateTime(string dmtfDate)
        {
            DateTime time = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            int offset = int.Parse(dmtfDate.Substring(21), CultureInfo.InvariantCulture);
            return DateTime.SpecifyKind(time.AddMinutes(-offset), DateTimeKind.Utc).ToLocalTime();
        }

        internal static string ToDmtfDateTime(DateTime date)
        {
            int offset = (int)TimeZoneInfo.Local.GetUtcOffset(date).TotalMinutes;
            return date.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + (offset < 0 ? "-" : "+")
                + Math.Abs(offset).ToString("000");
        }
    }
}
