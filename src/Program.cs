/*
 * The entry point, on an STA thread. It sets up visual styles, exits early when the admin check
 * reports it has relaunched, and otherwise runs the main window, showing any startup exception in
 * a message box.
 */
using System;
using System.Windows.Forms;

namespace VirtualSerialTcpBridge
{
    public class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            
            // 检查管理员权限，如果需要则提升权限并退出当前进程
            try
            {
                // A true result ends this process before any window is created.
                if (AdminHelper.CheckAndPromptAdminRights())
                {
                    return; // 提升权限成功，退出当前进程
                }
                
                // 启动主窗体
                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                MessageBox.Show("程序启动失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
