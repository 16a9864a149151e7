using System;
using DispatcherClient;
using Xunit;

namespace Tests.DispatcherClient
{
    // TcpCommClient, MethodDispatcher and PropertyArrayDispatcher hold a WPF Control, so Mono cannot load them;
    // what runs here is the frame every one of their exchanges sends (Request).
    public class RequestFrameTests
    {
        [Fact]
        public void FramesCarryLengthCommandSubcommandPayloadAndAdditiveChecksum()
        {
            Request r = new Request();
            const uint cmd = 0x21;
            const ushort sub = 0x0102;
            var frames = new[]
            {
                (r.CreateRequest(cmd, sub, 1234), 4, sub), (r.CreateRequest(cmd, sub, 2.5), 8, sub),
                (r.CreateRequest(cmd, sub, new[] { 1, 2, 3 }), 12, sub), (r.CreateRequest(cmd, sub, new[] { 1.5, 2.5 }), 16, sub),
                (r.CreateRequest(cmd, sub), 0, sub),
                // the byte forms send only the low byte of the subcommand
                (r.CreateRequest(cmd, sub, new byte[] { 9, 8 }), 2, (ushort)0x02), (r.CreateRequest(cmd, sub, (byte)7), 4, (ushort)0x02),
            };
            foreach (var (frame, payload, expectedSub) in frames)
            {
                Assert.Equal(17 + payload, frame.Length);
                Assert.Equal(frame.Length - 10, BitConverter.ToUInt16(frame, 8));
                Assert.Equal(cmd, BitConverter.ToUInt32(frame, 10));
                Assert.Equal(expectedSub, BitConverter.ToUInt16(frame, 14));
                byte sum = 0;
                for (int i = 0; i < frame.Length - 1; i++) sum += frame[i];
                Assert.Equal(sum, frame[frame.Length - 1]);
            }
            Assert.Equal(1234, BitConverter.ToInt32(r.CreateRequest(cmd, sub, 1234), 16));
        }
    }
}
