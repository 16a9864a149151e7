/*
 * Manages one TCP connection to the remote end and runs each transfer as a pair of threads: a comm
 * thread supplied by the caller and a watchdog that starts it and waits for it. The comm thread
 * signals progress through MileStoning(true) on every successful read, and the watchdog decrements
 * the same counter on each timed-out Join, aborting the comm thread once it falls below -5. State
 * shared across instances is static: the busy flag that allows one transfer at a time, the thread
 * list used by Abbort and the name counter. Callers claim Busy(true), call Open, assign
 * ThreadTcpComm and then call Execute; the watchdog releases the busy flag and invokes NextToCall
 * on the UI thread when done.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Windows.Threading;


namespace DispatcherClient
{
    public class TcpCommClient
    {
        /// <summary>
        /// Static, so Abbort reaches threads started by any instance; ThreadOneMethod clears it
        /// when a transfer ends.
        /// </summary>
        private static List<Thread> ListOfThread = new List<Thread>();
        private Thread MyThreadOne;
        private Thread MyThreadTcpComm;
        private string MyIPAddress = "192.168.1.2";
        private int MyPort = 12000;
        private TcpClient MyTcpClient = null;
        private NetworkStream MyNetWorkStream = null;
        private UpdateStatusLineOne MyUpdateStatusLineOne;
        private CallbackOne MyNextToCall = null;
        private GuiEnabling MyGuiEnabling;
        private bool PThreadOneContinue = true;
        private static ManualResetEvent TimeoutObject = new ManualResetEvent(false);
        /// <summary>
        /// Milliseconds per Join in the watchdog; with no read in between, the abort comes after
        /// seven consecutive timeouts, about 7 seconds at this value.
        /// </summary>
        private int MyTimeOutForMileSteps = 1000;
        /// <summary>
        /// Progress counter, reset by the comm thread and decremented by the watchdog;
        /// PMileStoneObject guards those updates.
        /// </summary>
        private int PMileStone = 1;
        private object PMileStoneObject = new object();
        /// <summary>
        /// Incremented by each Execute and used only for thread names.
        /// </summary>
        public static int PCounter = 0;
        private Control MyDummyControl;
        public TcpCommClient()
        {
            MyNextToCall = null;
            // The instrument's address comes from the setting InstrumentAddress (default 127.0.0.1).
            MyIPAddress = Properties.Settings.Default.InstrumentAddress;
        }
        private String IPAddress { get { return MyIPAddress; } set { MyIPAddress = value; } }
        public Thread ThreadOne { get { return MyThreadOne; } set { MyThreadOne = value; } }
        public Thread ThreadTcpComm { get { return MyThreadTcpComm; } set { MyThreadTcpComm = value; } }
        public Control DummyControl { set { MyDummyControl = value; } }
        public UpdateStatusLineOne UpdateStatusLineOne { set { MyUpdateStatusLineOne = value; } }
        public GuiEnabling GuiEnabling { set { MyGuiEnabling = value; } }
        /// <summary>
        /// One flag for the whole process, so only one transfer across all instances can hold it.
        /// </summary>
        private static bool MyBusy = false;
        public static bool IsBusy { get { return MyBusy; } }
        public CallbackOne NextToCall { get { return MyNextToCall; } set { MyNextToCall = value; } }
        public int TimeOutForMileSteps { set { MyTimeOutForMileSteps = value; } }
        /// <summary>
        /// Aborts every registered thread of every instance, then forgets them.
        /// </summary>
        public static void Abbort()
        {
            for (int i = 0; i < ListOfThread.Count; i++)
            {
                ListOfThread[i].Abort();
            }
            ListOfThread.Clear();
        }
        /// <summary>
        /// Busy(true) returns true when the flag was already set, and otherwise sets it and returns
        /// false; Busy(false) clears it and returns false.
        /// </summary>
        public static bool Busy(bool b)
        {
            if (b == false)
            {
                MyBusy = false;
                return false;
            }
            else
            {
                if (MyBusy == true) return true;
                else MyBusy = true;
                return false;
            }
        }
        /// <summary>
        /// ThreadTcpComm must already be assigned: it is registered for Abbort here and started by
        /// the watchdog thread.
        /// </summary>
        public void Execute()
        {
            MyThreadOne = new Thread(new ParameterizedThreadStart(ThreadOneMethod));
            MyThreadOne.Name = "One_" + PCounter.ToString();
            PCounter++;
            ListOfThread.Add(MyThreadOne);
            ListOfThread.Add(MyThreadTcpComm);
            MyThreadOne.Start();
        }
        /// <summary>
        /// Same as Execute(), but ox is passed on to the comm thread's start; a null ox starts it
        /// without an argument.
        /// </summary>
        public void Execute(Object ox)
        {
            MyThreadOne = new Thread(new ParameterizedThreadStart(ThreadOneMethod));
            MyThreadOne.Name = "One_" + PCounter.ToString();
            PCounter++;
            ListOfThread.Add(MyThreadOne);
            ListOfThread.Add(MyThreadTcpComm);
            MyThreadOne.Start(ox);
        }
        /// <summary>
        /// true resets the counter to 1 and returns true; false decrements it and returns false
        /// once it drops below -5. Starting from 1, the values 0 down to -5 pass, and the seventh
        /// consecutive call without a reset reaches -6 and returns false.
        /// </summary>
        private bool MileStoning(bool add)
        {
            bool lokTaken = false;
            try
            {
                Monitor.Enter(PMileStoneObject, ref lokTaken);
                if (add == true)
                {
                    PMileStone = 1;
                    return true;
                }
                PMileStone--;
                if (PMileStone < -5) return false;
                return true;
            }
            finally
            {
                if (lokTaken) Monitor.Exit(PMileStoneObject);
            }
        }
        public bool Open(bool newSocket)
        {
            try
            {
                // An existing bound connection with a stream is reused unless newSocket asks for a
                // fresh one; while MyTcpClient is null this access throws, and the empty catch
                // falls through to connecting.
                if (MyTcpClient.Client.IsBound == true && MyNetWorkStream != null && newSocket == false)  
                {
                    return true;
                }
            }
            catch (Exception oe)
            {
            }
            try
            {
                MyTcpClient = new TcpClient();
                MyTcpClient.Connect(MyIPAddress, MyPort);
                MyNetWorkStream = MyTcpClient.GetStream();
                return true;
            }
            catch (Exception oe)
            {
                // Both references are cleared so the next Open connects again instead of reusing a
                // half-built client.
                MyTcpClient = null;
                MyNetWorkStream = null;
                return false;
            }
        }
        /// <summary>
        /// Single read of at most 1023 bytes; it returns null on an exception or for 7 bytes or
        /// fewer, and a read that does not throw counts as progress for the watchdog.
        /// </summary>
        public byte[] Receive()
        {
            byte[] buffer = new byte[1024];
            int bytes = -1;
            try
            {
                bytes = MyNetWorkStream.Read(buffer, 0, 1023);
                MileStoning(true);
            }
            catch (Exception oe)
            {
            }
            if (bytes <= 7 || bytes > 1023)
            {
                return null;
            }
            else
            {
                byte[] bx = new byte[bytes];
                Array.Copy(buffer, 0, bx, 0, bytes);
                return bx;
            }
        }
        /// <summary>
        /// Write errors are swallowed, so the caller gets no sign of failure.
        /// </summary>
        public void Send(byte[] request)
        {
            try
            {
                MyNetWorkStream.Write(request, 0, request.Length);
            }
            catch (Exception oe)
            {
            }
        }
        /// <summary>
        /// Writes the request, trying up to six times with 100 ms pauses between failures, then
        /// reads the reply in up to five attempts. It returns a copy of the bytes read, or null
        /// when the deciding read gave 7 bytes or fewer or every read threw.
        /// </summary>
        public byte[] SendAndReceive(byte[] request)  
        {
            int i;
            bool ok = true;
            UInt32 innr = BitConverter.ToUInt32(request, 0);
            UInt32 outnr = BitConverter.ToUInt32(request, 4);
            UInt16 lenreq = BitConverter.ToUInt16(request, 8);
            UInt32 cmd = BitConverter.ToUInt32(request, 10);
            UInt16 subcmd = BitConverter.ToUInt16(request, 14);
            for (i = 0; i < 6 && ok == true; i++)
            {
                try
                {
                    MyNetWorkStream.Write(request, 0, request.Length);
                    ok = false;
                }
                catch (Exception oe)
                {
                    if (i < 5) Thread.Sleep(100);
                }
            }
            byte[] buffer = new byte[1024];
            int bytes = -10;
            i = 0;
            ok = true;
            // A read of at least one byte ends the loop and resets the watchdog counter; a read of
            // zero bytes or an exception waits 100 ms and tries again.
            while (i < 5 && ok == true)  
            {
                i++;
                try
                {
                    bytes = MyNetWorkStream.Read(buffer, 0, 1023);
                    innr = BitConverter.ToUInt32(request, 0);
                    outnr = BitConverter.ToUInt32(request, 4);
                    lenreq = BitConverter.ToUInt16(request, 8);
                    cmd = BitConverter.ToUInt32(request, 10);
                    subcmd = BitConverter.ToUInt16(request, 14);
                    // For subcmd 32 the loop never ends early: each read is followed by a 100 ms
                    // pause, all five reads are made without resetting the watchdog counter, and
                    // the last one's count decides the result even if earlier reads got data.
                    if (subcmd.Equals(32))
                    {
                        Thread.Sleep(100);
                    }
                    else
                    {
                        if (bytes > 0)
                        {
                            ok = false;
                            MileStoning(true);
                        }
                        else
                        {
                            Thread.Sleep(100);
                        }
                    }
                }
                catch (Exception oe)
                {
                    Thread.Sleep(100);
                }
            }
            // Read asks for at most 1023 bytes, so only the lower bound can reject a reply here;
            // -10 remains when every read threw.
            if (bytes <= 7 || bytes > 1023)
            {
                return null;
            }
            else
            {
                byte[] bx = new byte[bytes];
                Array.Copy(buffer, 0, bx, 0, bytes);
                return bx;
            }
        }
        /// <summary>
        /// Watchdog body: starts the comm thread, passing para when not null, then joins it in
        /// slices of MyTimeOutForMileSteps until it ends or stalls.
        /// </summary>
        private void ThreadOneMethod(Object para)  
        {
            bool b;
            if (para != null)
            {
                MyThreadTcpComm.Start(para);
            }
            else
            {
                MyThreadTcpComm.Start();
            }
            b = true;
            PThreadOneContinue = true;
            PMileStone = 1;
            PThreadOneContinue = true;
            while (PThreadOneContinue == true)
            {
                // Join returns true once the comm thread has finished; false means the slice timed
                // out and costs one milestone step.
                b = MyThreadTcpComm.Join(MyTimeOutForMileSteps);
                if (b == true)
                {
                    PThreadOneContinue = false;
                }
                else
                {
                    b = MileStoning(false);
                    if (b == false)  
                    {
                        // On a stall the comm thread is aborted and, if a GuiEnabling callback is
                        // set, the GUI is enabled again through the UI dispatcher.
                        MyThreadTcpComm.Abort();
                        PThreadOneContinue = false;
                        if (MyGuiEnabling != null)
                        {
                            MyDummyControl.Dispatcher.Invoke(MyGuiEnabling, true);
                        }
                    }
                }
            }
            // Cleanup runs after both a normal end and an abort: the busy flag is released for the
            // next transfer, and the static thread list is emptied, which also drops threads
            // registered by other instances.
            Busy(false);
            ListOfThread.Clear();
            // Invoked synchronously on the UI thread, so MyDummyControl must be set whenever
            // NextToCall is.
            if (MyNextToCall != null)    
            {
                MyDummyControl.Dispatcher.Invoke(MyNextToCall, null);
            }
        }
    }
}
