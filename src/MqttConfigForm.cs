/*
 * A modal dialog that collects the serial port, baud rate, broker, credentials, IMEI and reconnect
 * settings, and writes them into a BridgeConfig when the create button is pressed. Assigning
 * Config copies an existing config into the controls, and assigning AvailablePorts refills the
 * port list. The layout is built once in code, with a running y coordinate stacking the group
 * boxes downward.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;

namespace VirtualSerialTcpBridge
{
    public class MqttConfigForm : Form
    {
        private BridgeConfig bridgeConfig;
        private string[] availablePorts;
        
        // UI控件
        private ComboBox comPortComboBox;
        private ComboBox baudRateComboBox;
        private TextBox mqttBrokerTextBox;
        private TextBox mqttPortTextBox;
        private TextBox mqttUsernameTextBox;
        private TextBox mqttPasswordTextBox;
        private TextBox imeiTextBox;
        private CheckBox autoReconnectCheckBox;
        private TextBox reconnectIntervalTextBox;
        private Button createButton;
        private Button cancelButton;
        
        /// <summary>
        /// Setting this fills the controls from the given object, and CreateButton_Click later
        /// writes into that same instance, so the caller's object is edited in place.
        /// </summary>
        public BridgeConfig Config 
        {
            get { return bridgeConfig; }
            set 
            { 
                bridgeConfig = value; 
                LoadConfigToUI();
            }
        }
        
        public string[] AvailablePorts 
        {
            get { return availablePorts; }
            set 
            { 
                availablePorts = value; 
                RefreshPortComboBox();
            }
        }
        
        public MqttConfigForm()
        {
            InitializeComponent();
            bridgeConfig = new BridgeConfig();
        }
        
        private void InitializeComponent()
        {
            // 窗体属性
            this.Text = "MQTT桥接配置";
            this.Size = new Size(550, 600);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            
            int y = 20;
            
            // 标题
            var titleLabel = new Label
            {
                Text = "MQTT桥接配置",
                Location = new Point(20, y),
                Width = 200,
                Font = new Font(this.Font.FontFamily, 14, FontStyle.Bold),
                ForeColor = Color.DarkGreen
            };
            y += 40;
            
            // 串口分组
            var comGroupBox = new GroupBox
            {
                Text = "串口配置",
                Location = new Point(20, y),
                Size = new Size(500, 80)
            };
            
            var comLabel = new Label { Text = "串口:", Location = new Point(15, 25), Width = 50 };
            comPortComboBox = new ComboBox
            {
                Location = new Point(70, 22),
                Width = 100,
                DropDownStyle = ComboBoxStyle.DropDown
            };
            
            var refreshButton = new Button { Text = "刷新", Location = new Point(175, 21), Width = 50, Height = 25 };
            refreshButton.Click += (s, e) => AvailablePorts = SerialPort.GetPortNames();
            
            var baudLabel = new Label { Text = "波特率:", Location = new Point(230, 25), Width = 60 };
            baudRateComboBox = new ComboBox
            {
                Location = new Point(295, 22),
                Width = 100,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            baudRateComboBox.Items.AddRange(new string[] { "9600", "19200", "38400", "57600", "115200" });
            baudRateComboBox.SelectedIndex = 0;
            
            comGroupBox.Controls.AddRange(new Control[] { comLabel, comPortComboBox, refreshButton, baudLabel, baudRateComboBox });
            y += 100;
            
            // MQTT配置分组
            var mqttGroupBox = new GroupBox
            {
                Text = "MQTT Broker配置",
                Location = new Point(20, y),
                Size = new Size(500, 120)
            };
            
            var brokerLabel = new Label { Text = "Broker地址:", Location = new Point(15, 25), Width = 80 };
            mqttBrokerTextBox = new TextBox { Location = new Point(100, 22), Width = 150, Text = "127.0.0.1" };
            
            var portLabel = new Label { Text = "端口:", Location = new Point(260, 25), Width = 40 };
            mqttPortTextBox = new TextBox { Location = new Point(305, 22), Width = 80, Text = "1883" };
            
            var usernameLabel = new Label { Text = "用户名:", Location = new Point(15, 55), Width = 60 };
            mqttUsernameTextBox = new TextBox { Location = new Point(80, 52), Width = 120 };
            
            var passwordLabel = new Label { Text = "密码:", Location = new Point(210, 55), Width = 40 };
            mqttPasswordTextBox = new TextBox { Location = new Point(255, 52), Width = 120, PasswordChar = '*' };
            
            mqttGroupBox.Controls.AddRange(new Control[] { 
                brokerLabel, mqttBrokerTextBox, 
                portLabel, mqttPortTextBox,
                usernameLabel, mqttUsernameTextBox,
                passwordLabel, mqttPasswordTextBox
            });
            y += 140;
            
            // 设备和主题配置分组
            var deviceGroupBox = new GroupBox
            {
                Text = "设备和主题配置",
                Location = new Point(20, y),
                Size = new Size(500, 80)
            };
            
            var imeiLabel = new Label { Text = "IMEI:", Location = new Point(15, 25), Width = 50 };
            imeiTextBox = new TextBox { 
                Location = new Point(70, 22), 
                Width = 200,
                Text = ConfigManager.GenerateImei()
            };
            
            var genImeiButton = new Button { Text = "重新生成", Location = new Point(280, 21), Width = 80, Height = 25 };
            genImeiButton.Click += (s, e) => imeiTextBox.Text = ConfigManager.GenerateImei();
            
            deviceGroupBox.Controls.AddRange(new Control[] { imeiLabel, imeiTextBox, genImeiButton });
            y += 100;
            
            
            // 高级选项分组
            var advancedGroupBox = new GroupBox
            {
                Text = "高级选项",
                Location = new Point(20, y),
                Size = new Size(500, 80)
            };
            
            autoReconnectCheckBox = new CheckBox
            {
                Text = "自动重连",
                Location = new Point(15, 25),
                Width = 100,
                Checked = true
            };
            
            var intervalLabel = new Label { Text = "重连间隔(秒):", Location = new Point(120, 27), Width = 90 };
            reconnectIntervalTextBox = new TextBox { Location = new Point(210, 25), Width = 60, Text = "5" };
            
            advancedGroupBox.Controls.AddRange(new Control[] { 
                autoReconnectCheckBox, intervalLabel, reconnectIntervalTextBox 
            });
            y += 100;
            
            // 按钮
            createButton = new Button
            {
                Text = "创建MQTT桥接",
                Location = new Point(300, y),
                Width = 130,
                Height = 35,
                BackColor = Color.LightCoral,
                Font = new Font(this.Font, FontStyle.Bold),
                DialogResult = DialogResult.OK
            };
            createButton.Click += CreateButton_Click;
            
            cancelButton = new Button
            {
                Text = "取消",
                Location = new Point(440, y),
                Width = 80,
                Height = 35,
                BackColor = Color.LightGray,
                DialogResult = DialogResult.Cancel
            };
            y += 50;
            
            // 说明信息
            var infoLabel = new Label
            {
                Text = "MQTT模式使用说明：\n" +
                       "1. 确保MQTT Broker（如Mosquitto）正在运行\n" +
                       "2. 配置正确的Broker地址和端口\n" +
                       "3. 如需要认证，请填写用户名和密码",
                Location = new Point(20, y),
                Size = new Size(500, 60),
                ForeColor = Color.DarkGreen
            };
            
            // 添加所有控件
            this.Controls.AddRange(new Control[] {
                titleLabel,
                comGroupBox,
                mqttGroupBox,
                deviceGroupBox,
                advancedGroupBox,
                createButton,
                cancelButton,
                infoLabel
            });
            
            // 设置默认按钮
            this.AcceptButton = createButton;
            this.CancelButton = cancelButton;
        }
        
        private void RefreshPortComboBox()
        {
            if (availablePorts != null)
            {
                // Keeps the current port if it is still listed. With COM3 chosen and the new list
                // COM1, COM3, COM3 stays; with COM1, COM4 it falls back to COM1. An empty list
                // clears the items but leaves the typed text, and null changes nothing.
                var selectedPort = comPortComboBox.Text;
                comPortComboBox.Items.Clear();
                comPortComboBox.Items.AddRange(availablePorts);
                if (availablePorts.Contains(selectedPort))
                {
                    comPortComboBox.Text = selectedPort;
                }
                else if (availablePorts.Length > 0)
                {
                    comPortComboBox.Text = availablePorts[0];
                }
            }
        }
        
        private void LoadConfigToUI()
        {
            if (bridgeConfig != null)
            {
                comPortComboBox.Text = bridgeConfig.ComPortName;
                baudRateComboBox.Text = bridgeConfig.BaudRate.ToString();
                
                mqttBrokerTextBox.Text = bridgeConfig.MqttBroker;
                mqttPortTextBox.Text = bridgeConfig.MqttPort.ToString();
                mqttUsernameTextBox.Text = bridgeConfig.MqttUsername;
                mqttPasswordTextBox.Text = bridgeConfig.MqttPassword;
                imeiTextBox.Text = bridgeConfig.Imei;
                autoReconnectCheckBox.Checked = bridgeConfig.AutoReconnect;
                reconnectIntervalTextBox.Text = bridgeConfig.ReconnectInterval.ToString();
            }
        }
        
        private void CreateButton_Click(object sender, EventArgs e)
        {
            try
            {
                // 更新bridgeConfig
                bridgeConfig.ComPortName = comPortComboBox.Text.Trim();
                // Each field is written into bridgeConfig before validation, so a rejected or
                // failing attempt can leave earlier values already changed in Config.
                bridgeConfig.BaudRate = int.Parse(baudRateComboBox.Text);
                bridgeConfig.Mode = BridgeMode.MQTT;
                
                bridgeConfig.MqttBroker = mqttBrokerTextBox.Text.Trim();
                // int.Parse throws FormatException on text such as "" or "abc"; the catch reports
                // it and keeps the dialog open.
                bridgeConfig.MqttPort = int.Parse(mqttPortTextBox.Text);
                bridgeConfig.MqttUsername = mqttUsernameTextBox.Text.Trim();
                bridgeConfig.MqttPassword = mqttPasswordTextBox.Text.Trim();
                bridgeConfig.Imei = imeiTextBox.Text.Trim();
                bridgeConfig.AutoReconnect = autoReconnectCheckBox.Checked;
                bridgeConfig.ReconnectInterval = int.Parse(reconnectIntervalTextBox.Text);
                
                // 简单验证
                if (string.IsNullOrEmpty(bridgeConfig.ComPortName) ||
                    string.IsNullOrEmpty(bridgeConfig.MqttBroker) ||
                    string.IsNullOrEmpty(bridgeConfig.Imei))
                {
                    MessageBox.Show("请填写完整的配置信息（串口、MQTT Broker、IMEI不能为空）", 
                        "输入错误",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // createButton carries DialogResult.OK, which would close the dialog after
                    // this handler; resetting the result to None keeps it open for correction.
                    this.DialogResult = DialogResult.None;
                    return;
                }
                
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"配置错误: {ex.Message}", "错误", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.DialogResult = DialogResult.None;
            }
        }
    }
}
