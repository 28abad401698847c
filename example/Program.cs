/*
 * Starts the cloud UDP server, polls for up to 5 s until its listener records a device, then sends
 * that device one command that carries only its SN and no address. It prints the reply, the
 * recorded devices and the run-info rows. The three wgTools lists are read by index in step, so
 * entry i of each describes one device. The exit code is 0 only when the send returns a positive
 * result.
 */
using System;
using System.Threading;
using VALMEDOR.Core;

namespace VALMEDOR.Example
{
    // Runs the cloud server where App.config binds it, waits for a device to register,
    // and sends that device a command routed by its SN.
    internal static class Program
    {
        private static int Main()
        {
            using (var server = new wgUdpServer4Cloud())
            {
                Console.WriteLine($"cloud server on {wgTools.UDPCloudIP}:{wgTools.UDPCloudShortPort}, waiting for a device");
                // Polls at most 50 × 100 ms = 5 s and stops early once the server's listener has
                // recorded any SN.
                for (int i = 0; i < 50 && wgTools.arrSNReceived.Count == 0; i++)
                {
                    Thread.Sleep(100);
                }
                if (wgTools.arrSNReceived.Count == 0)
                {
                    Console.WriteLine("no device registered within 5 s: nothing sent");
                    return 1;
                }

                // The first device recorded is the target.
                uint sn = (uint)wgTools.arrSNReceived[0];
                byte[] cmd = new byte[WGPacket.MinSize];
                // Byte 1 carries the function code and bytes 4–7 carry the SN, the same layout the
                // tests' Packet helper gives a 64-byte packet.
                cmd[1] = 0x20;
                BitConverter.GetBytes(sn).CopyTo(cmd, 4);
                byte[] recv = null;
                // no address given: the server routes the command by its SN
                int ret = server.udp_get_notries(cmd, 300, 0, "", 0, ref recv);
                Console.WriteLine($"udp_get_notries to SN {sn} returned {ret}");
                Console.WriteLine("reply: " + (recv == null ? "none" : BitConverter.ToString(recv)));

                Console.WriteLine("devices recorded:");
                for (int i = 0; i < wgTools.arrSNReceived.Count; i++)
                {
                    Console.WriteLine($"  {wgTools.arrSNReceived[i]} {wgTools.arrSNIP[i]}:{wgTools.arrSNPort[i]}");
                }
                Console.WriteLine("run-info rows:");
                foreach (InfoRow row in wgRunInfoLog.getEvents())
                {
                    Console.WriteLine($"  {row.desc}: {row.information}");
                }
                // Any result of zero or below, including no reply, counts as failure.
                return ret > 0 ? 0 : 1;
            }
        }
    }
}
