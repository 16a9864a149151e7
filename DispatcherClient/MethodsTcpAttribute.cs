/*
 * Method attribute carrying a command number and a new-socket flag; Inherited = true lets
 * reflection that asks for inherited attributes find it on overrides.
 */
using System;

namespace DispatcherClient
{
    [AttributeUsage(AttributeTargets.Method, Inherited = true)]
    public class MethodsTcpAttribute : Attribute
    {
        private UInt32 MyCommandExecute;
        private bool MyNewSocket;
        public UInt32 CommandExecute { get { return MyCommandExecute; } set { MyCommandExecute = value; } }
        public bool NewSocket { get { return MyNewSocket; } set { MyNewSocket = value; } }
    }
}
