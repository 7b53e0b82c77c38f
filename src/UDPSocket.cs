/*
 * Listens on one UDP port on a background thread and raises a volatile flag once a datagram
 * decoding to exactly ATMSureUpdate arrives; other code polls the flag. Open must be called once
 * after construction, and nothing here ever clears the flag.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TaltaVio
{
    // 監聽 ATM 升級確認訊息
    public class UDPSocket
    {
        private int ListenPort;

        // 收到 ATMSureUpdate 時為 true
        public volatile bool ATMSureUpdate = false;

        public UDPSocket(int listenPort, int sendPort, int remotePort)
        {
            ListenPort = listenPort;
        }

        // 在背景監聽第一個 Port
        public void Open()
        {
            UdpClient client = new UdpClient(ListenPort);
            Thread thread = new Thread(() => Receive(client));
            thread.IsBackground = true;
            thread.Start();
        }

        private void Receive(UdpClient client)
        {
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                // The whole datagram must match exactly, so a trailing newline or space leaves the
                // flag unchanged.
                if (Encoding.UTF8.GetString(client.Receive(ref remote)) == "ATMSureUpdate")
                {
                    ATMSureUpdate = true;
                }
            }
        }
    }
}
