/*
 * Modal dialog that builds a TCP-mode BridgeConfig. The constructor starts from a fresh config;
 * setting Config fills the controls from an existing one, and setting AvailablePorts refreshes the
 * port list. Create parses the fields into the config in place, forces Mode to TCP, and closes
 * with OK only when parsing and the required-field check pass. The test button makes one throwaway
 * connection to the entered endpoint.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;

namespace VirtualSerialTcpBridge
{
    public class TcpConfigForm : Form
    {
        private BridgeConfig bridgeConfig;
        private string[] availablePorts;
        
        private ComboBox comPortComboBox;
        private ComboBox baudRateComboBox;
        private TextBox tcpHostTextBox;
        private TextBox tcpPortTextBox;
        private CheckBox serverModeCheckBox;
        private CheckBox autoReconnectCheckBox;
        private TextBox reconnectIntervalTextBox;
        private Button createButton;
        private Button cancelButton;
        private Button testButton;
        
        public BridgeConfig Config
        {
            get { return bridgeConfig; }
            set 
            { 
                bridgeConfig = value; 
                LoadConfigToUI(); 
            }
        }
        
        /// <summary>
        /// RefreshPortComboBox always reloads the list from SerialPort.GetPortNames, so an assigned
        /// array only triggers the refresh and is then replaced.
        /// </summary>
        public string[] AvailablePorts
        {
            get { return availablePorts; }
            set 
            { 
                availablePorts = value; 
                RefreshPortComboBox(); 
            }
        }
        
        public TcpConfigForm()
        {
            InitializeComponent();
            this.bridgeConfig = new BridgeConfig();
        }
        
        /// <summary>
        /// The port box is editable, so a name not in the list can be typed. The baud box is a
        /// fixed list of five rates, starting at 9600.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "TCP桥接配置";
            this.Size = new Size(550, 500);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            
            int yPos = 20;
            
            // 标题
            Label titleLabel = new Label
            {
                Text = "TCP桥接配置",
                Location = new Point(20, yPos),
                Width = 200,
                Font = new Font(this.Font.FontFamily, 14, FontStyle.Bold),
                ForeColor = Color.DarkBlue
            };
            yPos += 40;
            
            // 串口配置组
            GroupBox serialGroup = new GroupBox
            {
                Text = "串口配置",
                Location = new Point(20, yPos),
                Size = new Size(500, 80)
            };
            
            Label comPortLabel = new Label
            {
                Text = "串口:",
                Location = new Point(15, 25),
                Width = 50
            };
            comPortComboBox = new ComboBox
            {
                Location = new Point(70, 22),
                Width = 100,
                DropDownStyle = ComboBoxStyle.DropDown
            };
            
            Button refreshButton = new Button
            {
                Text = "刷新",
                Location = new Point(175, 21),
                Width = 50,
                Height = 25
            };
            refreshButton.Click += (s, e) => RefreshPortComboBox();
            
            Label baudLabel = new Label
            {
                Text = "波特率:",
                Location = new Point(230, 25),
                Width = 60
            };
            baudRateComboBox = new ComboBox
            {
                Location = new Point(295, 22),
                Width = 100,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            baudRateComboBox.Items.AddRange(new object[] { "9600", "19200", "38400", "57600", "115200" });
            baudRateComboBox.SelectedIndex = 0;
            
            serialGroup.Controls.AddRange(new Control[]
            {
                comPortLabel, comPortComboBox, refreshButton, baudLabel, baudRateComboBox
            });
            
            yPos += 100;
            
            // TCP网络配置组
            GroupBox tcpGroup = new GroupBox
            {
                Text = "TCP网络配置",
                Location = new Point(20, yPos),
                Size = new Size(500, 120)
            };
            
            Label hostLabel = new Label
            {
                Text = "主机地址:",
                Location = new Point(15, 25),
                Width = 70
            };
            tcpHostTextBox = new TextBox
            {
                Location = new Point(90, 22),
                Width = 150,
                Text = "127.0.0.1"
            };
            
            Label portLabel = new Label
            {
                Text = "端口:",
                Location = new Point(250, 25),
                Width = 40
            };
            tcpPortTextBox = new TextBox
            {
                Location = new Point(295, 22),
                Width = 80,
                Text = "8080"
            };
            
            serverModeCheckBox = new CheckBox
            {
                Text = "作为TCP服务器（等待客户端连接）",
                Location = new Point(15, 55),
                Width = 300
            };
            
            testButton = new Button
            {
                Text = "测试连接",
                Location = new Point(385, 22),
                Width = 80,
                Height = 25,
                BackColor = Color.LightYellow
            };
            testButton.Click += TestButton_Click;
            
            tcpGroup.Controls.AddRange(new Control[]
            {
                hostLabel, tcpHostTextBox, portLabel, tcpPortTextBox, 
                serverModeCheckBox, testButton
            });
            
            yPos += 140;
            
            // 高级配置组
            GroupBox advancedGroup = new GroupBox
            {
                Text = "高级选项",
                Location = new Point(20, yPos),
                Size = new Size(500, 80)
            };
            
            autoReconnectCheckBox = new CheckBox
            {
                Text = "自动重连",
                Location = new Point(15, 25),
                Width = 100,
                Checked = true
            };
            
            Label reconnectLabel = new Label
            {
                Text = "重连间隔(秒):",
                Location = new Point(120, 27),
                Width = 90
            };
            
            reconnectIntervalTextBox = new TextBox
            {
                Location = new Point(210, 25),
                Width = 60,
                Text = "5"
            };
            
            advancedGroup.Controls.AddRange(new Control[]
            {
                autoReconnectCheckBox, reconnectLabel, reconnectIntervalTextBox
            });
            
            yPos += 100;
            
            // 按钮区域
            createButton = new Button
            {
                Text = "创建TCP桥接",
                Location = new Point(300, yPos),
                Width = 130,
                Height = 35,
                BackColor = Color.LightGreen,
                Font = new Font(this.Font, FontStyle.Bold),
                DialogResult = DialogResult.OK
            };
            createButton.Click += CreateButton_Click;
            
            cancelButton = new Button
            {
                Text = "取消",
                Location = new Point(440, yPos),
                Width = 80,
                Height = 35,
                BackColor = Color.LightGray,
                DialogResult = DialogResult.Cancel
            };
            
            yPos += 50;
            
            // 说明标签
            Label infoLabel = new Label
            {
                Text = "TCP模式使用说明：\n" +
                       "1. 先安装虚拟串口软件创建串口对（如COM10-COM11）\n" +
                       "2. 选择其中一个串口创建TCP桥接\n" +
                       "3. 组态软件连接另一个串口即可通过TCP通信\n" +
                       "4. 服务器模式：程序监听端口等待外部连接\n" +
                       "5. 客户端模式：程序主动连接到指定的TCP服务器",
                Location = new Point(20, yPos),
                Size = new Size(500, 80),
                ForeColor = Color.Blue
            };
            
            // 添加控件到窗体
            this.Controls.AddRange(new Control[]
            {
                titleLabel, serialGroup, tcpGroup, advancedGroup,
                createButton, cancelButton, infoLabel
            });
            
            this.AcceptButton = createButton;
            this.CancelButton = cancelButton;
        }
        
        /// <summary>
        /// The typed text is kept when that port still exists; otherwise the first port is picked.
        /// For example, "COM5" with ports {COM3, COM4} becomes COM3. The text is captured before
        /// Items.Clear so the check uses the user's entry.
        /// </summary>
        private void RefreshPortComboBox()
        {
            availablePorts = SerialPort.GetPortNames();
            if (availablePorts != null)
            {
                string currentSelection = comPortComboBox.Text;
                comPortComboBox.Items.Clear();
                comPortComboBox.Items.AddRange(availablePorts);
                
                if (availablePorts.Contains(currentSelection))
                    comPortComboBox.Text = currentSelection;
                else if (availablePorts.Length > 0)
                    comPortComboBox.Text = availablePorts[0];
            }
        }
        
        private void LoadConfigToUI()
        {
            if (bridgeConfig != null)
            {
                comPortComboBox.Text = bridgeConfig.ComPortName;
                baudRateComboBox.Text = bridgeConfig.BaudRate.ToString();
                tcpHostTextBox.Text = bridgeConfig.TcpHost;
                tcpPortTextBox.Text = bridgeConfig.TcpPort.ToString();
                serverModeCheckBox.Checked = bridgeConfig.IsServer;
                autoReconnectCheckBox.Checked = bridgeConfig.AutoReconnect;
                reconnectIntervalTextBox.Text = bridgeConfig.ReconnectInterval.ToString();
            }
        }
        
        /// <summary>
        /// Every field is parsed before validation. A non-numeric port or interval makes int.Parse
        /// throw FormatException; the catch shows it and keeps the dialog open, while earlier
        /// fields are already written into bridgeConfig.
        /// </summary>
        private void CreateButton_Click(object sender, EventArgs e)
        {
            try
            {
                bridgeConfig.ComPortName = comPortComboBox.Text.Trim();
                bridgeConfig.BaudRate = int.Parse(baudRateComboBox.Text);
                bridgeConfig.TcpHost = tcpHostTextBox.Text.Trim();
                bridgeConfig.TcpPort = int.Parse(tcpPortTextBox.Text);
                bridgeConfig.IsServer = serverModeCheckBox.Checked;
                // Always TCP, whatever Mode the loaded config had.
                bridgeConfig.Mode = BridgeMode.TCP;
                bridgeConfig.AutoReconnect = autoReconnectCheckBox.Checked;
                bridgeConfig.ReconnectInterval = int.Parse(reconnectIntervalTextBox.Text);
                
                if (string.IsNullOrEmpty(bridgeConfig.ComPortName) || 
                    string.IsNullOrEmpty(bridgeConfig.TcpHost))
                {
                    MessageBox.Show("请填写完整的配置信息", "输入错误", 
                                  MessageBoxButtons.OK, MessageBoxIcon.Warning);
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
        
        /// <summary>
        /// The button is disabled during the attempt so tests cannot overlap. A port that fails to
        /// parse throws before that; the finally block restores the button either way.
        /// </summary>
        private async void TestButton_Click(object sender, EventArgs e)
        {
            try
            {
                string host = tcpHostTextBox.Text.Trim();
                int port = int.Parse(tcpPortTextBox.Text);
                
                testButton.Enabled = false;
                testButton.Text = "测试中...";
                
                using (var testClient = new TcpClient())
                {
                    testClient.ReceiveTimeout = 5000;
                    testClient.SendTimeout = 5000;
                    
                    // The socket stays open until the success box is dismissed, then the using
                    // block closes it.
                    await testClient.ConnectAsync(host, port);
                    MessageBox.Show("TCP连接测试成功！", "测试结果", 
                                  MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"TCP连接测试失败：\n{ex.Message}", "测试结果", 
                              MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                testButton.Enabled = true;
                testButton.Text = "测试连接";
            }
        }
    }
}
