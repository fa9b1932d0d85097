/*
 * These tests check three things: the bridge manager's rules for creating, rejecting and removing
 * bridges, the save and load of settings through the config file, and the exact strings the data
 * formatter produces. xUnit builds a new class instance for each test. Each ManagerRuleTests
 * instance therefore gets its own manager and loopback listener, and Dispose stops both
 * afterwards. Reset deletes the config file and restores the default format before each manager
 * and config test.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;
using static VirtualSerialTcpBridge.Tests.TestSupport;

namespace VirtualSerialTcpBridge.Tests
{
    public class ManagerRuleTests : IDisposable
    {
        private readonly VirtualSerialManager manager = new VirtualSerialManager();
        /// <summary>
        /// The listener binds to port 0, so the OS picks a free loopback port, and the TCP configs
        /// aim their bridges at it.
        /// </summary>
        private readonly System.Net.Sockets.TcpListener listener = StartListener();

        public ManagerRuleTests()
        {
            Reset();
        }

        public void Dispose()
        {
            // Every test bridges the same BridgePort, so its bridges are stopped here before the
            // next test opens that port.
            manager.StopAllBridges();
            listener.Stop();
        }

        [Fact]
        public async Task PortThatIsNotThere_GivesFalseAndNoEntry()
        {
            var config = TcpConfig(Port(listener));
            config.ComPortName = "/dev/ttyUSB99";
            // A device that does not exist yields false instead of an exception, and nothing is
            // left registered under its name.
            Assert.False(await manager.CreateBridge(config));
            Assert.False(manager.IsPortInUse("/dev/ttyUSB99"));
            Assert.Empty(manager.GetAllBridgeConfigs());
        }

        [Fact]
        public async Task SamePortTwice_Throws()
        {
            Assert.True(await manager.CreateBridge(TcpConfig(Port(listener))));
            // A second config on a port already in use throws, unlike the plain false for a
            // missing device. The first bridge stays the only active one.
            await Assert.ThrowsAsync<InvalidOperationException>(() => manager.CreateBridge(TcpConfig(Port(listener))));
            Assert.Single(manager.GetActiveBridges());
        }

        [Fact]
        public async Task CreateBridgesFromConfig_CountsOnlyTheBridgesItStarted()
        {
            var missing = TcpConfig(Port(listener));
            missing.ComPortName = "/dev/ttyUSB99";
            // In order, the first config starts, the missing port fails, and the third repeats the
            // first's port. The awaited call does not throw, so that repeat is only left
            // uncounted, giving 1.
            var configs = new[] { TcpConfig(Port(listener)), missing, TcpConfig(Port(listener)) };

            Assert.Equal(1, await manager.CreateBridgesFromConfig(configs));
            Assert.Equal(new[] { configs[0] }, manager.GetAllBridgeConfigs());
        }

        [Fact]
        public async Task RemoveBridge_StopsTheBridgeAndFreesItsPort()
        {
            Assert.True(await manager.CreateBridge(TcpConfig(Port(listener))));
            var bridge = manager.GetBridge(BridgePort);

            // The bridge object was fetched beforehand, so this checks that removal deactivates it
            // as well as unregistering the port. The new create then succeeds.
            manager.RemoveBridge(BridgePort);
            Assert.False(bridge.IsActive);
            Assert.False(manager.IsPortInUse(BridgePort));
            Assert.True(await manager.CreateBridge(TcpConfig(Port(listener))));
        }
    }

    public class ConfigManagerTests
    {
        public ConfigManagerTests()
        {
            Reset();
        }

        [Fact]
        public void SavedConfig_LoadsWithItsBridges()
        {
            var mqtt = new BridgeConfig { ComPortName = BridgePort, Mode = BridgeMode.MQTT, Imei = "861234567890123", MqttUsername = "u" };
            // One TCP server config and one MQTT config are saved so the reload can check fields
            // of both kinds.
            ConfigManager.SaveConfig(new AppConfig { AutoStartLastBridges = true, ShowHexDump = false, MaxLogLines = 42, SavedBridges = new[] { TcpConfig(9000, true), mqtt } });

            var loaded = ConfigManager.LoadConfig();
            Assert.True(loaded.AutoStartLastBridges);
            Assert.False(loaded.ShowHexDump);
            Assert.Equal(42, loaded.MaxLogLines);
            Assert.Equal(2, loaded.SavedBridges.Length);
            Assert.True(loaded.SavedBridges[0].IsServer);
            Assert.Equal(9000, loaded.SavedBridges[0].TcpPort);
            Assert.Equal(BridgeMode.MQTT, loaded.SavedBridges[1].Mode);
            Assert.Equal("861234567890123", loaded.SavedBridges[1].Imei);
            Assert.Equal("u", loaded.SavedBridges[1].MqttUsername);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("  \n")]
        [InlineData("{ not json")]
        public void MissingBlankOrUnparsableFile_GivesDefaults(string content)
        {
            // The null case has no file at all because Reset deleted it. The others need the
            // config folder created first.
            if (content != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigManager.GetConfigFilePath()));
                File.WriteAllText(ConfigManager.GetConfigFilePath(), content);
            }

            var config = ConfigManager.LoadConfig();
            Assert.False(config.AutoStartLastBridges);
            Assert.True(config.ShowHexDump);
            Assert.Empty(config.SavedBridges);
        }
    }

    public class DataFormatterTests
    {
        [Fact]
        public void HexDump_PadsTheLastRowAndNotesTruncation()
        {
            // The bytes are 0x41 up to 0x54, printable letters, so the ASCII column is easy to
            // predict.
            var data = new byte[20];
            for (int i = 0; i < data.Length; i++)
                data[i] = (byte)(0x41 + i);

            // With 20 bytes and a limit of 18, row 0 holds 16 bytes and row 1 holds two, padded to
            // full width. A third row notes the truncation, and a limit of 20 adds no note.
            string[] rows = DataFormatter.ToHexDump(data, 18).TrimEnd().Split('\n');
            Assert.Equal(3, rows.Length);
            Assert.Equal("00000000: 41 42 43 44 45 46 47 48  49 4A 4B 4C 4D 4E 4F 50  |ABCDEFGHIJKLMNOP|", rows[0].TrimEnd('\r'));
            Assert.Equal("00000010: 51 52" + new string(' ', 44) + " |QR              |", rows[1].TrimEnd('\r'));
            Assert.Equal("... (显示前18字节，总共20字节)", rows[2].TrimEnd('\r'));
            Assert.DoesNotContain("...", DataFormatter.ToHexDump(data, 20));
        }

        [Fact]
        public void ShortForm_EscapesAndCapsEachLine()
        {
            var data = new byte[] { 0x68, 0x0D, 0x0A, 0x09, 0x00, 0x7F };
            // CR, LF and tab get letter escapes, while 0x00 and 0x7F get two-digit hex escapes.
            Assert.Equal("h\\r\\n\\t\\x00\\x7F", DataFormatter.ToAsciiString(data));
            Assert.Equal("68 0D... (6字节)", DataFormatter.ToHexString(data, 2));

            string log = DataFormatter.FormatDataLog("串口->TCP", data, false);
            // CRLF is normalized so the expected text holds whatever newline the formatter emits.
            Assert.Equal("串口->TCP: 6 字节\nHex: 68 0D 0A 09 00 7F\nASCII: h\\r\\n\\t\\x00\\x7F", log.Replace("\r\n", "\n"));
            Assert.Equal("串口->TCP: 无数据", DataFormatter.FormatDataLog("串口->TCP", new byte[0]));
        }
    }
}
