/*
 * Persists application settings as indented JSON in a config.json under a VirtualSerialTcpBridge
 * folder in the user's roaming application data. AppConfig holds app-wide options plus an array of
 * BridgeConfig entries, one per bridge; each entry carries TCP and MQTT fields, and Mode picks
 * which set is in use. LoadConfig falls back to a fresh AppConfig with the initializer defaults
 * when the file is missing, blank, decodes to null or fails to read. SaveConfig and BackupConfig
 * swallow every error, so callers never see I/O failures.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace VirtualSerialTcpBridge
{
    public class BridgeConfig
    {
        public string ComPortName { get; set; } = "COM1";
        public int BaudRate { get; set; } = 9600;
        public string TcpHost { get; set; } = "127.0.0.1";
        public int TcpPort { get; set; } = 8080;
        public bool IsServer { get; set; } = false;
        
        // MQTT相关配置
        public BridgeMode Mode { get; set; } = BridgeMode.TCP;
        public string MqttBroker { get; set; } = "127.0.0.1";
        public int MqttPort { get; set; } = 1883;
        public string MqttUsername { get; set; } = "";
        public string MqttPassword { get; set; } = "";
        public string Imei { get; set; } = "";
        public bool AutoReconnect { get; set; } = true;
        public int ReconnectInterval { get; set; } = 5;
    }

    public class AppConfig
    {
        public BridgeConfig[] SavedBridges { get; set; } = new BridgeConfig[0];
        public bool AutoStartLastBridges { get; set; } = false;
        public bool ShowHexDump { get; set; } = true;
        public bool ShowDataPreview { get; set; } = true;
        public int MaxLogLines { get; set; } = 500;
    }

    public static class ConfigManager
    {
        private static readonly string ConfigFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "VirtualSerialTcpBridge",
            "config.json"
        );

        public static AppConfig LoadConfig()
        {
            try
            {
                if (File.Exists(ConfigFilePath))
                {
                    string json = File.ReadAllText(ConfigFilePath);
                    
                    // 检查文件内容是否为空
                    if (string.IsNullOrWhiteSpace(json))
                    {
                        return new AppConfig();
                    }
                    
                    // Properties absent from the JSON keep their initializer defaults, because
                    // Json.NET builds the object through the parameterless constructor and sets
                    // only what it finds. A file holding the literal null yields null, which the
                    // next check handles.
                    var config = JsonConvert.DeserializeObject<AppConfig>(json);
                    
                    if (config == null)
                    {
                        return new AppConfig();
                    }
                    
                    return config;
                }
            }
            catch (Exception)
            {
                // 配置文件读取失败时使用默认配置
            }
            
            return new AppConfig();
        }

        public static void SaveConfig(AppConfig config)
        {
            try
            {
                if (config == null)
                {
                    return;
                }

                string directory = Path.GetDirectoryName(ConfigFilePath);
                // CreateDirectory also builds missing parent folders, so the first save on a new
                // machine succeeds.
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // 直接序列化整个配置对象
                string json = JsonConvert.SerializeObject(config, Formatting.Indented);
                File.WriteAllText(ConfigFilePath, json);
            }
            catch (Exception)
            {
                // 配置保存失败时忽略
            }
        }

        public static string GetConfigFilePath()
        {
            return ConfigFilePath;
        }

        public static bool ConfigFileExists()
        {
            return File.Exists(ConfigFilePath);
        }

        public static void BackupConfig()
        {
            try
            {
                if (File.Exists(ConfigFilePath))
                {
                    // The suffix is the local time to the second. Two backups in the same second
                    // collide, File.Copy refuses to overwrite, and the exception is swallowed.
                    string backupPath = ConfigFilePath + $".backup_{DateTime.Now:yyyyMMdd_HHmmss}";
                    File.Copy(ConfigFilePath, backupPath);
                }
            }
            catch (Exception)
            {
                // 配置备份失败时忽略
            }
        }

        public static string GenerateClientId()
        {
            // Ticks is formatted as uppercase hexadecimal, so calls made at different moments give
            // different values.
            return $"SerialBridge_{Environment.MachineName}_{DateTime.Now.Ticks:X}";
        }

        public static string GenerateImei()
        {
            // 生成一个模拟的IMEI号（15位数字）
            Random random = new Random();
            // A fixed two-digit prefix plus 13 random decimal digits gives 15 digits in total.
            string imei = "86";
            for (int i = 0; i < 13; i++)
            {
                imei += random.Next(0, 10).ToString();
            }
            return imei;
        }
    }
}
