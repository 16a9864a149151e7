/*
 * Cache entry built by PropertyArrayDispatcher.Init for each attributed property; column indexes
 * are -1 when the name is absent.
 */
using System;
using System.Reflection;
using System.Data;

namespace DispatcherClient
{
    public class PropertyArrayDispatcherCompact
    {
        public PropertyInfo propertyInfo;
        public DataTable datatable;
        public int indexCol;
        public int indexCon;
        public UInt32 cmdSend;
        public UInt32 cmdReceive;
    }
}
