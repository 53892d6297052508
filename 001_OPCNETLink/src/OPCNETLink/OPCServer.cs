/*
 * Wraps an OPC Data Access server reached through COM interop. OPCServer activates the server,
 * either by ProgID or CLSID on a host, or on Mono by searching the loaded assemblies. It then
 * creates named groups through IOPCServer.AddGroup and keeps them by name. OPCGroup holds the
 * group's COM object, its items by name, and an array of server handles that is rebuilt after each
 * AddItems. ReadValues reads the group cache for those handles, and WriteValue converts doubles to
 * each item's type and writes them synchronously. Arrays the server allocates are copied and then
 * freed with FreeCoTaskMem. AddItems must run before ReadValues, because the handle array starts
 * out null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using OpcRcw.Da;

namespace OPCNETLink
{
    public class OPCGroup
    {
        public string groupName;

        public int clientId;
        public int dwLCID = 0x0407;
        public IntPtr pTimeBias = IntPtr.Zero;
        public int serverId;
        /// <summary>
        /// AddGroup fills this with the rate the server actually granted, which can differ from
        /// updateRate.
        /// </summary>
        public int svrUpdateRate;
        /// <summary>
        /// AddGroup returns this object for IOPCItemMgt; it is later cast to IOPCItemMgt and
        /// IOPCSyncIO.
        /// </summary>
        public object grpObj;

        public int active = 1;
        public int updateRate = 1000;
        public float deadband = 0;

        /// <summary>
        /// The items are keyed by item name. Their enumeration order sets both the order of
        /// itemServerIds and the order of ReadValues results.
        /// </summary>
        public Dictionary<string, OPCItem> items = new Dictionary<string, OPCItem>();

        /// <summary>
        /// Stays null until the first AddItems call.
        /// </summary>
        private int[] itemServerIds = null;

        public OPCGroup(string name)
        {
            groupName = name;
        }

        /// <summary>
        /// Adds items to the group and returns one message per requested name: null on success, the
        /// HRESULT message otherwise. A name already present in items takes the new server handle.
        /// </summary>
        public string[] AddItems(string[] itemNames)
        {
            IntPtr pItemResults = IntPtr.Zero;
            IntPtr pErrors = IntPtr.Zero;

            int numitems = itemNames.Length;
            OPCITEMDEF[] defs = new OPCITEMDEF[numitems];
            for (int i = 0; i < numitems; i++)
            {
                defs[i].szAccessPath = "";
                defs[i].szItemID = itemNames[i];
                defs[i].bActive = 1;
                defs[i].hClient = 0;
                defs[i].dwBlobSize = 0;
                defs[i].pBlob = IntPtr.Zero;
                // A requested type of 0 (VT_EMPTY) asks the server for each item's canonical type,
                // which OPCItem then stores.
                defs[i].vtRequestedDataType = 0;
            }

            ((IOPCItemMgt)grpObj).AddItems(numitems, defs, out pItemResults, out pErrors);

            int[] errors = new int[numitems];
            // The server returns one HRESULT per requested item. They are copied into managed
            // memory before the block is freed.
            System.Runtime.InteropServices.Marshal.Copy(pErrors, errors, 0, numitems);
            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pErrors);

            IntPtr iptr = pItemResults;
            int resultsize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(OPCITEMRESULT));

            string[] returnMsgs = new string[numitems];
            for (int i = 0; i < numitems; i++)
            {
                // A non-negative HRESULT counts as success, so S_FALSE and other success codes add
                // the item.
                if (errors[i] >= 0)
                {
                    OPCITEMRESULT result = (OPCITEMRESULT)System.Runtime.InteropServices.Marshal.PtrToStructure(iptr,
                        typeof(OPCITEMRESULT));
                    items[itemNames[i]] = new OPCItem(itemNames[i], result);
                    returnMsgs[i] = null;
                }
                else
                {
                    returnMsgs[i] = System.Runtime.InteropServices.Marshal.GetExceptionForHR(errors[i]).Message;
                }
                // The pointer advances for failed entries too, because the server returns one
                // result slot per requested item.
                iptr = IntPtr.Add(iptr, resultsize);
            }

            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pItemResults);

            // The array is rebuilt from all items, not only the new ones, in dictionary order.
            // ReadValues relies on that order matching items.Values.
            List<int> serverIds = new List<int>();
            foreach (OPCItem item in items.Values)
            {
                serverIds.Add(item.serverId);
            }
            itemServerIds = serverIds.ToArray();

            return returnMsgs;
        }

        public OPCItem[] ReadValues()
        {
            IntPtr pValues, pErrors;

            int numItems = itemServerIds.Length;

            ((IOPCSyncIO)grpObj).Read(OPCDATASOURCE.OPC_DS_CACHE, numItems, itemServerIds, out pValues, out pErrors);

            int[] errors = new int[numItems];
            System.Runtime.InteropServices.Marshal.Copy(pErrors, errors, 0, numItems);
            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pErrors);

            IntPtr iptr = pValues;
            int resultsize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(OPCITEMSTATE));

            OPCItem[] retValues = new OPCItem[numItems];
            // With no change to items since AddItems, this copy follows the same order as
            // itemServerIds, so retValues[i] pairs with errors[i] and the i-th state.
            items.Values.CopyTo(retValues, 0);

            for (int i = 0; i < numItems; i++)
            {
                // As in AddItems, success codes other than S_OK count as good reads too; a failure
                // leaves the previous value and records the message.
                if (errors[i] >= 0)
                {
                    OPCITEMSTATE result = (OPCITEMSTATE)System.Runtime.InteropServices.Marshal.PtrToStructure(iptr,
                        typeof(OPCITEMSTATE));
                    retValues[i].SetVariantValue(result.vDataValue);
                    retValues[i].ItemQuality = result.wQuality;
                    retValues[i].ReadError = null;
                }
                else
                {
                    retValues[i].ReadError = System.Runtime.InteropServices.Marshal.GetExceptionForHR(errors[i]).Message;
                }
                // Clears the value the server allocated, such as a string, before the block is freed.
                System.Runtime.InteropServices.Marshal.DestroyStructure(iptr, typeof(OPCITEMSTATE));
                iptr = IntPtr.Add(iptr, resultsize);
            }

            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pValues);

            return retValues;
        }

        /// <summary>
        /// Returns one message per requested name, where null means written. Only names that are
        /// found and convert within range are sent. The results are then mapped back to the sent
        /// names in order.
        /// </summary>
        public string[] WriteValue(string[] itemNames, double[] values)
        {
            IntPtr pErrors;

            int numItems = itemNames.Length;

            string[] returnMessages = new string[numItems];
            List<int> serverIds = new List<int>();
            List<object> writeValue = new List<object>();
            for (int i = 0; i < numItems; i++)
            {
                if (items.ContainsKey(itemNames[i]))
                {
                    OPCItem item = items[itemNames[i]];
                    // The value is stored on the item first so GetVariantValue converts it to the
                    // item's canonical type; one out of that type's range is reported, not sent.
                    item.DoubleValue = values[i];
                    try
                    {
                        writeValue.Add(item.GetVariantValue());
                    }
                    catch (OverflowException e)
                    {
                        returnMessages[i] = e.Message;
                        continue;
                    }
                    // The handle is added only after the conversion succeeds, so serverIds and
                    // writeValue stay the same length and in the same order.
                    serverIds.Add(item.serverId);

                    returnMessages[i] = null;
                }
                else
                {
                    returnMessages[i] = "Item not found in group";
                }
            }

            // With nothing to send the server call is skipped, since a zero-length write has
            // nothing to map back.
            if (serverIds.Count < 1)
                return returnMessages;

            ((IOPCSyncIO)grpObj).Write(serverIds.Count, serverIds.ToArray(),
                writeValue.ToArray(),
                out pErrors);

            int[] errors = new int[serverIds.Count];
            System.Runtime.InteropServices.Marshal.Copy(pErrors, errors, 0, serverIds.Count);
            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pErrors);

            // Exactly the sent names still have null messages, so counter follows errors in send
            // order. For example, with A, B and C where B is unknown, errors[0] belongs to A and
            // errors[1] belongs to C.
            int counter = 0;
            for (int i = 0; i < numItems; i++)
            {
                if (returnMessages[i] == null)
                {
                    // Success codes such as a clamped value count as written.
                    if (errors[counter] < 0)
                        returnMessages[i] = System.Runtime.InteropServices.Marshal.GetExceptionForHR(errors[counter]).Message;
                    counter++;
                }
            }
            return returnMessages;
        }
    }

    public class OPCServer
    {
        private IOPCServer opcServer;

        private Dictionary<string, OPCGroup> groups = new Dictionary<string, OPCGroup>();

        /// <summary>
        /// The client handle for the next group. It starts at 0 and increases only after the server
        /// accepts a group.
        /// </summary>
        private int hGroupId = 0;

        public OPCServer(string hostName, string progId)
        {
            // On Mono the class is matched by its ProgIdAttribute and hostName is not used.
            // Elsewhere GetTypeFromProgID throws when the ProgID cannot be resolved, because
            // throwOnError is true.
            Type type = IsMono ? FindServerType(t => Attribute.GetCustomAttribute(t, typeof(ProgIdAttribute)) is ProgIdAttribute p
                && p.Value == progId, progId) : Type.GetTypeFromProgID(progId, hostName, true);
            opcServer = (IOPCServer)Activator.CreateInstance(type);
        }

        public OPCServer(string hostName, Guid clsId)
        {
            // ToString("B") puts the GUID in braces for the error message.
            Type type = IsMono ? FindServerType(t => t.IsDefined(typeof(GuidAttribute), false) && t.GUID == clsId, clsId.ToString("B"))
                : Type.GetTypeFromCLSID(clsId, hostName, true);
            opcServer = (IOPCServer)Activator.CreateInstance(type);
        }

        /// <summary>
        /// Mono is detected by whether the type Mono.Runtime exists.
        /// </summary>
        private static readonly bool IsMono = Type.GetType("Mono.Runtime") != null;

        /// <summary>
        /// Mono has no COM activation, so there the server class is looked up among the loaded
        /// assemblies instead.
        /// </summary>
        private static Type FindServerType(Func<Type, bool> match, string name)
        {
            foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                foreach (Type type in assembly.GetTypes())
                {
                    // The first matching class found in any loaded assembly wins.
                    if (type.IsClass && match(type))
                        return type;
                }
            }
            throw new COMException("No OPC server is registered as " + name);
        }

        public OPCGroup AddGroup(string grpName)
        {
            OPCGroup group = new OPCGroup(grpName);
            group.clientId = hGroupId;
            // riid asks AddGroup to return the group's IOPCItemMgt interface in grpObj.
            Guid riid = typeof(IOPCItemMgt).GUID;
            opcServer.AddGroup(group.groupName, group.active, group.updateRate, group.clientId,
                group.pTimeBias, IntPtr.Zero, group.dwLCID,
                out group.serverId, out group.svrUpdateRate, ref riid,
                out group.grpObj);
            // The dictionary's Add throws on a duplicate name, which is why OPCNetLink checks
            // ContainsGroup before calling this.
            hGroupId++;
            groups.Add(group.groupName, group);
            return group;
        }

        public void RemoveGroup(string grpName)
        {
            OPCGroup group = groups[grpName];
            opcServer.RemoveGroup(group.serverId, 1);
            groups.Remove(grpName);
        }

        public void Close()
        {
            // The groups are removed on the server, but their entries stay in the dictionary.
            foreach (OPCGroup group in groups.Values)
            {
                opcServer.RemoveGroup(group.serverId, 1);
            }
        }

        public bool ContainsGroup(string groupName)
        {
            return groups.ContainsKey(groupName);
        }

        /// <summary>
        /// The getter throws KeyNotFoundException for an unknown name. The setter only replaces the
        /// local entry and makes no server call.
        /// </summary>
        public OPCGroup this[string groupName]
        {
            get
            {
                return groups[groupName];
            }
            set
            {
                groups[groupName] = value;
            }
        }
    }
}
