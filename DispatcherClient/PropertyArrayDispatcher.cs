/*
 * Fills int[] and double[] properties of a target object from DataTable columns found on a window
 * object, then sends each attributed property to the remote end as one framed request over TCP.
 * Init reads PropertyArrayDispatcherAttribute from the target's properties once and caches the
 * table, column indexes and commands for each property. TcpToEngine claims the static busy flag of
 * TcpCommClient, opens the connection and hands TcpToEngineMethod to the client, which runs it on
 * its comm thread under a watchdog. TcpToEngineMethod first refreshes the arrays through
 * TcpToEngineInit, then builds each frame with Request and waits for a reply. UI updates go
 * through the Dispatcher of the control given in DummyControl, which must be set before a transfer
 * starts.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Data;
using System.Windows.Controls;
using System.Threading;
using System.Windows.Threading;
using System.Globalization;

namespace DispatcherClient
{
    public class PropertyArrayDispatcher
    {
        /// <summary>
        /// Frame builder shared by every property sent; its magic words keep their defaults here.
        /// </summary>
        private Request PRequest = new Request();
        /// <summary>
        /// Each dispatcher owns its own connection; only the busy flag, thread list and name
        /// counter of TcpCommClient are shared across instances.
        /// </summary>
        private TcpCommClient PTcpClient = new TcpCommClient();
        private List<PropertyArrayDispatcherCompact> ListOfPropertyDispatcherCompact = new List<PropertyArrayDispatcherCompact>();
        /// <summary>
        /// Used only for its Dispatcher, to run the GUI callbacks synchronously on the UI thread
        /// from the comm thread.
        /// </summary>
        private Control MyDummyControl;
        private CallbackOne MyCallbackStart;
        private CallbackOne MyCallbackEnd;
        private CallbackBreak MyCallbackBreak;
        private CallbackOne MyNextToCall = null;
        private GuiEnabling MyGuiEnabling;
        private InformationLine MyInformationLine;
        /// <summary>
        /// A freshly constructed NumberFormatInfo is culture-independent with '.' as decimal
        /// separator, which the comma-to-dot replacement in TcpToEngineInit relies on.
        /// </summary>
        private NumberFormatInfo TheNumberFormatInfo = new NumberFormatInfo();
        /// <summary>
        /// Target object whose properties are read and written; set by Init.
        /// </summary>
        private object MyMethodObject;
        public PropertyArrayDispatcher()
        {
            MyNextToCall = null;
        }
        /// <summary>
        /// Forwarded to the client so its watchdog thread can reach the UI thread too.
        /// </summary>
        public Control DummyControl { set { MyDummyControl = value; PTcpClient.DummyControl = MyDummyControl; } }
        public CallbackOne CallbackStart { set { MyCallbackStart = value; } }
        public CallbackOne CallbackEnd { set { MyCallbackEnd = value; } }
        public CallbackBreak CallbackBreak { set { MyCallbackBreak = value; } }
        /// <summary>
        /// Forwarded so the watchdog can enable the GUI again after it aborts a stalled transfer.
        /// </summary>
        public GuiEnabling GuiEnabling { set { MyGuiEnabling = value; PTcpClient.GuiEnabling = MyGuiEnabling; } }
        public InformationLine InformationLine { set { MyInformationLine = value; } }
        /// <summary>
        /// Forwarded because the client, not this class, invokes it once the comm thread has
        /// finished or been aborted.
        /// </summary>
        public CallbackOne NextToCall { set { MyNextToCall = value; PTcpClient.NextToCall = MyNextToCall; } }
        /// <summary>
        /// Builds the per-property cache from the public properties of pclass. Only the first
        /// custom attribute of a property is read, and it is cast to
        /// PropertyArrayDispatcherAttribute, so any other attribute in that position throws
        /// InvalidCastException. xwindows must expose a public property named by DataTableName that
        /// returns a DataTable. Properties without attributes are not cached, so they are never
        /// sent.
        /// </summary>
        public void Init(Object xwindows, Object pclass)  
        {
            Type t = pclass.GetType();
            PropertyInfo[] methodenInfos = t.GetProperties();
            PropertyArrayDispatcherCompact sm;
            Object[] attributes;
            // Clearing makes a repeated Init rebuild the cache instead of appending duplicates.
            ListOfPropertyDispatcherCompact.Clear();
            MyMethodObject = pclass;
            foreach (PropertyInfo m in methodenInfos)
            {
                sm = new PropertyArrayDispatcherCompact();
                sm.propertyInfo = m;
                attributes = m.GetCustomAttributes(false);
                if (attributes.Length > 0)
                {
                    sm.cmdReceive = ((PropertyArrayDispatcherAttribute)attributes[0]).CommandReceive;
                    sm.cmdSend = ((PropertyArrayDispatcherAttribute)attributes[0]).CommandSend;
                    Type to = xwindows.GetType();
                    String dtname = ((PropertyArrayDispatcherAttribute)attributes[0]).DataTableName;
                    PropertyInfo pi = to.GetProperty(dtname);
                    DataTable dt = (DataTable)pi.GetValue(xwindows, null);
                    sm.datatable = dt;
                    String cname = ((PropertyArrayDispatcherAttribute)attributes[0]).ColumnName;
                    String conname = ((PropertyArrayDispatcherAttribute)attributes[0]).ConditionName;
                    // IndexOf yields -1 for a missing column name; for the condition column, -1
                    // means every row is taken in TcpToEngineInit.
                    int index = dt.Columns.IndexOf(cname);
                    sm.indexCol = index;
                    int indexcon = dt.Columns.IndexOf(conname);
                    sm.indexCon = indexcon;
                    ListOfPropertyDispatcherCompact.Add(sm);
                }
            }
        }
        /// <summary>
        /// Starts a transfer and returns at once: false when another transfer holds the static busy
        /// flag or the connection cannot be opened, true once the threads are started, whatever
        /// their later outcome.
        /// </summary>
        public bool TcpToEngine()
        {
            MyDummyControl.Dispatcher.Invoke(MyInformationLine, "Sending Data");
            // Busy(true) returns true when another transfer already holds the flag; then nothing
            // else is touched and this call returns false.
            if (TcpCommClient.Busy(true) == true) return false;
            // Passing false reuses an open connection; on failure the busy flag taken just above
            // has to be released, or every later transfer would be refused.
            if (!PTcpClient.Open(false))
            {
                TcpCommClient.Busy(false);
                return false;
            }
            // The comm thread must be assigned before Execute, which registers it and lets the
            // watchdog thread start it.
            PTcpClient.ThreadTcpComm = new Thread(new ParameterizedThreadStart(TcpToEngineMethod));
            // PCounter is read before Execute increments it, so this thread and the watchdog share
            // a number, e.g. 3 gives TcpComm_PAD_3 and One_3.
            PTcpClient.ThreadTcpComm.Name = "TcpComm_PAD_" + TcpCommClient.PCounter;
            PTcpClient.Execute();
            return true;
        }
        /// <summary>
        /// Rewrites each cached int[] or double[] property from its table column, matching the type
        /// by Type.Name. Cells must hold strings, since they are cast with (String). With a
        /// condition column, a row is taken only when its condition cell goes through bool.Parse to
        /// true. Scalar properties keep whatever value the target object holds.
        /// </summary>
        public void TcpToEngineInit(Object oxdata)
        {
            int[] values1;
            double[] values2;
            List<int> listofints = new List<int>();
            List<double> listofdoubles = new List<double>();
            DataTable dt;
            int indexcon;
            int tindex;
            int indextindex;
            int row;
            for (int r = 0; r < ListOfPropertyDispatcherCompact.Count; r++)  
            {
                if (ListOfPropertyDispatcherCompact[r].propertyInfo.PropertyType.Name.Equals("Int32[]") == true)
                {
                    dt = ListOfPropertyDispatcherCompact[r].datatable;
                    indexcon = ListOfPropertyDispatcherCompact[r].indexCon;
                    tindex = ListOfPropertyDispatcherCompact[r].indexCol;
                    // The lists are reused across properties, so each is emptied before its column
                    // is read.
                    listofints.Clear();
                    for (row = 0; row < dt.Rows.Count; row++)
                    {
                        try
                        {
                            // Rows that fail to parse are skipped for int columns. The double
                            // branch below skips them the same way.
                            if (indexcon > -1 && bool.Parse((String)dt.Rows[row][indexcon]) == true) listofints.Add((int.Parse((String)dt.Rows[row][tindex])));
                            else if (indexcon <= -1) listofints.Add((int.Parse((String)dt.Rows[row][tindex])));
                        }
                        catch(Exception e)
                        {
                        }
                    }
                    // The array holds only accepted rows, so it can be shorter than the table, and
                    // an empty table yields an empty array.
                    values1 = new int[listofints.Count];
                    for (row = 0; row < listofints.Count; row++)
                    {
                        values1[row] = (Int32)listofints[row];
                    }
                    ListOfPropertyDispatcherCompact[r].propertyInfo.SetValue(MyMethodObject, values1, null);
                }
                else if (ListOfPropertyDispatcherCompact[r].propertyInfo.PropertyType.Name.Equals("Double[]") == true)
                {
                    dt = ListOfPropertyDispatcherCompact[r].datatable;
                    indexcon = ListOfPropertyDispatcherCompact[r].indexCon;
                    indextindex = ListOfPropertyDispatcherCompact[r].indexCol;
                    listofdoubles.Clear();
                    for (row = 0; row < dt.Rows.Count; row++)
                    {
                        try
                        {
                            // Trimming and turning commas into dots lets both decimal styles parse
                            // with the '.' format info, e.g. " 3,5 " becomes "3.5" and 3.5; a
                            // value with both separators such as "1,234.5" becomes "1.234.5" and
                            // the row is skipped.
                            if (indexcon > -1 && bool.Parse((String)dt.Rows[row][indexcon]) == true) listofdoubles.Add((double.Parse(((String)dt.Rows[row][indextindex]).Trim().Replace(',','.'), TheNumberFormatInfo)));
                            else if (indexcon <= -1) listofdoubles.Add((double.Parse(((String)dt.Rows[row][indextindex]).Trim().Replace(',', '.'), TheNumberFormatInfo)));
                        }
                        catch(Exception e)
                        {
                        }
                    }
                    values2 = new double[listofdoubles.Count];
                    for (row = 0; row < listofdoubles.Count; row++)
                    {
                        values2[row] = (double)listofdoubles[row];
                    }
                    ListOfPropertyDispatcherCompact[r].propertyInfo.SetValue(MyMethodObject, values2, null);
                }
            }
            MyDummyControl.Dispatcher.Invoke(MyInformationLine, "Ready");
        }
        /// <summary>
        /// Body of the comm thread started through TcpCommClient. It refreshes the arrays, disables
        /// the GUI, then for every cached property in order sends one frame with subcmd 1 and that
        /// property's cmdSend, waiting for the reply before the next.
        /// </summary>
        public void TcpToEngineMethod(Object oxdata)  
        {
            int valueInt;
            int[] valueArrayInt;
            double valueDouble;
            double[] valueArrayDouble;
            UInt32 cmd;
            UInt16 subcmd = 1;
            byte[] request = null;
            byte[] answer;
            UInt32 one; UInt32 two; UInt16 len; UInt32 cmdx; UInt16 subcmdx; UInt32 val; byte chk; byte chksum;
            int t;
            TcpToEngineInit(oxdata);
            MyDummyControl.Dispatcher.Invoke(MyGuiEnabling, false);
            for (int r = 0; r < ListOfPropertyDispatcherCompact.Count; r++)
            {
                cmd = ListOfPropertyDispatcherCompact[r].cmdSend;
                // Only these four property types build a new frame; for any other type, request
                // keeps the frame of the previous pass.
                if (ListOfPropertyDispatcherCompact[r].propertyInfo.PropertyType.Name.Equals("Int32") == true)
                {
                    valueInt = (int)ListOfPropertyDispatcherCompact[r].propertyInfo.GetValue(MyMethodObject, null);
                    request = PRequest.CreateRequest(cmd, subcmd, valueInt);
                }
                else if (ListOfPropertyDispatcherCompact[r].propertyInfo.PropertyType.Name.Equals("Double") == true)
                {
                    valueDouble = (double)ListOfPropertyDispatcherCompact[r].propertyInfo.GetValue(MyMethodObject, null);
                    request = PRequest.CreateRequest(cmd, subcmd, valueDouble);

                }
                else if (ListOfPropertyDispatcherCompact[r].propertyInfo.PropertyType.Name.Equals("Int32[]") == true)
                {
                    valueArrayInt = (int[])ListOfPropertyDispatcherCompact[r].propertyInfo.GetValue(MyMethodObject, null);
                    request = PRequest.CreateRequest(cmd, subcmd, valueArrayInt);
                }
                else if (ListOfPropertyDispatcherCompact[r].propertyInfo.PropertyType.Name.Equals("Double[]"))
                {
                    valueArrayDouble = (double[])ListOfPropertyDispatcherCompact[r].propertyInfo.GetValue(MyMethodObject, null);
                    request = PRequest.CreateRequest(cmd, subcmd, valueArrayDouble);
                }
                // SendAndReceive returns null when no reply of at least 8 bytes arrived within its
                // retries.
                answer = PTcpClient.SendAndReceive(request);  
                try
                {
                    // A null reply (the Length access throws and is caught) or one not exactly 21
                    // bytes long ends the thread at once, leaving the remaining properties unsent
                    // and the info line unchanged. 21 is the size of a frame carrying one 4-byte
                    // value: len 11 plus 10 header bytes.
                    if (answer.Length != 21)
                    {
                        return;
                    }
                }
                catch(Exception e)
                {
                    return;
                }
                // The reply is split at the offsets Request writes: two magic words, len, cmd,
                // subcmd, a 4-byte value and a trailing checksum, which is recomputed here as the
                // byte sum of everything before it.
                one = BitConverter.ToUInt32(answer, 0);  
                two = BitConverter.ToUInt32(answer, 4);  
                len = BitConverter.ToUInt16(answer, 8);  
                cmdx = BitConverter.ToUInt32(answer, 10);  
                subcmdx = BitConverter.ToUInt16(answer, 14);  
                val = BitConverter.ToUInt32(answer, 16);  
                chk = answer[answer.Length - 1]; 
                chksum = 0;
                for (t = 0; t < answer.Length - 1; t++) chksum += answer[t];  
            }
            // Reached only when every property got a 21-byte reply.
            MyDummyControl.Dispatcher.Invoke(MyInformationLine, "Ready");
        }
    }
}
