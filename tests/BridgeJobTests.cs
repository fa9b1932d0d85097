/*
 * Tests the bridges end to end through VirtualSerialManager. Each test creates a bridge on the
 * bridge COM port and opens a peer serial port with OpenPeer. It drives the network side with a
 * loopback TcpListener, a TcpClient, or the mosquitto command-line tools. The data lines the
 * bridge raises go into a concurrent queue, which each test polls after the traffic to check
 * direction, byte count and format. The constructor calls Reset before each test, and Dispose
 * stops every bridge the manager still holds.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static VirtualSerialTcpBridge.Tests.TestSupport;

namespace VirtualSerialTcpBridge.Tests
{
    /// <summary>
    /// The bridges as MainForm makes them: through VirtualSerialManager.CreateBridge, with the data
    /// lines taken from the bridge that GetBridge returns.
    /// </summary>
    public class BridgeJobTests : IDisposable
    {
        private readonly VirtualSerialManager manager = new VirtualSerialManager();
        /// <summary>
        /// Lines may be added by whichever thread raises OnDataReceived while the test thread reads
        /// the count, and the concurrent queue allows both without a lock.
        /// </summary>
        private readonly ConcurrentQueue<string> dataLines = new ConcurrentQueue<string>();

        public BridgeJobTests()
        {
            Reset();
        }

        public void Dispose()
        {
            manager.StopAllBridges();
        }

        private async Task CreateBridge(BridgeConfig config)
        {
            Assert.True(await manager.CreateBridge(config));
            // The handler is attached only after CreateBridge reports success, so any line raised
            // before this point is not collected; the tests send nothing until CreateBridge has
            // returned.
            manager.GetBridge(config.ComPortName).OnDataReceived += dataLines.Enqueue;
        }

        [Fact]
        public async Task TcpClientBridge_CarriesBytesBothWaysAndLogsHexDump()
        {
            var listener = StartListener();
            try
            {
                await CreateBridge(TcpConfig(Port(listener)));
                using (var peer = OpenPeer())
                using (var client = await listener.AcceptTcpClientAsync())
                {
                    var stream = client.GetStream();
                    peer.Write("ping");
                    Assert.Equal("ping", ReadStream(stream, 4));
                    Write(stream, "pong");
                    Assert.Equal("pong", ReadSerial(peer, 4));
                }
            }
            finally
            {
                listener.Stop();
            }

            // The wait gives up after TimeoutMs without failing, so a missing line shows up as a
            // failed Contains below rather than as a hang.
            SpinWait.SpinUntil(() => dataLines.Count >= 2, TimeoutMs);
            // The first dump row, at offset 00000000, must show the four bytes written as ping, in
            // hex.
            Assert.Contains(dataLines, line => line.StartsWith("串口->TCP: 4 字节") && line.Contains("HexDump:") && line.Contains("00000000: 70 69 6E 67"));
            // The reply is matched by its text after a bar in the line, not by its hex.
            Assert.Contains(dataLines, line => line.StartsWith("TCP->串口: 4 字节") && line.Contains("|pong"));
        }

        [Fact]
        public async Task TcpClientBridge_WithAutoReconnect_CarriesBytesOverTheNewConnection()
        {
            var listener = StartListener();
            int port = Port(listener);
            var config = TcpConfig(port);
            // With AutoReconnect on, the bridge is expected to dial the same port again after its
            // first connection is closed.
            config.AutoReconnect = true;
            config.ReconnectInterval = 1;
            await CreateBridge(config);
            using (var peer = OpenPeer())
            {
                // The first connection is accepted and dropped at once. The listener is then
                // restarted on the same port, so the next accept can only be the reconnection.
                listener.AcceptTcpClient().Close();
                listener.Stop();
                listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                try
                {
                    // Serial bytes written to the closed connection are what makes the bridge see it.
                    var accept = listener.AcceptTcpClientAsync();
                    // Polls about every 200 ms until the new accept completes or TimeoutMs runs
                    // out; the assert below tells the two outcomes apart.
                    SpinWait.SpinUntil(() => { peer.Write("lost"); Thread.Sleep(200); return accept.IsCompleted; }, TimeoutMs);
                    Assert.True(accept.IsCompleted, "no reconnect");
                    using (var client = await accept)
                    {
                        var stream = client.GetStream();
                        Write(stream, "down");
                        Assert.Equal("down", ReadSerial(peer, 4));
                        peer.Write("up");
                        // Several rounds of lost may already have reached the new connection, so
                        // the read goes on one byte at a time until the text ends in up, instead
                        // of reading exactly two bytes.
                        string received = "";
                        while (!received.EndsWith("up"))
                            received += ReadStream(stream, 1);
                    }
                }
                finally
                {
                    listener.Stop();
                }
            }
        }

        [Fact]
        public async Task TcpServerBridge_CarriesBytesBothWays()
        {
            // In server mode the bridge listens on this port itself, and the test connects to it
            // as the TCP client.
            int port = FreePort();
            await CreateBridge(TcpConfig(port, isServer: true));
            using (var peer = OpenPeer())
            using (var client = new TcpClient("127.0.0.1", port))
            {
                var stream = client.GetStream();
                Write(stream, "down");
                Assert.Equal("down", ReadSerial(peer, 4));
                peer.Write("up");
                Assert.Equal("up", ReadStream(stream, 2));
            }
        }

        /// <summary>
        /// A fresh IMEI from GenerateImei gives each bridge its own pair of topics on the broker.
        /// </summary>
        private static BridgeConfig MqttConfig(int port)
        {
            return new BridgeConfig
            {
                ComPortName = BridgePort, Mode = BridgeMode.MQTT, MqttBroker = "127.0.0.1", MqttPort = port,
                Imei = ConfigManager.GenerateImei()
            };
        }

        /// <summary>
        /// mosquitto_sub and mosquitto_pub are the other side: serial bytes come out on
        /// /sys/p2p/{IMEI}/sub, and a message on /sys/p2p/{IMEI}/pub goes into the serial port.
        /// </summary>
        private async Task AssertMqttBridgeCarriesBytes(BridgeConfig config, string login)
        {
            await CreateBridge(config);
            using (var peer = OpenPeer())
            using (var sub = Start("mosquitto_sub", $"-h 127.0.0.1 -p {config.MqttPort} {login} -t /sys/p2p/{config.Imei}/sub -C 1 -W 10"))
            {
                Thread.Sleep(1000); // time for mosquitto_sub to subscribe
                peer.Write("serial-up");
                // mosquitto_sub prints each payload on its own line, so one ReadLine yields the
                // forwarded serial bytes.
                Assert.Equal("serial-up", sub.StandardOutput.ReadLine());

                Start("mosquitto_pub", $"-h 127.0.0.1 -p {config.MqttPort} {login} -t /sys/p2p/{config.Imei}/pub -m mqtt-down").WaitForExit();
                // Nine is the length of mqtt-down.
                Assert.Equal("mqtt-down", ReadSerial(peer, 9));
            }

            SpinWait.SpinUntil(() => dataLines.Count >= 2, TimeoutMs);
            // serial-up and mqtt-down are both nine bytes long, which is why the two lines carry
            // the same count.
            Assert.Contains(dataLines, line => line.StartsWith("串口->MQTT: 9 字节"));
            Assert.Contains(dataLines, line => line.StartsWith("MQTT->串口: 9 字节"));
        }

        [Fact]
        public async Task MqttBridge_CarriesBytesThroughBroker()
        {
            // An empty login passes no credentials, so this test needs a broker already listening
            // on loopback port 1883 that admits clients without credentials.
            await AssertMqttBridgeCarriesBytes(MqttConfig(1883), "");
        }

        [Fact]
        public async Task MqttBridge_LogsInToBrokerThatRequiresIt_AndFailsWithWrongPassword()
        {
            // A GUID-named folder keeps the password file and broker config of each run apart.
            string folder = Path.Combine(Path.GetTempPath(), "broker-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string passwords = Path.Combine(folder, "passwords");
            // -c creates the password file and -b takes the user name bridge and the password
            // secret from the command line.
            Start("mosquitto_passwd", $"-c -b {passwords} bridge secret").WaitForExit();
            int port = FreePort();
            string conf = Path.Combine(folder, "mosquitto.conf");
            // The broker listens only on loopback at the free port and refuses clients that do not
            // log in with a user from the password file.
            File.WriteAllText(conf, $"listener {port} 127.0.0.1\nallow_anonymous false\npassword_file {passwords}\nuser root\n");

            using (var broker = Start("mosquitto", $"-c {conf}"))
            {
                try
                {
                    // Probes until the broker accepts a TCP connection, closing each probe
                    // straight away.
                    SpinWait.SpinUntil(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } }, TimeoutMs);

                    var config = MqttConfig(port);
                    config.MqttUsername = "bridge";
                    config.MqttPassword = "wrong";
                    // A refused login must make CreateBridge return false and leave no bridge
                    // registered under the port.
                    Assert.False(await manager.CreateBridge(config));
                    Assert.Null(manager.GetBridge(BridgePort));

                    config.MqttPassword = "secret";
                    await AssertMqttBridgeCarriesBytes(config, "-u bridge -P secret");
                }
                finally
                {
                    // The finally block kills the broker process even when an assertion above
                    // fails.
                    manager.StopAllBridges();
                    broker.Kill();
                }
            }
        }
    }
}
