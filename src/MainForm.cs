/*
 * Main window that owns a VirtualSerialManager and the loaded AppConfig, lists the manager's
 * bridges, and writes status and data lines to a log box. The constructor loads the config, builds
 * the controls, checks admin rights, schedules a one-shot restore of saved bridges, and starts a
 * 3-second timer that rewrites the title with port and bridge counts. Adding or removing a bridge
 * goes through a config dialog or the list selection, then the manager, then UpdateBridgeList and
 * SaveCurrentConfig. SaveCurrentConfig copies the manager's current bridge configs into
 * SavedBridges before writing the file. LogMessage and UpdateBridgeList marshal to the UI thread
 * themselves, so bridge events may call them from any thread.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;

namespace VirtualSerialTcpBridge
{
    public class MainForm : Form
    {
        /// <summary>
        /// One manager lives for the form's whole lifetime; the list, the title counts and the
        /// saved bridge array are all read from it.
        /// </summary>
        private VirtualSerialManager serialManager;
        /// <summary>
        /// This object is replaced wholesale on each reload in SettingsButton_Click, so code must
        /// read it through this field rather than keep its own copy.
        /// </summary>
        private AppConfig appConfig;
        
        // 界面控件
        private TabControl mainTabControl;
        private ListBox bridgeListBox;
        private TextBox logTextBox;
        private Button addTcpButton;
        private Button addMqttButton;
        private Button removeButton;
        private Button settingsButton;
        private CheckBox showHexDumpCheckBox;
        private Button clearLogButton;
        private System.Windows.Forms.Timer portRefreshTimer;
        /// <summary>
        /// Stays null until CheckAdminStatus sets it. Appending null to the title adds nothing, so
        /// the first RefreshPortsDisplay call in the constructor writes no suffix.
        /// </summary>
        private string adminStatusSuffix;

        public MainForm()
        {
            serialManager = new VirtualSerialManager();
            appConfig = ConfigManager.LoadConfig();
            
            LogConfigInfo("程序启动，加载配置");
            
            InitializeComponent();
            // Checked already matches appConfig.ShowHexDump from CreateMainTab, so this call
            // raises no CheckedChanged and does not save; it only copies the flag into
            // DataFormatter.
            LoadConfigToUI();
            // Runs before CheckAdminStatus, which then appends the admin suffix to the title this
            // call has just written.
            RefreshPortsDisplay();

            // 检查管理员权限状态
            CheckAdminStatus();

            // 自动启动恢复检查
            if (appConfig.AutoStartLastBridges && appConfig.SavedBridges.Length > 0)
            {
                LogMessage($"✓ 检测到自动恢复设置已启用，将恢复 {appConfig.SavedBridges.Length} 个桥接配置");
                
                // 使用定时器延迟恢复，确保界面完全加载
                var restoreTimer = new System.Windows.Forms.Timer();
                restoreTimer.Interval = 1000; // 1秒后恢复
                // The handler stops and disposes the timer before awaiting, so the restore runs
                // only once. Tick is raised on the UI thread once the form's message loop is
                // running.
                restoreTimer.Tick += async (s, e) =>
                {
                    restoreTimer.Stop();
                    restoreTimer.Dispose();
                    await RestoreBridges();
                };
                restoreTimer.Start();
            }
            else if (!appConfig.AutoStartLastBridges)
            {
                LogMessage("ℹ️ 自动恢复功能未启用");
            }
            else if (appConfig.SavedBridges.Length == 0)
            {
                // This branch is reached only when auto-restore is on and the list is empty, the
                // one case the two tests above leave.
                LogMessage("ℹ️ 没有保存的桥接配置需要恢复");
            }

            // 定期刷新端口状态
            portRefreshTimer = new System.Windows.Forms.Timer();
            // The periodic refresh keeps the title counts current as ports appear or vanish and
            // bridges change state; OnFormClosing stops it.
            portRefreshTimer.Interval = 3000; // 每3秒刷新
            portRefreshTimer.Tick += (s, e) => RefreshPortsDisplay();
            portRefreshTimer.Start();
        }

        /// <summary>
        /// Writes one line to standard output, since its first call comes before InitializeComponent
        /// creates the log box.
        /// </summary>
        private void LogConfigInfo(string context)
        {
            Console.WriteLine($"[{context}] 配置文件: {ConfigManager.GetConfigFilePath()}, 存在: {ConfigManager.ConfigFileExists()}, " +
                $"自动恢复: {appConfig.AutoStartLastBridges}, 已保存桥接: {appConfig.SavedBridges.Length}");
        }

        private void InitializeComponent()
        {
            this.Text = "Ixvolio虚拟串口TCP/MQTT桥接管理器 v3.0";
            this.Size = new Size(1200, 800);
            this.StartPosition = FormStartPosition.CenterScreen;

            // 主Tab控件
            mainTabControl = new TabControl { Dock = DockStyle.Fill };
            
            // 主界面Tab
            CreateMainTab();
            
            this.Controls.Add(mainTabControl);
        }

        private void CreateMainTab()
        {
            var mainTab = new TabPage("桥接管理和日志");
            
            // 顶部按钮面板 - 增加高度以容纳所有按钮
            var topPanel = new Panel { Dock = DockStyle.Top, Height = 80, BorderStyle = BorderStyle.FixedSingle };
            
            // 第一行按钮
            addTcpButton = new Button { Text = "添加TCP桥接", Location = new Point(10, 15), Width = 120, Height = 30, BackColor = Color.LightGreen };
            addTcpButton.Click += AddTcpButton_Click;
            
            addMqttButton = new Button { Text = "添加MQTT桥接", Location = new Point(140, 15), Width = 120, Height = 30, BackColor = Color.LightCoral };
            addMqttButton.Click += AddMqttButton_Click;
            
            removeButton = new Button { Text = "删除选中桥接", Location = new Point(270, 15), Width = 120, Height = 30, BackColor = Color.LightSalmon };
            removeButton.Click += RemoveButton_Click;

            settingsButton = new Button { Text = "设置", Location = new Point(400, 15), Width = 60, Height = 30, BackColor = Color.LightBlue };
            settingsButton.Click += SettingsButton_Click;
            
            // 第二行设置选项
            showHexDumpCheckBox = new CheckBox { Text = "HexDump格式", Location = new Point(10, 50), Width = 120, Checked = appConfig.ShowHexDump };
            showHexDumpCheckBox.CheckedChanged += ShowHexDumpCheckBox_CheckedChanged;
            
            clearLogButton = new Button { Text = "清空日志", Location = new Point(140, 47), Width = 80, Height = 25 };
            clearLogButton.Click += (s, e) => logTextBox.Clear();

            // 添加状态标签显示权限状态
            var adminStatusLabel = new Label 
            { 
                Text = AdminHelper.IsRunAsAdmin() ? "✓ 管理员模式" : "⚠ 普通用户模式",
                Location = new Point(560, 20),
                Width = 120,
                ForeColor = AdminHelper.IsRunAsAdmin() ? Color.Green : Color.Orange,
                Font = new Font(this.Font, FontStyle.Bold)
            };

            topPanel.Controls.AddRange(new Control[] { 
                addTcpButton, addMqttButton, removeButton, settingsButton,
                showHexDumpCheckBox, clearLogButton, adminStatusLabel
            });

            // 桥接列表
            bridgeListBox = new ListBox 
            { 
                Dock = DockStyle.Left, 
                Width = 550,
                Font = new Font("Consolas", 9)
            };

            // 分割线
            var splitter = new Splitter { Dock = DockStyle.Left, Width = 3, BackColor = Color.Gray };

            // 日志框
            logTextBox = new TextBox 
            { 
                Dock = DockStyle.Fill, 
                Multiline = true, 
                ScrollBars = ScrollBars.Vertical,
                ReadOnly = true,
                Font = new Font("Consolas", 9),
                BackColor = Color.Black,
                ForeColor = Color.LimeGreen
            };

            // Docked controls are laid out in reverse order of adding. The list, added last, takes
            // the left edge; the splitter sits beside it; the log fills the rest.
            var fillPanel = new Panel { Dock = DockStyle.Fill };
            fillPanel.Controls.Add(logTextBox);
            fillPanel.Controls.Add(splitter);
            fillPanel.Controls.Add(bridgeListBox);

            mainTab.Controls.Add(fillPanel);
            // Added after fillPanel for the same reason, so the top panel claims its strip before
            // the fill panel takes the remaining space.
            mainTab.Controls.Add(topPanel);
            
            mainTabControl.TabPages.Add(mainTab);
        }

        private void RefreshPortsDisplay()
        {
            var availablePorts = serialManager.GetAvailablePorts();
            // Title is rewritten from scratch here; the admin suffix that CheckAdminStatus chose at
            // startup is appended again at the end.
            this.Text = $"Ixvolio虚拟串口TCP/MQTT桥接管理器 v3.0 - 可用串口: {availablePorts.Length}个";
            
            // The active count includes only bridges whose IsActive is set, while the total
            // includes every bridge the manager holds, stopped ones too. The pair is shown only
            // when at least one bridge exists.
            var activeBridges = serialManager.GetActiveBridges().Count(b => b.IsActive);
            var totalBridges = serialManager.GetActiveBridges().Count;
            
            if (totalBridges > 0)
            {
                this.Text += $" - 活动桥接: {activeBridges}/{totalBridges}";
            }
            this.Text += adminStatusSuffix;
        }

        private void CheckAdminStatus()
        {
            if (!AdminHelper.IsRunAsAdmin())
            {
                // The suffix is stored as well as appended, because RefreshPortsDisplay rebuilds
                // the title every three seconds and must add it again.
                this.Text += adminStatusSuffix = " [警告：未以管理员身份运行]";
                LogMessage("⚠️ 警告：程序未以管理员身份运行，串口操作可能失败！");
                LogMessage("💡 建议：右键程序图标选择\"以管理员身份运行\"");
            }
            else
            {
                this.Text += adminStatusSuffix = " [管理员模式]";
                LogMessage("✓ 程序已以管理员身份运行");
            }
        }

        private void SettingsButton_Click(object sender, EventArgs e)
        {
            using (var settingsForm = new SettingsForm())
            {
                // 显示设置窗口前重新加载配置，确保获取最新配置
                appConfig = ConfigManager.LoadConfig();
                LogConfigInfo("打开设置窗口前重新加载配置");
                
                // The dialog receives the same object the form holds. After OK the field is
                // reloaded from disk, so only what the file contains at that point reaches the
                // form.
                settingsForm.Config = appConfig;
                if (settingsForm.ShowDialog(this) == DialogResult.OK)
                {
                    // 设置保存成功后重新加载配置
                    appConfig = ConfigManager.LoadConfig();
                    LogConfigInfo("设置窗口关闭后重新加载配置");
                    
                    // 应用新设置
                    LoadConfigToUI();
                    // LoadConfigToUI may already have saved through CheckedChanged if the hex-dump
                    // setting changed. This call saves again, with SavedBridges taken from the
                    // live bridges.
                    SaveCurrentConfig();
                    LogMessage("✓ 设置已更新并保存");
                }
            }
        }

        private void ShowHexDumpCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // One assignment updates both the shared formatter flag and the config before saving,
            // so the choice persists across restarts.
            DataFormatter.ShowHexDump = appConfig.ShowHexDump = showHexDumpCheckBox.Checked;
            SaveCurrentConfig();
            LogMessage($"数据显示格式已切换为: {(appConfig.ShowHexDump ? "HexDump" : "简单")}格式");
        }

        private async void AddTcpButton_Click(object sender, EventArgs e)
        {
            try
            {
                using (var configForm = new TcpConfigForm())
                {
                    // The dialog is given the port names the manager reports at this moment.
                    configForm.AvailablePorts = serialManager.GetAvailablePorts();
                    if (configForm.ShowDialog(this) == DialogResult.OK)
                    {
                        var config = configForm.Config;
                        LogMessage($"正在创建TCP桥接: {config.ComPortName} ({config.BaudRate}) <-> {config.TcpHost}:{config.TcpPort}");
                        
                        if (await serialManager.CreateBridge(config))
                        {
                            // Bridges are looked up by port name, so the new bridge is found under
                            // config.ComPortName. Handlers are attached only after CreateBridge
                            // returns, so only events raised from here on reach the log.
                            var bridge = serialManager.GetBridge(config.ComPortName);
                            bridge.OnStatusChanged += LogMessage;
                            // Data lines go through LogDataLine, which drops them while
                            // ShowDataPreview is off; status lines always reach the log.
                            bridge.OnDataReceived += LogDataLine;
                            
                            UpdateBridgeList();
                            LogMessage("✓ TCP桥接创建成功！");
                            // Saving after each successful creation keeps SavedBridges in step
                            // with the running bridges for the next auto-restore.
                            SaveCurrentConfig();
                        }
                        else
                        {
                            LogMessage("✗ TCP桥接创建失败");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An async void handler must catch here, because an exception escaping it is
                // raised on the UI context instead of being returned to a caller.
                LogMessage($"✗ 创建TCP桥接时出错: {ex.Message}");
            }
        }

        private async void AddMqttButton_Click(object sender, EventArgs e)
        {
            try
            {
                using (var configForm = new MqttConfigForm())
                {
                    configForm.AvailablePorts = serialManager.GetAvailablePorts();
                    if (configForm.ShowDialog(this) == DialogResult.OK)
                    {
                        var config = configForm.Config;
                        LogMessage($"正在创建MQTT桥接: {config.ComPortName} ({config.BaudRate}) <-> MQTT({config.MqttBroker}:{config.MqttPort})");
                        LogMessage($"IMEI: {config.Imei}");
                        
                        // Same sequence as the TCP handler; only the dialog and the logged target
                        // differ.
                        if (await serialManager.CreateBridge(config))
                        {
                            var bridge = serialManager.GetBridge(config.ComPortName);
                            bridge.OnStatusChanged += LogMessage;
                            bridge.OnDataReceived += LogDataLine;
                            
                            UpdateBridgeList();
                            LogMessage("✓ MQTT桥接创建成功！");
                            SaveCurrentConfig();
                        }
                        else
                        {
                            LogMessage("✗ MQTT桥接创建失败");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage($"✗ 创建MQTT桥接时出错: {ex.Message}");
            }
        }

        private void RemoveButton_Click(object sender, EventArgs e)
        {
            if (bridgeListBox.SelectedItem != null)
            {
                // UpdateBridgeList lists the bridges in the manager's order, so the selected index
                // names the bridge whatever its IMEI prefix holds.
                string comPort = serialManager.GetActiveBridges()[bridgeListBox.SelectedIndex].Config.ComPortName;
                
                if (MessageBox.Show($"确定要删除桥接 {comPort} 吗？", "确认删除", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    // Removal is followed by a list rebuild and then a save, so the saved array no
                    // longer carries the removed port.
                    serialManager.RemoveBridge(comPort);
                    UpdateBridgeList();
                    SaveCurrentConfig();
                    LogMessage($"已删除桥接: {comPort}");
                }
            }
            else
            {
                LogMessage("请先选择要删除的桥接");
            }
        }


        private void LoadConfigToUI()
        {
            showHexDumpCheckBox.Checked = appConfig.ShowHexDump;
            DataFormatter.ShowHexDump = appConfig.ShowHexDump;
        }

        private void SaveCurrentConfig()
        {
            try
            {
                // SavedBridges is replaced with the manager's current configs on every call.
                // Whatever bridges the manager holds at save time are what the next restore will
                // recreate.
                appConfig.SavedBridges = serialManager.GetAllBridgeConfigs();
                ConfigManager.SaveConfig(appConfig);
            }
            catch (Exception ex)
            {
                LogMessage($"保存配置时出错: {ex.Message}");
            }
        }

        private async Task RestoreBridges()
        {
            try
            {
                if (appConfig.SavedBridges.Length > 0)
                {
                    LogMessage($"正在恢复 {appConfig.SavedBridges.Length} 个桥接配置...");
                    
                    // 显示要恢复的桥接详情
                    foreach (var config in appConfig.SavedBridges)
                    {
                        string mode = config.Mode == BridgeMode.TCP ? "TCP" : "MQTT";
                        string target = config.Mode == BridgeMode.TCP ? $"{config.TcpHost}:{config.TcpPort}" : $"{config.MqttBroker}:{config.MqttPort}";
                        LogMessage($"  - {config.ComPortName} -> {target} [{mode}]");
                    }
                    
                    // restored is the count the manager reports as created. The summary below
                    // compares it with the saved count; for example, 2 of 3 logs a shortfall of
                    // one bridge.
                    int restored = await serialManager.CreateBridgesFromConfig(appConfig.SavedBridges);
                    
                    // 确保在UI线程上更新状态
                    if (this.InvokeRequired)
                    {
                        // Both branches do the same work. Invoke is used when the continuation
                        // after the await is not on the UI thread, because the handlers and the
                        // list update touch controls.
                        this.Invoke(new Action(() =>
                        {
                            // 为恢复的桥接添加事件处理器
                            foreach (var bridge in serialManager.GetActiveBridges())
                            {
                                // Handlers are attached to every bridge the manager holds at this
                                // point; at startup those are the restored ones.
                                bridge.OnStatusChanged += LogMessage;
                                bridge.OnDataReceived += LogDataLine;
                            }
                            
                            UpdateBridgeList();
                            LogMessage($"✓ 成功恢复 {restored}/{appConfig.SavedBridges.Length} 个桥接");
                            
                            if (restored < appConfig.SavedBridges.Length)
                            {
                                LogMessage($"⚠️ 有 {appConfig.SavedBridges.Length - restored} 个桥接恢复失败，可能是串口不可用");
                            }
                        }));
                    }
                    else
                    {
                        // 为恢复的桥接添加事件处理器
                        foreach (var bridge in serialManager.GetActiveBridges())
                        {
                            bridge.OnStatusChanged += LogMessage;
                            bridge.OnDataReceived += LogDataLine;
                        }
                        
                        UpdateBridgeList();
                        LogMessage($"✓ 成功恢复 {restored}/{appConfig.SavedBridges.Length} 个桥接");
                        
                        if (restored < appConfig.SavedBridges.Length)
                        {
                            LogMessage($"⚠️ 有 {appConfig.SavedBridges.Length - restored} 个桥接恢复失败，可能是串口不可用");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage($"✗ 恢复桥接配置时出错: {ex.Message}");
            }
        }

        private void UpdateBridgeList()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(UpdateBridgeList));
                return;
            }

            // The list is rebuilt from scratch on every call, so the current selection is lost
            // after each update.
            bridgeListBox.Items.Clear();
            var bridges = serialManager.GetActiveBridges();
            
            foreach (var bridge in bridges)
            {
                var config = bridge.Config;
                string status = bridge.IsActive ? "✓ 运行中" : "✗ 已停止";
                string mode = config.Mode == BridgeMode.TCP ? $"TCP({(config.IsServer ? "服务器" : "客户端")})" : "MQTT";
                string target = config.Mode == BridgeMode.TCP ? $"{config.TcpHost}:{config.TcpPort}" : $"{config.MqttBroker}:{config.MqttPort}";
                
                bridgeListBox.Items.Add($"{config.Imei}-{config.ComPortName} <-> {target} [{mode}] {status}");
            }

            // Refreshes the title so its bridge counts match the new list.
            RefreshPortsDisplay();
        }

        /// <summary>
        /// Data lines from the bridges go to the log only while ShowDataPreview is on.
        /// </summary>
        private void LogDataLine(string message)
        {
            if (appConfig.ShowDataPreview)
                LogMessage(message);
        }

        private void LogMessage(string message)
        {
            if (this.InvokeRequired)
            {
                // Bridge events can arrive on other threads, so the call is re-entered on the UI
                // thread and the rest of the method runs only there.
                this.Invoke(new Action<string>(LogMessage), message);
                return;
            }

            string timestamp = DateTime.Now.ToString("HH:mm:ss");
            string logEntry = $"[{timestamp}] {message}\r\n";
            
            logTextBox.AppendText(logEntry);
            logTextBox.ScrollToCaret();
            
            // 限制日志行数，使用配置中的设置
            if (logTextBox.Lines.Length > appConfig.MaxLogLines)
            {
                // Once the box exceeds MaxLogLines it drops its oldest 100 lines. With the default
                // of 500, the 501st line cuts it back to about 401.
                logTextBox.Text = string.Join("\r\n", logTextBox.Lines.Skip(100));
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // 自动保存配置
            try
            {
                // Saving comes before StopAllBridges so that SavedBridges records the bridges that
                // were running, which the next start may restore.
                SaveCurrentConfig();
                LogMessage("✓ 配置已自动保存");
            }
            catch (Exception ex)
            {
                LogMessage($"保存配置时出错: {ex.Message}");
            }

            portRefreshTimer?.Stop();
            serialManager.StopAllBridges();
            // The base call raises FormClosing, so any handlers see the event only after the
            // bridges have already been stopped.
            base.OnFormClosing(e);
        }
    }
}
