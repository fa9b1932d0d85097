/*
 * Tests the real MainForm with one saved TCP client bridge that it restores at start-up. Each test
 * saves an AppConfig with auto-start on, shows the form, and pumps the message loop until the
 * bridge list holds one item. It then accepts the bridge's connection on the test listener.
 * Exchange moves text each way between a serial peer and that socket. The tests then read the log
 * text box for the restore notice and for data lines in plain hex, hex-dump or no form at all,
 * depending on the settings.
 */
using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;
using static VirtualSerialTcpBridge.Tests.TestSupport;

namespace VirtualSerialTcpBridge.Tests
{
    /// <summary>
    /// The main window with one saved TCP client bridge that it restores at start-up.
    /// </summary>
    public class MainFormTests : IDisposable
    {
        private readonly TcpListener listener = StartListener();
        private MainForm form;
        private TcpClient client;

        public MainFormTests()
        {
            Reset();
        }

        public void Dispose()
        {
            client?.Close();
            form?.Close();
            form?.Dispose();
            listener.Stop();
        }

        /// <summary>
        /// The log is found as the read-only multiline text box.
        /// </summary>
        private TextBox Log => Find<TextBox>(form, box => box.ReadOnly && box.Multiline);

        private NetworkStream StartRestored(AppConfig config)
        {
            config.AutoStartLastBridges = true;
            config.SavedBridges = new[] { TcpConfig(Port(listener)) };
            ConfigManager.SaveConfig(config);

            form = new MainForm();
            form.Show();
            // The first ListBox found holds the bridges, and one item means the saved bridge was
            // started.
            Pump(() => Find<ListBox>(form, box => true).Items.Count == 1);
            // The accept blocks until the restored bridge has dialled the listener's port.
            client = listener.AcceptTcpClient();
            return client.GetStream();
        }

        /// <summary>
        /// Sends one line each way and waits, with the message loop running, until both arrive.
        /// </summary>
        private void Exchange(SerialPort peer, NetworkStream stream, string up, string down)
        {
            peer.Write(up);
            Assert.Equal(up, PumpDuring(() => ReadStream(stream, up.Length)));
            Write(stream, down);
            Assert.Equal(down, PumpDuring(() => ReadSerial(peer, down.Length)));
        }

        [Fact]
        public void SavedBridge_IsRestoredAtStartup()
        {
            var stream = StartRestored(new AppConfig());
            using (var peer = OpenPeer())
                Exchange(peer, stream, "restored", "ok");

            // Waits for the last data line, the two bytes of ok, before checking the earlier
            // lines.
            Pump(() => Log.Text.Contains("TCP->串口: 2 字节"));
            Assert.Contains("✓ 成功恢复 1/1 个桥接", Log.Text);
            // Eight is the length of restored.
            Assert.Contains("串口->TCP: 8 字节", Log.Text);
        }

        [Fact]
        public void HexDumpCheckBox_SwitchesTheFormatOfARunningBridge()
        {
            var stream = StartRestored(new AppConfig());
            var hexDump = Find<CheckBox>(form, box => box.Text == "HexDump格式");
            using (var peer = OpenPeer())
            {
                hexDump.Checked = false;
                Exchange(peer, stream, "short", "s");
                Pump(() => Log.Text.Contains("ASCII: s"));
                // With the box cleared, the five bytes of short appear as a plain hex line rather
                // than as a hex dump.
                Assert.Contains("Hex: 73 68 6F 72 74", Log.Text);
                Assert.DoesNotContain("HexDump:", Log.Text);

                hexDump.Checked = true;
                Exchange(peer, stream, "dump", "d");
                Pump(() => Log.Text.Contains("|d"));
                Assert.Contains("HexDump:", Log.Text);
            }
            // Ticking the box is expected to save ShowHexDump to the config, and the last state
            // set was checked.
            Assert.True(ConfigManager.LoadConfig().ShowHexDump);
        }

        [Fact]
        public void DataPreviewOff_LeavesDataLinesOutOfTheLog()
        {
            var stream = StartRestored(new AppConfig { ShowDataPreview = false });
            using (var peer = OpenPeer())
                Exchange(peer, stream, "hidden", "h");

            // The data lines would be handed to the log right after the bytes are forwarded.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // Keeps the message loop running for half a second so that any late data lines could
            // reach the log.
            Pump(() => watch.ElapsedMilliseconds > 500);
            Assert.Contains("✓ 成功恢复 1/1 个桥接", Log.Text);
            // Every data line format carries 字节, so its absence means that no data line was
            // logged.
            Assert.DoesNotContain("字节", Log.Text);
        }
    }
}
