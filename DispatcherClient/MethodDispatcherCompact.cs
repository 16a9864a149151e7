/*
 * Plain record pairing a reflected MethodInfo with a command number, a new-socket flag and an
 * object reference.
 */
using System;
using System.Net.Sockets;
using System.Windows.Controls;
using System.Windows.Threading;
namespace DispatcherClient
{
    public class MethodDispatcherCompact
    {
        public System.Reflection.MethodInfo MethodInfo;
        public bool NewSocket;
        public UInt32 CmdExecute;
        public Object ObjectWithMethods;
    }
}
