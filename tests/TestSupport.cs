using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// The tests share one serial pair and one broker, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VirtualSerialTcpBridge.Tests
{
    /// <summary>
    /// The pair and broker that stubs/run.sh provides: the program bridges /dev/ttyUSB90, the
    /// tests talk on /dev/ttyUSB91.
    /// </summary>
    public static class TestSupport
    {
        public const string BridgePort = "/dev/ttyUSB90";
        public const string PeerPort = "/dev/ttyUSB91";
        public const int TimeoutMs = 10000;

        static TestSupport()
        {
            // ConfigManager reads the folder once, so it is pointed at a fresh one before first use.
            string folder = Path.Combine(Path.GetTempPath(), "bridge-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            Application.DoEvents(); // connects to the display now, before any bridge thread runs
        }

        /// <summary>
        /// Starts each test with no config file and the program's default data format.
        /// </summary>
        public static void Reset()
        {
            File.Delete(ConfigManager.GetConfigFilePath());
            DataFormatter.ShowHexDump = true;
        }

        public static SerialPort OpenPeer()
        {
            var peer = new SerialPort(PeerPort, 9600) { ReadTimeout = TimeoutMs, WriteTimeout = TimeoutMs };
            peer.Open();
            peer.DiscardInBuffer();
            return peer;
        }

        public static TcpListener StartListener()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return listener;
        }

        public static int Port(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

        public static int FreePort()
        {
            var listener = StartListener();
            int port = Port(listener);
            listener.Stop();
            return port;
        }

        public static BridgeConfig TcpConfig(int port, bool isServer = false)
        {
            return new BridgeConfig { ComPortName = BridgePort, TcpHost = "127.0.0.1", TcpPort = port, IsServer = isServer };
        }

        public static string ReadSerial(SerialPort peer, int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
                read += peer.Read(buffer, read, count - read);
            return Encoding.ASCII.GetString(buffer);
        }

        public static string ReadStream(Stream stream, int count)
        {
            stream.ReadTimeout = TimeoutMs;
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    throw new EndOfStreamException();
                read += n;
            }
            return Encoding.ASCII.GetString(buffer);
        }

        public static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Runs the program's message loop on this thread until the condition holds.
        /// </summary>
        public static void Pump(Func<bool> until, int timeout = TimeoutMs)
        {
            var watch = Stopwatch.StartNew();
            while (!until())
            {
                Assert.True(watch.ElapsedMilliseconds < timeout, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Does blocking work off this thread while the message loop keeps running, since the
        /// bridges hand their log lines to the UI thread.
        /// </summary>
        public static T PumpDuring<T>(Func<T> work)
        {
            var task = Task.Run(work);
            Pump(() => task.IsCompleted);
            return task.Result;
        }

        public static IEnumerable<Control> AllControls(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (var grandChild in AllControls(child))
                    yield return grandChild;
            }
        }

        public static T Find<T>(Form form, Func<T, bool> match) where T : Control
        {
            return AllControls(form).OfType<T>().Single(match);
        }

        /// <summary>
        /// Starts a program with its standard output redirected to the test.
        /// </summary>
        public static Process Start(string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            return Process.Start(info);
        }
    }
}
