// Stand-in for the TCP instrument that 002 DispatcherClient talks to (the instrument is not rebuilt here): it listens
// on 127.0.0.1, reads 002's request frames (magic numbers 0-7, len 8-9, cmd 10-13, subcmd 14-15, payload, additive
// checksum last; the frame is len + 10 bytes), keeps the last payload sent per command and answers every frame with
// the 21-byte reply 002's dispatchers read: length 0-3, magic 4-7, mask 8-9, command 10-13, request id 14-15,
// message 16-19, checksum 20. The message is 0 for a stored payload, the stored value (first 4 bytes) for a frame
// without payload, and -1 for a frame whose checksum is wrong. Start: TcpInstrumentStandIn.exe [port], default 12000.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TcpInstrumentStandIn
{
    public sealed class TcpInstrument : IDisposable
    {
        private readonly TcpListener listener;
        private readonly Dictionary<uint, byte[]> values = new Dictionary<uint, byte[]>();

        public TcpInstrument(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 12000;
            using (new TcpInstrument(port))
            {
                Console.WriteLine("TCP instrument stand-in on 127.0.0.1:" + port + ", Enter ends it.");
                Console.ReadLine();
            }
        }

        public void Dispose() { listener.Stop(); }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }          // listener stopped
            catch (ObjectDisposedException) { }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    byte[] head = new byte[10];
                    while (ReadFully(stream, head, 0, 10))
                    {
                        int len = BitConverter.ToUInt16(head, 8);
                        byte[] frame = new byte[len + 10];
                        Array.Copy(head, frame, 10);
                        if (len < 7 || !ReadFully(stream, frame, 10, len)) return;
                        byte[] reply = Answer(frame);
                        stream.Write(reply, 0, reply.Length);
                    }
                }
            }
            catch (IOException) { }              // client went away
        }

        private byte[] Answer(byte[] frame)
        {
            uint cmd = BitConverter.ToUInt32(frame, 10);
            byte sum = 0;
            for (int i = 0; i < frame.Length - 1; i++) sum += frame[i];
            int message = 0;
            lock (values)
            {
                if (sum != frame[frame.Length - 1]) message = -1;
                else if (frame.Length > 17)
                {
                    byte[] payload = new byte[frame.Length - 17];
                    Array.Copy(frame, 16, payload, 0, payload.Length);
                    values[cmd] = payload;
                }
                else if (values.TryGetValue(cmd, out byte[] stored) && stored.Length >= 4) message = BitConverter.ToInt32(stored, 0);
            }
            byte[] reply = new byte[21];
            Array.Copy(BitConverter.GetBytes(21u), 0, reply, 0, 4);
            Array.Copy(frame, 4, reply, 4, 4);    // magic
            Array.Copy(frame, 10, reply, 10, 6);  // command and request id (the request's subcmd)
            Array.Copy(BitConverter.GetBytes(message), 0, reply, 16, 4);
            for (int i = 0; i < 20; i++) reply[20] += reply[i];
            return reply;
        }

        private static bool ReadFully(NetworkStream stream, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int n = stream.Read(buffer, offset, count);
                if (n <= 0) return false;
                offset += n;
                count -= n;
            }
            return true;
        }
    }
}
