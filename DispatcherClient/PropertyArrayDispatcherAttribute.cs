/*
 * Marks a property of the target object for PropertyArrayDispatcher, naming the DataTable
 * property, the value column and the condition column to read, and the commands to send with.
 */
using System;

namespace DispatcherClient
{
    [AttributeUsage(AttributeTargets.Property)]
    public class PropertyArrayDispatcherAttribute : Attribute
    {
        private String MyColumnName;
        private String MyConditionName;
        private UInt32 MyCommandSend;
        private UInt32 MyCommandReceive;
        private String MyDataTableName;
        public String ColumnName { get { return MyColumnName; } set { MyColumnName = value; } }
        public String ConditionName { get { return MyConditionName; } set { MyConditionName = value; } }
        public UInt32 CommandSend { get { return MyCommandSend; } set { MyCommandSend = value; } }
        public UInt32 CommandReceive { get { return MyCommandReceive; } set { MyCommandReceive = value; } }
        public String DataTableName { get { return MyDataTableName; } set { MyDataTableName = value; } }
        public PropertyArrayDispatcherAttribute()
        {
        }
        /// <summary>
        /// Argument order differs from field order: send command, receive command, table name, then
        /// value column, then condition column.
        /// </summary>
        public PropertyArrayDispatcherAttribute(UInt32 s, UInt32 r, String t, String cp, String cc)
        {
            MyCommandSend = s;
            MyCommandReceive = r;
            MyColumnName = cp;
            MyDataTableName = t;
            MyConditionName = cc;
        }
    }
}
