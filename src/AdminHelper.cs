/*
 * Checks whether the process holds the Administrators role and, if it does not, offers to relaunch
 * the same executable elevated through the shell's "runas" verb, or to exit.
 * CheckAndPromptAdminRights joins the check and the relaunch into one startup prompt. The two text
 * getters derive status and advice strings from the same check.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Forms;

namespace VirtualSerialTcpBridge
{
    /// <summary>
    /// 管理员权限检查和请求帮助类
    /// </summary>
    public static class AdminHelper
    {
        /// <summary>
        /// 检查当前进程是否以管理员身份运行
        /// </summary>
        public static bool IsRunAsAdmin()
        {
            try
            {
                // Under UAC a non-elevated process normally reports false here even for a member
                // of the Administrators group, because the role test reads the current token. Any
                // exception is treated as not admin.
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 请求管理员权限重新启动应用程序
        /// </summary>
        public static void RestartAsAdmin()
        {
            try
            {
                // UseShellExecute must be true for Verb to take effect, and "runas" makes the
                // shell show the elevation prompt. If the user declines, Process.Start throws, the
                // catch below reports it, and this instance keeps running.
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    UseShellExecute = true,
                    WorkingDirectory = Environment.CurrentDirectory,
                    FileName = Application.ExecutablePath,
                    Verb = "runas" // 以管理员身份运行
                };

                Process.Start(startInfo);
                // Exit runs only after Start has returned, so this instance closes only once the
                // elevated copy has been launched.
                Application.Exit();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"无法以管理员身份启动程序：{ex.Message}", 
                    "权限错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 检查并提示管理员权限
        /// </summary>
        /// <returns>如果需要重启返回true，否则返回false</returns>
        public static bool CheckAndPromptAdminRights()
        {
            if (!IsRunAsAdmin())
            {
                DialogResult result = MessageBox.Show(
                    "此程序需要管理员权限才能访问串口。\n\n" +
                    "点击\"是\"以管理员身份重新启动程序\n" +
                    "点击\"否\"继续运行（可能无法正常工作）\n" +
                    "点击\"取消\"退出程序",
                    "需要管理员权限",
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Warning);

                // Closing the dialog with its close box also yields Cancel. Yes returns true even
                // when RestartAsAdmin could not start the new process, because that method handles
                // its own failure.
                switch (result)
                {
                    case DialogResult.Yes:
                        RestartAsAdmin();
                        return true; // 程序将重启
                    case DialogResult.Cancel:
                        Application.Exit();
                        return true; // 程序将退出
                    case DialogResult.No:
                        // 继续以普通权限运行
                        break;
                }
            }

            return false; // 无需重启
        }

        /// <summary>
        /// 获取权限状态文本
        /// </summary>
        public static string GetPermissionStatusText()
        {
            return IsRunAsAdmin() ? "管理员模式" : "普通用户模式（串口操作可能受限）";
        }

        /// <summary>
        /// 获取权限建议文本
        /// </summary>
        public static string GetPermissionAdviceText()
        {
            if (!IsRunAsAdmin())
            {
                return "建议：右键程序图标选择\"以管理员身份运行\"以获得完整的串口访问权限";
            }
            return "程序已具有完整的系统权限";
        }
    }
}
