/*
 * Creates and tracks serial-port bridges, picking a TCP or MQTT implementation from each config's
 * mode and keeping running bridges in a dictionary keyed by COM port name. The two wrappers put
 * their concrete bridge behind one interface and re-raise its status and data events. A bridge is
 * stored only after its start reports success. Removal and shutdown stop a bridge before dropping
 * its entry.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;

namespace VirtualSerialTcpBridge
{
    public enum BridgeMode
    {
        TCP,
        MQTT
    }

    // 桥接接口和通用包装器
    public interface IBridge
    {
        bool IsActive { get; }
        BridgeConfig Config { get; }
        Task<bool> StartBridge();
        void StopBridge();
        event Action<string> OnStatusChanged;
        event Action<string> OnDataReceived;
    }

    public class TcpBridgeWrapper : IBridge
    {
        private readonly SerialTcpBridge bridge;

        public BridgeConfig Config { get; }
        public bool IsActive => bridge.IsActive;
        public event Action<string> OnStatusChanged;
        public event Action<string> OnDataReceived;

        public TcpBridgeWrapper(BridgeConfig config)
        {
            Config = config;
            bridge = new SerialTcpBridge(config);
            // The lambdas read the wrapper's events each time they fire, so handlers attached
            // after construction still get messages. With no handlers, the null-conditional call
            // does nothing.
            bridge.OnStatusChanged += (msg) => OnStatusChanged?.Invoke(msg);
            bridge.OnDataReceived += (msg) => OnDataReceived?.Invoke(msg);
        }

        public async Task<bool> StartBridge()
        {
            return await bridge.StartBridge();
        }

        public void StopBridge()
        {
            bridge.StopBridge();
        }
    }

    /// <summary>
    /// Forwards calls and events in the same way as the TCP wrapper, over an MQTT bridge.
    /// </summary>
    public class MqttBridgeWrapper : IBridge
    {
        private readonly SerialMqttBridge bridge;

        public BridgeConfig Config { get; }
        public bool IsActive => bridge.IsActive;
        public event Action<string> OnStatusChanged;
        public event Action<string> OnDataReceived;

        public MqttBridgeWrapper(BridgeConfig config)
        {
            Config = config;
            bridge = new SerialMqttBridge(config);
            bridge.OnStatusChanged += (msg) => OnStatusChanged?.Invoke(msg);
            bridge.OnDataReceived += (msg) => OnDataReceived?.Invoke(msg);
        }

        public async Task<bool> StartBridge()
        {
            return await bridge.StartBridge();
        }

        public void StopBridge()
        {
            bridge.StopBridge();
        }
    }

    // 统一的桥接管理器
    public class VirtualSerialManager
    {
        /// <summary>
        /// Uses the default case-sensitive string comparison, so "COM3" and "com3" count as
        /// separate keys.
        /// </summary>
        private readonly Dictionary<string, IBridge> activeBridges;

        public VirtualSerialManager()
        {
            activeBridges = new Dictionary<string, IBridge>();
        }

        public async Task<bool> CreateBridge(BridgeConfig config)
        {
            // A duplicate port name throws rather than returning false.
            if (activeBridges.ContainsKey(config.ComPortName))
            {
                throw new InvalidOperationException($"串口 {config.ComPortName} 已在使用中");
            }

            // A mode outside the enum's two named values throws before any bridge object is built.
            IBridge bridge = config.Mode switch
            {
                BridgeMode.TCP => new TcpBridgeWrapper(config),
                BridgeMode.MQTT => new MqttBridgeWrapper(config),
                _ => throw new ArgumentException($"不支持的桥接模式: {config.Mode}")
            };

            bool success = await bridge.StartBridge();
            // A failed start leaves the dictionary unchanged, so the port stays free for another
            // attempt.
            if (success)
            {
                activeBridges[config.ComPortName] = bridge;
            }

            return success;
        }

        public void RemoveBridge(string comPort)
        {
            if (activeBridges.TryGetValue(comPort, out IBridge bridge))
            {
                bridge.StopBridge();
                activeBridges.Remove(comPort);
            }
        }

        public List<IBridge> GetActiveBridges()
        {
            // ToList copies the values, so the returned list does not follow later additions or
            // removals.
            return activeBridges.Values.ToList();
        }

        public void StopAllBridges()
        {
            foreach (var bridge in activeBridges.Values)
            {
                bridge.StopBridge();
            }
            // Clearing after the loop avoids modifying the dictionary while it is being
            // enumerated.
            activeBridges.Clear();
        }

        public string[] GetAvailablePorts()
        {
            return SerialPort.GetPortNames();
        }

        public bool IsPortInUse(string comPort)
        {
            return activeBridges.ContainsKey(comPort);
        }

        public IBridge GetBridge(string comPort)
        {
            // When the port is absent, TryGetValue leaves the variable null, so callers get null
            // rather than an exception.
            activeBridges.TryGetValue(comPort, out IBridge bridge);
            return bridge;
        }

        public async Task<int> CreateBridgesFromConfig(BridgeConfig[] configs)
        {
            int successCount = 0;

            foreach (BridgeConfig config in configs)
            {
                try
                {
                    // For example, with COM1 already bridged, COM2 given an unsupported mode and
                    // COM3 starting, COM1 is skipped and COM2's exception is swallowed, so the
                    // result is 1.
                    if (!IsPortInUse(config.ComPortName))
                    {
                        bool success = await CreateBridge(config);
                        if (success)
                        {
                            successCount++;
                        }
                    }
                }
                catch (Exception)
                {
                    continue;
                }
            }

            return successCount;
        }

        public BridgeConfig[] GetAllBridgeConfigs()
        {
            // Collects the config of each running bridge in dictionary enumeration order.
            return activeBridges.Values.Select(b => b.Config).ToArray();
        }
    }
}
