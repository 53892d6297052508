/*
 * Holds one OPC item's definition together with its last value, quality and error text, and
 * converts that value between a double and the COM variant type the server reported as canonical
 * for the item. The constructor copies the name, the server handle and the canonical type from the
 * server's add result. ValueType then selects the conversion in both directions. Read results come
 * in through SetVariantValue, while a write stores a double in DoubleValue and then calls
 * GetVariantValue to get the typed value that is sent.
 */
using System;
using OpcRcw.Da;

namespace OPCNETLink
{
    public class OPCItem
    {
        /// <summary>
        /// ClientId, Name, ValueType and Active read and write members of this one struct, so they
        /// all share its state.
        /// </summary>
        public OPCITEMDEF itemDef;
        /// <summary>
        /// The server's handle for the item, which OPCGroup passes to its read and write calls.
        /// </summary>
        public int serverId;

        /// <summary>
        /// Only hServer and vtCanonicalDataType are taken from the result. The client handle starts
        /// at 0 and the item starts active.
        /// </summary>
        public OPCItem(string name, OPCITEMRESULT result)
        {
            itemDef.szItemID = name;
            itemDef.szAccessPath = "";
            itemDef.bActive = 1;
            itemDef.hClient = 0;
            itemDef.dwBlobSize = 0;
            itemDef.pBlob = IntPtr.Zero;
            // The canonical type becomes the requested type, and it decides both conversions
            // below.
            itemDef.vtRequestedDataType = result.vtCanonicalDataType;
            serverId = result.hServer;
        }

        public int ClientId
        {
            get
            {
                return itemDef.hClient;
            }
            set
            {
                itemDef.hClient = value;
            }
        }
        public string Name
        {
            get
            {
                return itemDef.szItemID;
            }
            set
            {
                itemDef.szItemID = value;
            }
        }
        /// <summary>
        /// The setter narrows the VarEnum to Int16 because vtRequestedDataType is stored as a
        /// 16-bit value.
        /// </summary>
        public System.Runtime.InteropServices.VarEnum ValueType
        {
            get
            {
                return (System.Runtime.InteropServices.VarEnum)itemDef.vtRequestedDataType;
            }
            set
            {
                itemDef.vtRequestedDataType = (System.Int16)value;
            }
        }
        public int Active
        {
            get
            {
                return itemDef.bActive;
            }
            set
            {
                itemDef.bActive = value;
            }
        }

        /// <summary>
        /// A null ReadError means the last read succeeded; ReadValues clears it to null on every
        /// good read.
        /// </summary>
        private string readError;
        public string ReadError
        {
            get { return readError; }
            set { readError = value; }
        }

        private string writeError;

        public string WriteError
        {
            get { return writeError; }
            set { writeError = value; }
        }

        /// <summary>
        /// Holds the last value read, or the value about to be written, always as a double whatever
        /// the item's type.
        /// </summary>
        private double doubleValue;

        public double DoubleValue
        {
            get { return doubleValue; }
            set { doubleValue = value; }
        }

        /// <summary>
        /// The quality word from the last good read; OPCNetLink.QualityString grades it for
        /// display.
        /// </summary>
        private short itemQuality;

        public short ItemQuality
        {
            get { return itemQuality; }
            set { itemQuality = value; }
        }

        /// <summary>
        /// Unboxing needs the boxed value to have exactly the CLR type that ValueType maps to. For
        /// example, a boxed short on a VT_I4 item throws InvalidCastException here.
        /// </summary>
        public void SetVariantValue(object value)
        {
            DoubleValue = VariantToDouble(value);
        }

        public object GetVariantValue()
        {
            return DoubleToVariant(DoubleValue);
        }

