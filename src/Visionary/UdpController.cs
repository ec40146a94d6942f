using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Visionary
{
    /// <summary>
    /// Handles all communications with a UDP device.
    /// </summary>
    public class UdpController : IDisposable
    {
        /// <summary>
        /// IPAddress.Parse throws FormatException if ip is not a literal address; host names are
        /// not resolved.
        /// </summary>
        public UdpController(string ip, int port)
        {
            IpAddress = ip;
            Port = port;
            RemoteEndPoint = new IPEndPoint(IPAddress.Parse(IpAddress), Port);
        }

        /// <summary>
        /// Initialised with an empty handler so raising it never needs a null check.
        /// </summary>
        public event EventHandler<UdpErrorEventArgs> UdpError = (Object sender, UdpErrorEventArgs e) => { };

        private string IpAddress { get; set; }

        private int Port { get; set; }

        private IPEndPoint RemoteEndPoint { get; set; }

        public void Dispose()
        {
        }

        public void Connect()
        {
        }

        public void Disconnect()
        {
        }

        /// <summary>
        /// Sends a command to the device and optionally waits for its response.
        /// </summary>
        /// <param name="data">The command to send to the device</param>
        /// <param name="responseAction">The handler for the response</param>
        public void SendData(string data, Action<string> responseAction)
        {
            // A new socket is created per call; both timeouts are 5000 ms.
            using (UdpClient udpClient = new UdpClient { Client = { SendTimeout = 5000, ReceiveTimeout = 5000 } })
            {
                try
                {
                    // Connecting the UDP client fixes the default destination, so Send needs no
                    // endpoint.
                    udpClient.Connect(RemoteEndPoint);

                    // Sends a message to the host to which you have connected.
                    udpClient.Send(Encoding.ASCII.GetBytes(data), Encoding.ASCII.GetBytes(data).Length);

                    // With a null responseAction the call is send-only and returns without
                    // waiting.
                    if (responseAction != null)
                    {
                        var endPoint = RemoteEndPoint;
                        // Blocks up to ReceiveTimeout (5 s) for a single datagram; only the first
                        // reply is passed on.
                        var receivedData = udpClient.Receive(ref endPoint);
                        var response = Encoding.ASCII.GetString(receivedData);

                        responseAction(response);
                    }
                }
                catch (SocketException)
                {
                    // A send or receive failure, the receive timeout among them, raises the event.
                    // The event carries the original command and handler so a subscriber can
                    // resend it.
                    UdpError(this, new UdpErrorEventArgs(data, responseAction));
                }
                catch (Exception)
                {
                }
                finally
                {
                    udpClient.Dispose();
                }
            }
        }

        [Obsolete]
        public void SendDataAsync(string data, Action<string> responseAction)
        {
            // UDP Response Handling
            UdpClient udpClient = new UdpClient();
            udpClient.Client.SendTimeout = 5000;
            udpClient.Client.ReceiveTimeout = 5000;

            using (udpClient)
            {
                udpClient.Connect(RemoteEndPoint);
                // Sends a message to the host to which you have connected.
                udpClient.Send(Encoding.ASCII.GetBytes(data), Encoding.ASCII.GetBytes(data).Length);
                // Waits at most 3 s for a reply, shorter than the 5 s socket timeouts.
                TimeSpan timeSpan = TimeSpan.FromSeconds(3);

                // The receive is started after the send, so a reply that arrives very quickly is
                // buffered by the socket rather than lost.
                var ar = udpClient.BeginReceive(null, null);
                ar.AsyncWaitHandle.WaitOne(timeSpan);

                // A reply that does not arrive within 3 s is dropped silently, with no error
                // event.
                if (ar.IsCompleted)
                {
                    try
                    {
                        IPEndPoint remoteIpEndPoint = null;
                        var receiveBytes = udpClient.EndReceive(ar, ref remoteIpEndPoint);
                        var returnData = Encoding.ASCII.GetString(receiveBytes);

                        responseAction.Invoke(returnData);
                    }
                    catch (SocketException)
                    {
                        UdpError(this, new UdpErrorEventArgs(data, responseAction));
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    udpClient.Dispose();
                }
            }
        }
    }
}
