// Stand-in for the OPC Foundation's interop assembly OpcRcw.Da, which no package registry serves.
// It holds only the types and members that OPCNETLink calls, with the signatures its calls need.
using System;
using System.Runtime.InteropServices;

namespace OpcRcw.Da
{
    /// <summary>
    /// Where a synchronous read takes its values from.
    /// </summary>
    public enum OPCDATASOURCE
    {
        OPC_DS_CACHE = 1
    }

    /// <summary>
    /// One item asked for in IOPCItemMgt.AddItems.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct OPCITEMDEF
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string szAccessPath;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string szItemID;
        public int bActive;
        public int hClient;
        public int dwBlobSize;
        public IntPtr pBlob;
        public short vtRequestedDataType;
    }

    /// <summary>
    /// The server's answer for one added item: its handle and canonical type.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct OPCITEMRESULT
    {
        public int hServer;
        public short vtCanonicalDataType;
    }

    /// <summary>
    /// One value of a synchronous read. The value is marshalled as IUnknown, which round-trips a
    /// boxed value under Mono, where a VARIANT field comes back as a bare object.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct OPCITEMSTATE
    {
        public System.Runtime.InteropServices.ComTypes.FILETIME ftTimeStamp;
        public short wQuality;
        [MarshalAs(UnmanagedType.IUnknown)]
        public object vDataValue;
    }

    public interface IOPCServer
    {
        void AddGroup(string szName, int bActive, int dwRequestedUpdateRate, int hClientGroup,
            IntPtr pTimeBias, IntPtr pPercentDeadBand, int dwLCID,
            out int phServerGroup, out int pRevisedUpdateRate, ref Guid riid,
            out object ppUnk);

        void RemoveGroup(int hServerGroup, int bForce);
    }

    public interface IOPCItemMgt
    {
        /// <summary>
        /// Returns one OPCITEMRESULT and one HRESULT per item, in buffers the caller frees with
        /// Marshal.FreeCoTaskMem.
        /// </summary>
        void AddItems(int dwCount, OPCITEMDEF[] pItemArray, out IntPtr ppAddResults, out IntPtr ppErrors);
    }

    public interface IOPCSyncIO
    {
        void Read(OPCDATASOURCE dwSource, int dwCount, int[] phServer, out IntPtr ppItemValues, out IntPtr ppErrors);

        void Write(int dwCount, int[] phServer, object[] pItemValues, out IntPtr ppErrors);
    }
}
