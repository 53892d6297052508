// Stand-in for an OPC DA server. A real one is a COM server that drives devices; this one keeps a
// small fixed address space in memory, so that OPCNETLink can run where there is no COM.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using OpcRcw.Da;

namespace OpcStandIn
{
    /// <summary>
    /// The server: its address space and its groups. Found by OPCServer through its ProgId or Guid.
    /// </summary>
    [ProgId("OpcStandIn.Server.1")]
    [Guid("ba56524f-0de7-4913-b730-7371bce52270")]
    public class StandInServer : IOPCServer
    {
        public const int OPC_E_INVALIDHANDLE = unchecked((int)0xC0040001);
        public const int OPC_E_UNKNOWNITEMID = unchecked((int)0xC0040007);
        public const short OPC_QUALITY_GOOD = 0xC0;

        /// <summary>
        /// Item ID to value; the type of each starting value is the item's canonical type.
        /// </summary>
        internal Dictionary<string, object> values = new Dictionary<string, object>
        {
            { "Plant.Temperature", 0.0 },
            { "Plant.Pressure", 0.0f },
            { "Plant.Counter", 0 },
            { "Plant.Setpoint", (short)0 },
            { "Plant.Level", (byte)0 },
            { "Plant.Running", false },
        };
        internal Dictionary<string, long> timeStamps = new Dictionary<string, long>();
        internal int nextItemHandle = 1;
        private int nextGroupHandle = 1;
        private Dictionary<int, StandInGroup> groups = new Dictionary<int, StandInGroup>();

        public StandInServer()
        {
            foreach (string id in values.Keys)
            {
                timeStamps[id] = DateTime.Now.ToFileTime();
            }
        }

        public void AddGroup(string szName, int bActive, int dwRequestedUpdateRate, int hClientGroup,
            IntPtr pTimeBias, IntPtr pPercentDeadBand, int dwLCID,
            out int phServerGroup, out int pRevisedUpdateRate, ref Guid riid,
            out object ppUnk)
        {
            phServerGroup = nextGroupHandle++;
            pRevisedUpdateRate = dwRequestedUpdateRate;
            groups[phServerGroup] = new StandInGroup(this);
            ppUnk = groups[phServerGroup];
        }

        public void RemoveGroup(int hServerGroup, int bForce)
        {
            groups.Remove(hServerGroup);
        }

        /// <summary>
        /// Copies the HRESULTs into a buffer that the caller frees with Marshal.FreeCoTaskMem.
        /// </summary>
        internal static IntPtr ToCoTaskMem(int[] errors)
        {
            IntPtr pErrors = Marshal.AllocCoTaskMem(errors.Length * sizeof(int));
            Marshal.Copy(errors, 0, pErrors, errors.Length);
            return pErrors;
        }
    }

    /// <summary>
    /// A group: the server handles of the items added to it, mapped to their item IDs.
    /// </summary>
    public class StandInGroup : IOPCItemMgt, IOPCSyncIO
    {
        private StandInServer server;
        private Dictionary<int, string> itemIds = new Dictionary<int, string>();

        public StandInGroup(StandInServer server)
        {
            this.server = server;
        }

        public void AddItems(int dwCount, OPCITEMDEF[] pItemArray, out IntPtr ppAddResults, out IntPtr ppErrors)
        {
            int size = Marshal.SizeOf(typeof(OPCITEMRESULT));
            int[] errors = new int[dwCount];
            ppAddResults = Marshal.AllocCoTaskMem(dwCount * size);
            for (int i = 0; i < dwCount; i++)
            {
                // An unknown ID still takes its slot, left empty.
                OPCITEMRESULT result = new OPCITEMRESULT();
                object value;
                if (server.values.TryGetValue(pItemArray[i].szItemID, out value))
                {
                    result.hServer = server.nextItemHandle++;
                    result.vtCanonicalDataType = (short)CanonicalType(value);
                    itemIds[result.hServer] = pItemArray[i].szItemID;
                }
                else
                {
                    errors[i] = StandInServer.OPC_E_UNKNOWNITEMID;
                }
                Marshal.StructureToPtr(result, IntPtr.Add(ppAddResults, i * size), false);
            }
            ppErrors = StandInServer.ToCoTaskMem(errors);
        }

        public void Read(OPCDATASOURCE dwSource, int dwCount, int[] phServer, out IntPtr ppItemValues, out IntPtr ppErrors)
        {
            int size = Marshal.SizeOf(typeof(OPCITEMSTATE));
            int[] errors = new int[dwCount];
            ppItemValues = Marshal.AllocCoTaskMem(dwCount * size);
            for (int i = 0; i < dwCount; i++)
            {
                OPCITEMSTATE state = new OPCITEMSTATE();
                string id;
                if (itemIds.TryGetValue(phServer[i], out id))
                {
                    long timeStamp = server.timeStamps[id];
                    state.ftTimeStamp.dwLowDateTime = (int)timeStamp;
                    state.ftTimeStamp.dwHighDateTime = (int)(timeStamp >> 32);
                    state.wQuality = StandInServer.OPC_QUALITY_GOOD;
                    state.vDataValue = server.values[id];
                }
                else
                {
                    errors[i] = StandInServer.OPC_E_INVALIDHANDLE;
                }
                Marshal.StructureToPtr(state, IntPtr.Add(ppItemValues, i * size), false);
            }
            ppErrors = StandInServer.ToCoTaskMem(errors);
        }

        public void Write(int dwCount, int[] phServer, object[] pItemValues, out IntPtr ppErrors)
        {
            int[] errors = new int[dwCount];
            for (int i = 0; i < dwCount; i++)
            {
                string id;
                if (itemIds.TryGetValue(phServer[i], out id))
                {
                    // Stored in the item's canonical type, as a server coerces what it is sent.
                    server.values[id] = Convert.ChangeType(pItemValues[i], server.values[id].GetType());
                    server.timeStamps[id] = DateTime.Now.ToFileTime();
                }
                else
                {
                    errors[i] = StandInServer.OPC_E_INVALIDHANDLE;
                }
            }
            ppErrors = StandInServer.ToCoTaskMem(errors);
        }

        private static VarEnum CanonicalType(object value)
        {
            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.Double:
                    return VarEnum.VT_R8;
                case TypeCode.Single:
                    return VarEnum.VT_R4;
                case TypeCode.Int32:
                    return VarEnum.VT_I4;
                case TypeCode.Int16:
                    return VarEnum.VT_I2;
                case TypeCode.Byte:
                    return VarEnum.VT_UI1;
                default:
                    return VarEnum.VT_BOOL;
            }
        }
    }
}
