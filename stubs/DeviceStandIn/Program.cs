// A plain stand-in for an access controller (a device), not a real one: it registers with the
// cloud server by one status packet, then answers each packet it receives by sending it back.
using System;
using System.Net;
using System.Net.Sockets;

namespace DeviceStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: DeviceStandIn.exe <server ip> <server port> <SN> [seconds to run]");
                return 2;
            }
            var server = new IPEndPoint(IPAddress.Parse(args[0]), int.Parse(args[1]));
            uint sn = uint.Parse(args[2]);
            DateTime end = args.Length > 3 ? DateTime.Now.AddSeconds(double.Parse(args[3])) : DateTime.MaxValue;

            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                // status packet: function 0x20, SN at offset 4, byte 51 >= 19
                byte[] status = new byte[64];
                status[1] = 0x20;
                BitConverter.GetBytes(sn).CopyTo(status, 4);
                status[51] = 19;
                udp.Send(status, status.Length, server);
                Console.WriteLine($"device {sn} sent its status packet to {server}");

                udp.Client.ReceiveTimeout = 500;
                while (DateTime.Now < end)
                {
                    IPEndPoint from = null;
                    byte[] pkt;
                    try
                    {
                        pkt = udp.Receive(ref from);
                    }
                    catch (SocketException)
                    {
                        continue; // nothing yet: look at the time again
                    }
                    Console.WriteLine($"device {sn} got from {from}: {BitConverter.ToString(pkt)}");
                    udp.Send(pkt, pkt.Length, from);
                }
            }
            return 0;
        }
    }
}
