using Nancy.Hosting.Self;
using NLog;
using sealClient.service.seal;
using sealClient.utils;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace sealClient
{
    /// <summary>
    /// 主窗体：启动本地签章服务（Nancy），显示服务地址，关闭时停止服务
    /// </summary>
    public class MainForm : Form
    {
        private ILogger log = LogManager.GetCurrentClassLogger();
        private NancyHost host;
        private Label addressLabel = new Label();

        public MainForm()
        {
            Text = "签章客户端";
            ClientSize = new Size(420, 90);
            addressLabel.Dock = DockStyle.Fill;
            addressLabel.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(addressLabel);
            Load += MainForm_Load;
            FormClosed += MainForm_FormClosed;
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            string address = "http://localhost:" + Util.GetConfigValue("port") + "/";
            Directory.CreateDirectory(FileService.TempPath);
            host = new NancyHost(new Uri(address));
            host.Start();
            addressLabel.Text = "签章服务已启动：" + address;
            log.Info("签章服务已启动：" + address);
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (host != null)
            {
                host.Stop();
            }
        }
    }
}
