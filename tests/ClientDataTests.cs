/*
 * Tests ClientData against a raw peer socket over loopback, where every message is a 4-byte length
 * prefix followed by its payload. xUnit builds a fresh instance per test, so the constructor gives
 * each test its own connected pair with ReceiveData already running. Dispose closes both ends.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace SYROFEN
{
    public class ClientDataTests : IDisposable
    {
        private static readonly TimeSpan WaitTime = TimeSpan.FromSeconds(5);

        private readonly ClientData client = new ClientData();
        private readonly Socket peer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        private readonly ManualResetEventSlim disconnected = new ManualResetEventSlim();

        public ClientDataTests()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Bounds the peer's blocking reads so a test fails instead of hanging.
            peer.ReceiveTimeout = (int)WaitTime.TotalMilliseconds;
            peer.Connect(listener.LocalEndpoint);
            client.TCPSocket = listener.AcceptSocket();
            listener.Stop();

            // Handlers are attached before ReceiveData so an early disconnect is still seen.
            client.ClientDisconnected += sender =>
            {
                if (sender == client)
                {
                    disconnected.Set();
                }
            };
            client.ReceiveData();
        }

        public void Dispose()
        {
            peer.Close();
            client.TCPSocket.Close();
        }

        /// <summary>
        /// BitConverter uses host byte order, so on a little-endian machine Frame({1,2,3}) gives
        /// 3,0,0,0,1,2,3.
        /// </summary>
        private static byte[] Frame(byte[] payload)
        {
            return BitConverter.GetBytes(payload.Length).Concat(payload).ToArray();
        }

        [Fact]
        public void ReceivesEachWholeMessageInOrderHoweverTheBytesArrive()
        {
            BlockingCollection<byte[]> received = new BlockingCollection<byte[]>();
            // A sender other than client adds null, which fails the comparison.
            client.DataReceived += (sender, data) => received.Add(sender == client ? data : null);
            // The three frames, including an empty payload, arrive in one send.
            byte[][] messages = { new byte[] { 1, 2 }, new byte[0], new byte[] { 3 } };
            byte[] longMessage = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            byte[] split = Frame(longMessage);

            peer.Send(messages.SelectMany(Frame).ToArray());
            // Only 2 of the 4 length bytes go first, and the pause lets them arrive alone, so the
            // client must wait for the rest of the header.
            peer.Send(split, 0, 2, SocketFlags.None);
            Thread.Sleep(100);
            peer.Send(split, 2, split.Length - 2, SocketFlags.None);

            foreach (byte[] expected in messages.Append(longMessage))
            {
                Assert.True(received.TryTake(out byte[] data, WaitTime));
                Assert.Equal(expected, data);
            }
        }

        [Fact]
        public void ReceivesAStreamThatArrivesFasterThanItIsRead()
        {
            int count = 0;
            // Interlocked is used because the handler may run on another thread than the
            // assertion.
            client.DataReceived += (sender, data) => Interlocked.Increment(ref count);

            // 100000 frames of 64 bytes each, 6,400,000 bytes in one send.
            peer.Send(Enumerable.Repeat(Frame(new byte[60]), 100000).SelectMany(frame => frame).ToArray());

            Assert.True(SpinWait.SpinUntil(() => count == 100000, WaitTime));
        }

        [Fact]
        public void SendDataFramesTheGivenLengthAndDoesNothingOnceClosed()
        {
            byte[] data = { 1, 2, 3, 4, 5 };
            // Only the first 3 of 5 bytes are framed, giving 4 + 3 = 7 bytes.
            client.SendData(data, 3);

            byte[] frame = new byte[7];
            new NetworkStream(peer).ReadExactly(frame);
            Assert.Equal(Frame(new byte[] { 1, 2, 3 }), frame);

            client.TCPSocket.Close();
            // Passes if sending on a closed socket throws nothing.
            client.SendData(data, 3);
        }

        [Fact]
        public void PeerClosingDisconnects()
        {
            peer.Close();

            Assert.True(disconnected.Wait(WaitTime));
        }

        [Theory]
        [InlineData(-1)]
        [InlineData(int.MaxValue)]
        public void NegativeOrOversizedLengthDisconnects(int length)
        {
            // Sends only a length header, with no payload.
            peer.Send(BitConverter.GetBytes(length));

            Assert.True(disconnected.Wait(WaitTime));
            Assert.False(client.TCPSocket.Connected);
        }

        [Fact]
        public void DisconnectClosesThePeersStream()
        {
            client.Disconnect();

            Assert.True(disconnected.Wait(WaitTime));
            // Receive returns 0 when the other end has shut down the connection.
            Assert.Equal(0, peer.Receive(new byte[1]));
        }

        [Fact]
        public void SettingNameRaisesPropertyChanged()
        {
            string changed = null;
            client.PropertyChanged += (sender, e) => changed = e.PropertyName;

            client.Name = "peer";

            Assert.Equal("Name", changed);
        }
    }
}
