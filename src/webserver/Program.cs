using NLog;
using sealClient;
using sealClient.utils;
using System;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace webserver
{
    static class Program
    {
        static ILogger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args == null || 
                args.Length < 1 || 
                !args[0].Equals("restart")) //检查程序是否已经运行
            {
                // The count includes this process, so more than one means another instance is
                // running. The "restart" argument skips this check.
                if (Process.GetProcessesByName("sealClient").ToList().Count > 1)
                {
                    MessageBox.Show("签章程序已经运行！", "提示信息", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return;
                }
            }
            string localFlag = Util.GetConfigValue("loalServer");

            // The updater is skipped only when the value is exactly "true", with case-sensitive
            // matching.
            if (string.IsNullOrEmpty(localFlag) || !"true".Equals(localFlag))
            {
                //异步执行启动
                //系统启动执行自动升级
                try
                {
                    // This catch only covers starting the task. Exceptions thrown inside the task
                    // are not caught here.
                    Task.Factory.StartNew(() =>
                    {
                        string exePath = AppDomain.CurrentDomain.BaseDirectory + "UpdateApp\\UpdateApp.exe";
                        log.Info("更新程序路径2:" + exePath);
                        if (File.Exists(exePath))
                        {
                            Process process = new Process()
                            {
                                StartInfo = new ProcessStartInfo()
                                {
                                    FileName = exePath
                                }
                            };
                            process.Start();
                        }
                    });
                }
                catch (Exception ex)
                {
                    log.Error(ex.Message);
                }
               


            }

           
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // This logs only the message of UI-thread exceptions, and the application keeps
            // running.
            Application.ThreadException += Application_ThreadException;
            Application.Run(new MainForm());
        }

        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            log.Error(e.Exception.Message);
        }
    }
}