        /// <summary>
        /// Each numeric case unboxes to the matching CLR type and then widens to double, so a VT_I2
        /// holding -5 gives -5.0 and VT_BOOL gives 1 or 0. VT_UI8 and VT_I8 values above 2^53 lose
        /// precision. Non-numeric and unlisted types give NaN.
        /// </summary>
        private double VariantToDouble(object ItemValue)
        {

            switch (ValueType)
            {
                case System.Runtime.InteropServices.VarEnum.VT_I1:
                    return (sbyte)ItemValue;
                case System.Runtime.InteropServices.VarEnum.VT_I2:
                    return (Int16)ItemValue;
                case System.Runtime.InteropServices.VarEnum.VT_I4:
                case System.Runtime.InteropServices.VarEnum.VT_ERROR:
                case System.Runtime.InteropServices.VarEnum.VT_INT:
                case System.Runtime.InteropServices.VarEnum.VT_HRESULT:
                    return (Int32)ItemValue;
                case System.Runtime.InteropServices.VarEnum.VT_I8:
                    return (Int64)ItemValue;
                case System.Runtime.InteropServices.VarEnum.VT_R4:
                    return (float)ItemValue;
                case System.Runtime.InteropServices.VarEnum.VT_R8:
                    return (double)ItemValue;
                case System.Runtime.InteropServices.VarEnum.VT_CY:
                case System.Runtime.InteropServices.VarEnum.VT_DECIMAL:
                    // COM interop boxes currency as decimal too.
                    return decimal.ToDouble((decimal)ItemValue);
                case System.Runtime.InteropServices.VarEnum.VT_BOOL:
                    return ((bool)ItemValue) ? 1 : 0;
                case System.Runtime.InteropServices.VarEnum.VT_UI1:
                    return (byte)ItemValue;
                case System.Runtime.InteropServices.VarEnum.VT_UI2:
                    return (UInt16)ItemValue;
                case System.Runtime.InteropServices.VarEnum.VT_UI4:
                    return (UInt32)ItemValue;
                case System.Runtime.InteropServices.VarEnum.VT_UI8:
                    return (UInt64)ItemValue;
                case System.Runtime.InteropServices.VarEnum.VT_DATE:
                case System.Runtime.InteropServices.VarEnum.VT_BSTR:
                case System.Runtime.InteropServices.VarEnum.VT_DISPATCH:
                case System.Runtime.InteropServices.VarEnum.VT_VARIANT:
                case System.Runtime.InteropServices.VarEnum.VT_UNKNOWN:
                case System.Runtime.InteropServices.VarEnum.VT_UINT:
                case System.Runtime.InteropServices.VarEnum.VT_VOID:
                case System.Runtime.InteropServices.VarEnum.VT_PTR:
                case System.Runtime.InteropServices.VarEnum.VT_SAFEARRAY:
                case System.Runtime.InteropServices.VarEnum.VT_CARRAY:
                case System.Runtime.InteropServices.VarEnum.VT_USERDEFINED:
                case System.Runtime.InteropServices.VarEnum.VT_LPSTR:
                case System.Runtime.InteropServices.VarEnum.VT_LPWSTR:
                case System.Runtime.InteropServices.VarEnum.VT_FILETIME:
                case System.Runtime.InteropServices.VarEnum.VT_CLSID:
                    return Double.NaN;
            }
            // Any type not listed in the switch also gives NaN.
            return Double.NaN;
        }

        /// <summary>
        /// The Convert calls round to the nearest integer with ties to even, so 2.5 becomes 2 and
        /// 3.5 becomes 4. They throw OverflowException when the value is out of range or NaN; for
        /// example, 300 on a VT_UI1 item throws. WriteValue catches this exception and reports it
        /// for that item.
        /// </summary>
        private object DoubleToVariant(double value)
        {
            switch (ValueType)
            {
                case System.Runtime.InteropServices.VarEnum.VT_I1:
                    return Convert.ToSByte(value);
                case System.Runtime.InteropServices.VarEnum.VT_I2:
                    return Convert.ToInt16(value);
                case System.Runtime.InteropServices.VarEnum.VT_I4:
                case System.Runtime.InteropServices.VarEnum.VT_ERROR:
                case System.Runtime.InteropServices.VarEnum.VT_INT:
                case System.Runtime.InteropServices.VarEnum.VT_HRESULT:
                    return Convert.ToInt32(value);
                case System.Runtime.InteropServices.VarEnum.VT_I8:
                    return Convert.ToInt64(value);
                case System.Runtime.InteropServices.VarEnum.VT_R4:
                    return Convert.ToSingle(value);
                case System.Runtime.InteropServices.VarEnum.VT_R8:
                // VT_CY gets the double unchanged, not a decimal.
                case System.Runtime.InteropServices.VarEnum.VT_CY:
                    return value;
                case System.Runtime.InteropServices.VarEnum.VT_DECIMAL:
                    return Convert.ToDecimal(value);
                case System.Runtime.InteropServices.VarEnum.VT_BOOL:
                    // Any nonzero value, including NaN, becomes true.
                    return value != 0;
                case System.Runtime.InteropServices.VarEnum.VT_UI1:
                    return Convert.ToByte(value);
                case System.Runtime.InteropServices.VarEnum.VT_UI2:
                    return Convert.ToUInt16(value);
                case System.Runtime.InteropServices.VarEnum.VT_UI4:
                    return Convert.ToUInt32(value);
                case System.Runtime.InteropServices.VarEnum.VT_UI8:
                    return Convert.ToUInt64(value);
                case System.Runtime.InteropServices.VarEnum.VT_DATE:
                case System.Runtime.InteropServices.VarEnum.VT_BSTR:
                case System.Runtime.InteropServices.VarEnum.VT_DISPATCH:
                case System.Runtime.InteropServices.VarEnum.VT_VARIANT:
                case System.Runtime.InteropServices.VarEnum.VT_UNKNOWN:
                case System.Runtime.InteropServices.VarEnum.VT_UINT:
                case System.Runtime.InteropServices.VarEnum.VT_VOID:
                case System.Runtime.InteropServices.VarEnum.VT_PTR:
                case System.Runtime.InteropServices.VarEnum.VT_SAFEARRAY:
                case System.Runtime.InteropServices.VarEnum.VT_CARRAY:
                case System.Runtime.InteropServices.VarEnum.VT_USERDEFINED:
                case System.Runtime.InteropServices.VarEnum.VT_LPSTR:
                case System.Runtime.InteropServices.VarEnum.VT_LPWSTR:
                case System.Runtime.InteropServices.VarEnum.VT_FILETIME:
                case System.Runtime.InteropServices.VarEnum.VT_CLSID:
                    // Non-numeric types get the number as text, formatted with the current
                    // culture.
                    return value.ToString();
            }
            return value.ToString();
        }
    }
}
