/*
 * Exchanges length-prefixed messages over a connected TCP socket, where each message is a 4-byte
 * Int32 length in the machine's byte order followed by that many payload bytes. ReceiveData starts
 * one asynchronous receive into a 128-byte buffer. ProcessData reassembles headers and payloads
 * that arrive split across reads, raises DataReceived for each complete message, then calls
 * ReceiveData again. A socket error, a zero-byte read or an out-of-range length leads to
 * Disconnect, which closes the socket and raises ClientDisconnected. TCPSocket must be set before
 * any receive, send or disconnect call.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;

namespace SYROFEN
{
    public class ClientData : INotifyPropertyChanged
    {
        public delegate void DataReceivedHandler(ClientData sender, byte[] data);
        public event DataReceivedHandler DataReceived;

        public delegate void ClientDisconnectedHandler(ClientData sender);
        public event ClientDisconnectedHandler ClientDisconnected;

        protected string clientName;

        public string Name
        {
            get { return clientName; }
            set { clientName = value; OnPropertyChanged("Name"); }
        }

        public ArrayList LockedObjects { get; set; }

        public Socket TCPSocket { get; set; }

        protected MemoryStream receiveBuffer;
        /// <summary>
        /// -1 means the 4-byte length header of the next message is not yet complete; otherwise it
        /// holds the payload size of the message being assembled.
        /// </summary>
        protected int dataSizeToReceive = -1;
        protected byte[] dataSizeBuffer = new byte[4];
        /// <summary>
        /// Counts header bytes collected so far (0 to 4), so a header split across reads resumes
        /// where it stopped.
        /// </summary>
        protected int dataSizeBytesRead = 0;
        /// <summary>
        /// Declared payload lengths above 16 MiB cause a disconnect.
        /// </summary>
        protected int maxDataSize = 16 * 1024 * 1024;

        public ClientData()
        {
            Name = "";
            LockedObjects = new ArrayList();
            TCPSocket = null;

            receiveBuffer = new MemoryStream();
        }

        public void ReceiveData()
        {
            byte[] dataBuffer = new byte[128];

            SocketAsyncEventArgs recvArgs = new SocketAsyncEventArgs();
            recvArgs.UserToken = TCPSocket;
            recvArgs.SetBuffer(dataBuffer, 0, dataBuffer.Length);
            recvArgs.Completed += new EventHandler<SocketAsyncEventArgs>(OnDataReceived);

            // ReceiveAsync returns false when it finished synchronously, and Completed is then not
            // raised, so processing is queued to the thread pool instead.
            if (!TCPSocket.ReceiveAsync(recvArgs))
            {
                ThreadPool.QueueUserWorkItem(state => ProcessData(recvArgs));
            }
        }

        public void ProcessData(SocketAsyncEventArgs e)
        {
            if (e.SocketError != SocketError.Success)
            {
                Disconnect();
                return;
            }

            // A successful read of zero bytes means the peer closed its side.
            if (e.BytesTransferred == 0)
            {
                Disconnect();
                return;
            }

            int pos = 0;

            while (pos < e.BytesTransferred)
            {
                if (dataSizeToReceive == -1)
                {
                    // Example: with 2 header bytes already read and 10 bytes in this read, 2 are
                    // copied, leaving 8 for the payload.
                    int headerBytes = Math.Min(4 - dataSizeBytesRead, e.BytesTransferred - pos);

                    Buffer.BlockCopy(e.Buffer, pos, dataSizeBuffer, dataSizeBytesRead, headerBytes);
                    dataSizeBytesRead += headerBytes;
                    pos += headerBytes;

                    if (dataSizeBytesRead < 4)
                    {
                        // The rest of the header comes with a later read; ReceiveData below is
                        // still called.
                        break;
                    }

                    dataSizeToReceive = BitConverter.ToInt32(dataSizeBuffer, 0);
                    dataSizeBytesRead = 0;

                    if (dataSizeToReceive < 0 || dataSizeToReceive > maxDataSize)
                    {
                        Disconnect();
                        return;
                    }
                }

                // Takes the smaller of the bytes still missing from this message and the bytes
                // left in this read. A zero-length message copies nothing and is delivered at once
                // as an empty array.
                int bytesToCopy = (int)Math.Min(dataSizeToReceive - receiveBuffer.Length, e.BytesTransferred - pos);

                receiveBuffer.Write(e.Buffer, pos, bytesToCopy);
                pos += bytesToCopy;

                if (receiveBuffer.Length >= dataSizeToReceive)
                {
                    if (DataReceived != null)
                    {
                        DataReceived(this, receiveBuffer.ToArray());
                    }

                    dataSizeToReceive = -1;
                    // A new stream restarts Length at 0, which the copy size above relies on for
                    // the next message.
                    receiveBuffer = new MemoryStream();
                }
            }

            // The receive is started again after every processed read.
            ReceiveData();
        }

        protected void OnDataReceived(object sender, SocketAsyncEventArgs e)
        {
            ProcessData(e);
        }

        public void SendData(byte[] dataBuffer, int length)
        {
            if (!TCPSocket.Connected)
            {
                return;
            }

            byte[] sendBuffer = new byte[4 + length];

            // Uses the same byte order that ProcessData reads the header with.
            byte[] dataLength = BitConverter.GetBytes(length);

            Buffer.BlockCopy(dataLength, 0, sendBuffer, 0, 4);
            Buffer.BlockCopy(dataBuffer, 0, sendBuffer, 4, length);

            SocketAsyncEventArgs sendArgs = new SocketAsyncEventArgs();
            sendArgs.UserToken = TCPSocket;
            sendArgs.SetBuffer(sendBuffer, 0, sendBuffer.Length);
            sendArgs.Completed += new EventHandler<SocketAsyncEventArgs>(DataSent);

            // A synchronous completion does not raise Completed, so the result is checked
            // directly.
            if (!TCPSocket.SendAsync(sendArgs))
            {
                DataSent(TCPSocket, sendArgs);
            }
        }

        protected void DataSent(object sender, SocketAsyncEventArgs e)
        {
            if (e.SocketError != SocketError.Success)
            {
                Disconnect();
            }
        }

        public void Disconnect()
        {
            // Shutdown is attempted only while connected; Close is always called, then listeners
            // are told.
            if (TCPSocket.Connected)
            {
                TCPSocket.Shutdown(SocketShutdown.Both);
            }
            TCPSocket.Close();

            if (ClientDisconnected != null)
            {
                ClientDisconnected(this);
            }

        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

    }
}
