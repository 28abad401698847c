using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using VALMEDOR.Core;
using VALMEDOR.ResStrings;
using Xunit;

// the tests share wgTools' static state and the server's port
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VALMEDOR.Core.Tests
{
    public class CloudServerTests : IDisposable
    {
        /// <summary>
        /// Every test binds this one port, so tests must run one at a time and each must release
        /// the port in Dispose.
        /// </summary>
        const int ServerPort = 61100;
        const uint SN = 223000111;
        // a name no resolver can look up: its first label is longer than DNS allows, so no query is sent
        static readonly string Unresolvable = new string('x', 64) + ".invalid";
        wgUdpServer4Cloud server;
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets a fresh device socket and port.
        /// </summary>
        readonly UdpClient device = NewClient();

        /// <summary>
        /// The lists are static and outlive earlier tests, so they are emptied before any server
        /// starts; the server itself starts only inside each test.
        /// </summary>
        public CloudServerTests()
        {
            wgTools.UDPCloudIP = "127.0.0.1";
            wgTools.UDPCloudShortPort = ServerPort;
            wgTools.arrSNReceived.Clear();
            wgTools.arrSNIP.Clear();
            wgTools.arrSNPort.Clear();
        }

        public void Dispose()
        {
            // server is null when a test never started one or has already closed it.
            server?.Close();
            device.Close();
        }

        static UdpClient NewClient()
        {
            // Port 0 lets the OS choose a free port; the 3 s timeout makes a missing packet throw
            // instead of hanging the test.
            var c = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            c.Client.ReceiveTimeout = 3000;
            return c;
        }

        static int PortOf(UdpClient c) => ((IPEndPoint)c.Client.LocalEndPoint).Port;

        // a packet of the given length with function code fn; SN at offset 4 in a 64-byte packet, else at 8
        static byte[] Packet(byte fn, uint sn, int len = 64)
        {
            var p = new byte[len];
            p[1] = fn;
            // For example, Packet(0x23, SN + 1, 100) puts the SN at bytes 8–11 of a 100-byte
            // packet.
            BitConverter.GetBytes(sn).CopyTo(p, len == 64 ? 4 : 8);
            if (len == 64) p[51] = 19;
            return p;
        }

        static void Send(UdpClient c, byte[] p) => c.Send(p, p.Length, new IPEndPoint(IPAddress.Loopback, ServerPort));

        static byte[] Receive(UdpClient c)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            return c.Receive(ref from);
        }

        // the device answers each packet by sending it back
        void Echo() => new Thread(() =>
        {
            // Receive throws once Dispose closes the device or after 3 s without a packet, and the
            // empty catch lets the thread end.
            try
            {
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    var p = device.Receive(ref from);
                    // Replying to the sender's endpoint sends the packet straight back to the
                    // server's socket.
                    device.Send(p, p.Length, from);
                }
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();

        /// <summary>
        /// Polls up to 200 × 10 ms ≈ 2 s, then checks once more, so a condition met during the last
        /// sleep is still reported.
        /// </summary>
        static bool WaitFor(Func<bool> cond)
        {
            for (int i = 0; i < 200 && !cond(); i++) Thread.Sleep(10);
            return cond();
        }

        /// <summary>
        /// -1 means not recorded; any other value indexes the parallel IP and port lists.
        /// </summary>
        static int Recorded(uint sn) => wgTools.arrSNReceived.IndexOf(sn);

        // starts the server and waits until it has bound
        void StartServer()
        {
            // A new run-info row signals that binding finished; WaitFor's result is ignored, so
            // after ~2 s the test goes on anyway.
            int before = wgRunInfoLog.getEvents().Length;
            server = new wgUdpServer4Cloud();
            WaitFor(() => wgRunInfoLog.getEvents().Length > before);
        }

        // starts the server and registers the device under SN
        void StartWithDevice()
        {
            StartServer();
            // The source address of this status packet becomes the device's recorded IP and port.
            Send(device, Packet(0x20, SN));
            Assert.True(WaitFor(() => Recorded(SN) >= 0));
        }

        [Fact]
        public void Start_BindsAtConfiguredAddressAndLogsRunInfo()
        {
            int before = wgRunInfoLog.getEvents().Length;
            server = new wgUdpServer4Cloud();
            // Skip(before) looks only at rows added since this server was built, because the
            // run-info log keeps rows from earlier tests.
            Assert.True(WaitFor(() => wgRunInfoLog.getEvents().Skip(before).Any(r =>
                r.desc == CommonStr.strCloudServer + "-2" && r.information == "IP =127.0.0.1:" + ServerPort)));
        }

        [Fact]
        public void StatusPackets_RecordAndRefreshDeviceAddress()
        {
            StartWithDevice();
            int i = Recorded(SN);
            Assert.Equal("127.0.0.1", wgTools.arrSNIP[i]);
            Assert.Equal(PortOf(device), wgTools.arrSNPort[i]);

            // The same SN from a new port must update entry i in place rather than add a second
            // entry.
            using (var moved = NewClient())
            {
                Send(moved, Packet(0x20, SN));
                Assert.True(WaitFor(() => (int)wgTools.arrSNPort[i] == PortOf(moved)));
                Assert.Single(wgTools.arrSNReceived);

                // A 100-byte packet with its SN at offset 8 is expected to register a new device
                // too.
                Send(moved, Packet(0x23, SN + 1, 100));
                Assert.True(WaitFor(() => Recorded(SN + 1) >= 0));
            }
        }

        [Fact]
        public void UdpGet_ReturnsReplyOrTimesOut()
        {
            StartWithDevice();
            byte[] recv = null;
            var cmd = Packet(0x20, SN);
            // Nothing answers yet, so the call is expected to return -13 and leave recv null.
            Assert.Equal(-13, server.udp_get(cmd, 300, 0, "127.0.0.1", PortOf(device), ref recv));
            Assert.Null(recv);

            Echo();
            Assert.Equal(1, server.udp_get(cmd, 300, 0, "127.0.0.1", PortOf(device), ref recv));
            Assert.Equal(cmd, recv);
        }

        [Fact]
        public void UdpGetNoTries_RoutesBySnOrReturnsAtOnceWhenNotWaiting()
        {
            StartWithDevice();
            byte[] recv = null;
            var cmd = Packet(0x20, SN);
            // xid uint.MaxValue: send and wait for no reply
            Assert.Equal(1, server.udp_get_notries(cmd, 300, uint.MaxValue, "127.0.0.1", PortOf(device), ref recv));
            Echo();
            using (var elsewhere = NewClient())
            {
                // The address given is a socket nobody reads, yet the echoed reply arrives, so the
                // command went to the endpoint recorded for its SN.
                Assert.Equal(1, server.udp_get_notries(cmd, 300, 0, "127.0.0.1", PortOf(elsewhere), ref recv));
            }
            Assert.Equal(cmd, recv);
        }

        [Fact]
        public void UdpGetOnlySend_RoutesBySn()
        {
            StartWithDevice();
            byte[] recv = null;
            var cmd = Packet(0x21, SN);
            using (var elsewhere = NewClient())
            {
                // The address given is never read; the device must still receive the command,
                // found through its SN.
                server.udp_get_onlySend(cmd, 300, 0, "127.0.0.1", PortOf(elsewhere), ref recv);
            }
            Assert.Equal(cmd, Receive(device));
        }

        [Fact]
        public void UdpOnlySend_SendsToAddressOrFailsOnUnresolvableName()
        {
            StartServer();
            var cmd = Packet(0x21, SN);
            Assert.Equal(1, server.UDP_OnlySend(cmd, 300, "127.0.0.1", PortOf(device)));
            Assert.Equal(cmd, Receive(device));
            // Name resolution fails here, so no packet is sent and -13 is returned.
            Assert.Equal(-13, server.UDP_OnlySend(cmd, 300, Unresolvable, PortOf(device)));
        }

        [Fact]
        public void UdpGet4ShortPacket_ReturnsMobileReply()
        {
            StartServer();
            Echo();
            byte[] recv = null;
            var cmd = Packet(0x28, 0);
            cmd[9] = 0xF0;
            Assert.Equal(1, server.udp_get4shortpacket(cmd, 300, 0, "127.0.0.1", PortOf(device), ref recv));
            Assert.Equal(cmd, recv);
        }

        [Fact]
        public void MobileSearches_AreRelayedToRecordedDevices()
        {
            StartWithDevice();
            using (var device2 = NewClient())
            using (var mobile = NewClient())
            {
                Send(device2, Packet(0x20, SN + 1));
                Assert.True(WaitFor(() => Recorded(SN + 1) >= 0));
                foreach (var sn in new[] { SN, SN + 1 })
                {
                    var search = Packet(0x28, sn);
                    search[9] = 0xF0;
                    Send(mobile, search);
                }
                // The relayed packet is expected with byte 1 set to 0x40 and the searched SN kept
                // at offset 4.
                var relayed = Receive(device);
                Assert.Equal(0x40, relayed[1]);
                Assert.Equal(SN, BitConverter.ToUInt32(relayed, 4));
                // the second search is queued while the first is relayed
                Assert.Equal(SN + 1, BitConverter.ToUInt32(Receive(device2), 4));
            }
        }

        [Fact]
        public void GetXidOfCommand_ReadsBytes4To7()
        {
            StartServer();
            var cmd = new byte[64];
            cmd[4] = 0x01; cmd[5] = 0x02; cmd[6] = 0x03; cmd[7] = 0x84;
            // Bytes 01 02 03 84 read little-endian give 0x84030201 = 2214789633, above
            // int.MaxValue, so the result is a long; an 8-byte packet gives -1.
            Assert.Equal(0x84030201L, server.getXidOfCommand(cmd));
            Assert.Equal(-1L, server.getXidOfCommand(new byte[8]));
        }

        [Fact]
        public void GetIPEndByIPAddr_ResolvesEachKindOfAddress()
        {
            IPEndPoint endp = null;
            // Expected return codes: 0 for an empty address, which maps to broadcast port 60000
            // whatever port is passed; 1 for a literal IP; 2 for a host name resolved by DNS; -1
            // when resolution fails.
            Assert.Equal(0, wgUdpServer4Cloud.GetIPEndByIPAddr("", 61234, ref endp));
            Assert.Equal(new IPEndPoint(IPAddress.Broadcast, 60000), endp);
            Assert.Equal(1, wgUdpServer4Cloud.GetIPEndByIPAddr("127.0.0.1", 61234, ref endp));
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, 61234), endp);
            Assert.Equal(2, wgUdpServer4Cloud.GetIPEndByIPAddr("localhost", 61234, ref endp));
            Assert.Equal(-1, wgUdpServer4Cloud.GetIPEndByIPAddr(Unresolvable, 61234, ref endp));
        }

        [Fact]
        public void Close_StopsRecording()
        {
            StartServer();
            server.Close();
            // Clearing the field keeps Dispose from closing the server a second time.
            server = null;
            Send(device, Packet(0x20, SN));
            // A fixed wait is used because the test checks that nothing gets recorded.
            Thread.Sleep(200);
            Assert.Equal(-1, Recorded(SN));
        }

        [Fact]
        public void IsValidRecvCommand_NeedsSameFunctionAndDevice()
        {
            var cmd = Packet(0x20, SN);
            // A reply must match the command's function code and SN, except that a command with SN
            // 0 accepts a reply from any SN.
            Assert.True(wgUdpComm.isValidRecvCommand(cmd, Packet(0x20, SN)));
            Assert.False(wgUdpComm.isValidRecvCommand(cmd, Packet(0x20, SN + 1)));
            Assert.False(wgUdpComm.isValidRecvCommand(cmd, Packet(0x21, SN)));
            Assert.True(wgUdpComm.isValidRecvCommand(Packet(0x20, 0), Packet(0x20, SN + 1)));
        }

        [Fact]
        public void Listener_DropsStrayAndOutOfRangePacketsAndKeepsListening()
        {
            StartServer();
            // A 10-byte packet and SN 500000000 must be dropped without stopping the listener: the
            // valid packet after them is still recorded, as the only entry.
            Send(device, new byte[10]);
            Send(device, Packet(0x20, 500000000));
            Send(device, Packet(0x20, SN));
            Assert.True(WaitFor(() => Recorded(SN) >= 0));
            Assert.Single(wgTools.arrSNReceived);
        }

        [Fact]
        public void FailedBind_IsLogged()
        {
            // The exclusive bind holds the port so the server's own bind must fail and be logged.
            using (var squatter = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ExclusiveAddressUse = true })
            {
                squatter.Bind(new IPEndPoint(IPAddress.Loopback, ServerPort));
                // The log's starting length limits the search to text this server appends.
                long before = File.Exists(wgAppConfig.LogFile) ? new FileInfo(wgAppConfig.LogFile).Length : 0;
                server = new wgUdpServer4Cloud();
                Assert.True(WaitFor(() => File.Exists(wgAppConfig.LogFile) && new FileInfo(wgAppConfig.LogFile).Length > before));
                Assert.Contains("SocketException", File.ReadAllText(wgAppConfig.LogFile).Substring((int)before));
            }
        }
    }
}
