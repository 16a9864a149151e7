/*
 * Declares a field-only carrier for a command number, an extra object and a GUI flag, and a base
 * class that holds one TcpCommClient behind a property.
 */
using System;
using System.Net.Sockets;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DispatcherClient
{
    public class MethodDispatcherParameters
    {
        public UInt32 cmd;
        public Object specialinformation;
        public bool guiswitchon;
    }
    public class MethodsParentClass
    {
        private TcpCommClient MyTcpCommClient;
        public TcpCommClient TcpCommClient { get { return MyTcpCommClient; } set { MyTcpCommClient = value; } }
    }
}
