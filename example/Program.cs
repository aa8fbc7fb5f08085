/*
 * Runs a loopback echo demo: the server side echoes each received message, the client prints each
 * echo, and every argument is sent as UTF-8 before the client disconnects. The exit code reports
 * whether the server saw the disconnect.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SYROFEN
{
    public class Program
    {
        public static int Main(string[] args)
        {
            TimeSpan waitTime = TimeSpan.FromSeconds(5);
            // Port 0 lets the OS pick a free port. The listener stops after accepting the single
            // connection.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();

            ClientData client = new ClientData();
            client.TCPSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            client.TCPSocket.Connect(listener.LocalEndpoint);

            ClientData server = new ClientData();
            server.TCPSocket = listener.AcceptSocket();
            listener.Stop();

            // Handlers are attached before Name is set and ReceiveData starts, so the connected
            // line and any early data or disconnect are not missed.
            ManualResetEventSlim disconnected = new ManualResetEventSlim();
            server.PropertyChanged += (sender, e) => Console.WriteLine(server.Name + " connected");
            server.DataReceived += (sender, data) => sender.SendData(data, data.Length);
            server.ClientDisconnected += sender =>
            {
                Console.WriteLine(sender.Name + " disconnected");
                disconnected.Set();
            };
            server.Name = server.TCPSocket.RemoteEndPoint.ToString();
            server.ReceiveData();

            // Each Set releases one wait, so each send pairs with one echo. A lost echo only
            // delays the loop by waitTime.
            AutoResetEvent echoed = new AutoResetEvent(false);
            client.DataReceived += (sender, data) =>
            {
                Console.WriteLine("echo: " + Encoding.UTF8.GetString(data));
                echoed.Set();
            };
            client.ReceiveData();

            foreach (string arg in args)
            {
                byte[] message = Encoding.UTF8.GetBytes(arg);
                client.SendData(message, message.Length);
                echoed.WaitOne(waitTime);
            }

            client.Disconnect();
            // Returns 0 if ClientDisconnected fires within five seconds, otherwise 1.
            return disconnected.Wait(waitTime) ? 0 : 1;
        }
    }
}
