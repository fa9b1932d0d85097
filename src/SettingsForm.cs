/*
 * Modal dialog for the application-wide options: auto-restore of bridges, hex dump default, data
 * preview and maximum log lines. Setting Config copies the values into the controls. Save
 * validates the line count, writes the values back into the same object (or a new one when none
 * was set), persists it with ConfigManager.SaveConfig and lets the dialog close only when all of
 * that succeeded. The dialog also shows elevation status, offers an elevated restart and links to
 * help.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VirtualSerialTcpBridge
{
    public class SettingsForm : Form
    {
        private AppConfig appConfig;
        private CheckBox autoStartCheckBox;
        private CheckBox showHexDumpCheckBox;
        private CheckBox showDataPreviewCheckBox;
        private TextBox maxLogLinesTextBox;
        private Button saveButton;
        private Button cancelButton;
        private Button adminButton;
        private Button helpButton;
        
        /// <summary>
        /// The form edits the caller's object in place, so the caller sees saved values through its
        /// own reference too. Set this after construction, since the setter writes into controls.
        /// </summary>
        public AppConfig Config
        {
            get { return appConfig; }
            set
            {
                appConfig = value;
                LoadConfigToUI();
            }
        }
        
        public SettingsForm()
        {
            InitializeComponent();
        }
        
        /// <summary>
        /// Controls are stacked with a running yPos, so their order here fixes their vertical
        /// position. Elevation status and button visibility are read once, when the form is built.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "设置";
            this.Size = new Size(600, 700);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            
            int yPos = 20;
            
            // 启动设置组
            Label startSettingsLabel = new Label
            {
                Text = "启动设置:",
                Location = new Point(20, yPos),
                Width = 80,
                Font = new Font(this.Font, FontStyle.Bold)
            };
            yPos += 30;
            
            autoStartCheckBox = new CheckBox
            {
                Text = "程序启动时自动恢复上次的桥接配置",
                Location = new Point(20, yPos),
                Width = 400
            };
            yPos += 40;
            
            // 显示设置组
            Label displaySettingsLabel = new Label
            {
                Text = "日志显示设置:",
                Location = new Point(20, yPos),
                Width = 100,
                Font = new Font(this.Font, FontStyle.Bold)
            };
            yPos += 30;
            
            showHexDumpCheckBox = new CheckBox
            {
                Text = "默认使用HexDump格式显示数据",
                Location = new Point(20, yPos),
                Width = 300
            };
            yPos += 30;
            
            showDataPreviewCheckBox = new CheckBox
            {
                Text = "显示数据预览",
                Location = new Point(20, yPos),
                Width = 200
            };
            yPos += 30;
            
            Label maxLinesLabel = new Label
            {
                Text = "最大日志行数:",
                Location = new Point(20, yPos + 3),
                Width = 100
            };
            
            maxLogLinesTextBox = new TextBox
            {
                Location = new Point(130, yPos),
                Width = 80,
                Text = "500"
            };
            
            Label maxLinesHint = new Label
            {
                Text = "超过此行数时将自动清理旧日志",
                Location = new Point(220, yPos + 3),
                Width = 200,
                ForeColor = Color.Gray
            };
            yPos += 50;
            
            // 权限管理组
            Label adminLabel = new Label
            {
                Text = "权限管理:",
                Location = new Point(20, yPos),
                Width = 80,
                Font = new Font(this.Font, FontStyle.Bold)
            };
            yPos += 30;
            
            Label adminStatusLabel = new Label
            {
                Text = "当前状态: " + AdminHelper.GetPermissionStatusText(),
                Location = new Point(20, yPos),
                Width = 400,
                ForeColor = AdminHelper.IsRunAsAdmin() ? Color.Green : Color.Orange
            };
            yPos += 25;
            
            Label adminAdviceLabel = new Label
            {
                Text = AdminHelper.GetPermissionAdviceText(),
                Location = new Point(20, yPos),
                Size = new Size(400, 40),
                ForeColor = Color.Blue
            };
            yPos += 50;
            
            adminButton = new Button
            {
                Text = "以管理员身份重新启动",
                Location = new Point(20, yPos),
                Width = 180,
                Height = 30,
                BackColor = Color.Orange,
                Visible = !AdminHelper.IsRunAsAdmin() // 只有非管理员时显示
            };
            adminButton.Click += AdminButton_Click;
            yPos += 50;
            
            // 帮助组
            Label helpLabel = new Label
            {
                Text = "帮助:",
                Location = new Point(20, yPos),
                Width = 80,
                Font = new Font(this.Font, FontStyle.Bold)
            };
            yPos += 30;
            
            helpButton = new Button
            {
                Text = "虚拟串口软件安装帮助",
                Location = new Point(20, yPos),
                Width = 180,
                Height = 30,
                BackColor = Color.LightBlue
            };
            helpButton.Click += HelpButton_Click;
            yPos += 50;
            
            // 说明标签
            Label infoLabel = new Label
            {
                Text = "虚拟串口TCP/MQTT桥接管理器 v3.0\n" +
                       "• 支持TCP和MQTT双模式桥接\n" +
                       "• 支持自动重连和配置保存\n" +
                       "• 支持HexDump数据格式显示\n" +
                       "• 模块化代码架构，易于维护",
                Location = new Point(20, yPos),
                Size = new Size(400, 100),
                ForeColor = Color.DarkBlue
            };
            yPos += 110;
            
            // 按钮区域
            saveButton = new Button
            {
                Text = "保存设置",
                Location = new Point(280, yPos),
                Width = 80,
                Height = 30,
                BackColor = Color.LightGreen,
                DialogResult = DialogResult.OK
            };
            saveButton.Click += SaveButton_Click;
            
            cancelButton = new Button
            {
                Text = "取消",
                Location = new Point(370, yPos),
                Width = 60,
                Height = 30,
                DialogResult = DialogResult.Cancel
            };
            
            // 添加控件到窗体
            this.Controls.AddRange(new Control[]
            {
                startSettingsLabel, autoStartCheckBox,
                displaySettingsLabel, showHexDumpCheckBox, showDataPreviewCheckBox,
                maxLinesLabel, maxLogLinesTextBox, maxLinesHint,
                adminLabel, adminStatusLabel, adminAdviceLabel, adminButton,
                helpLabel, helpButton,
                infoLabel,
                saveButton, cancelButton
            });
            
            this.AcceptButton = saveButton;
            this.CancelButton = cancelButton;
        }
        
        /// <summary>
        /// With a null config the controls keep the defaults from InitializeComponent, such as 500
        /// for max lines.
        /// </summary>
        private void LoadConfigToUI()
        {
            if (appConfig != null)
            {
                autoStartCheckBox.Checked = appConfig.AutoStartLastBridges;
                showHexDumpCheckBox.Checked = appConfig.ShowHexDump;
                showDataPreviewCheckBox.Checked = appConfig.ShowDataPreview;
                maxLogLinesTextBox.Text = appConfig.MaxLogLines.ToString();
            }
        }
        
        /// <summary>
        /// Values are assigned in order, so when the max-lines check fails, the three checkbox
        /// values are already in the object but nothing is saved. Setting DialogResult to None
        /// keeps the dialog open despite the OK result on saveButton; for example, "0" or "abc"
        /// shows a warning and the form stays.
        /// </summary>
        private void SaveButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (appConfig == null)
                    appConfig = new AppConfig();
                
                appConfig.AutoStartLastBridges = autoStartCheckBox.Checked;
                
                appConfig.ShowHexDump = showHexDumpCheckBox.Checked;
                appConfig.ShowDataPreview = showDataPreviewCheckBox.Checked;
                
                if (int.TryParse(maxLogLinesTextBox.Text, out int maxLines) && maxLines > 0)
                {
                    appConfig.MaxLogLines = maxLines;
                }
                else
                {
                    MessageBox.Show("最大日志行数必须是大于0的整数！", "输入错误", 
                                  MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    this.DialogResult = DialogResult.None;
                    return;
                }
                
                // If saving throws, the catch keeps the dialog open, while the in-memory object
                // already holds the new values.
                ConfigManager.SaveConfig(appConfig);
                this.DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"保存设置失败: {ex.Message}", "错误", 
                              MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.DialogResult = DialogResult.None;
            }
        }
        
        private void AdminButton_Click(object sender, EventArgs e)
        {
            var result = MessageBox.Show(
                "程序将重新启动并请求管理员权限。\n\n" +
                "当前未保存的设置将会丢失，是否继续？", 
                "重新启动程序", 
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                
            if (result == DialogResult.Yes)
            {
                AdminHelper.RestartAsAdmin();
            }
        }
        
        /// <summary>
        /// The browser is opened only on Yes; if that fails, the address is shown in a message
        /// instead.
        /// </summary>
        private void HelpButton_Click(object sender, EventArgs e)
        {
            var result = MessageBox.Show(
                "虚拟串口软件推荐使用 com0com 或 Virtual Serial Port Driver。\n\n" +
                "com0com 是免费的开源虚拟串口软件，可以创建成对的虚拟串口。\n" +
                "安装后可以在设备管理器中看到虚拟串口设备。\n\n" +
                "是否打开 com0com 官方网站？", 
                "虚拟串口软件帮助", 
                MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                
            if (result == DialogResult.Yes)
            {
                try
                {
                    // UseShellExecute lets Process.Start hand the URL to the default browser.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
                    {
                        FileName = "http://com0com.sourceforge.net/",
                        UseShellExecute = true
                    });
                }
                catch
                {
                    MessageBox.Show("无法打开浏览器，请手动访问：\nhttp://com0com.sourceforge.net/", 
                                  "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }
    }
}
