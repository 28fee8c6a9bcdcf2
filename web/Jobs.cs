using System;
using System.Configuration;
using System.IO;
using System.Threading;
using System.Web;
using COSystemLib.Ado;
using COSystemLib.Base;
using PrideNex.OUProviders;
using PrideNex.Process;
using SqlServerStub;

namespace PrideNex.Web
{
    /// <summary>
    /// 网站启动（Global.asax）：开 SQL Server 替身的 TDS 监听；注册用户账号监听器；按 appSettings JobMinutes（分钟，0 或未配置为不执行）
    /// 定时执行自动发起流程（AutoPostTask.Execute）和档案利用自动拒绝（FileUse.AutoRejected）
    /// </summary>
    public class Jobs : HttpApplication
    {
        /// <summary>
        /// 网站修改用户账号所用的用户对象：经它修改账号（UpdateAccount）时，监听器同步改写 BPM 任务中的账号
        /// </summary>
        public static readonly SystemUsers Users = new SystemUsers();

        private static Timer timer;

        protected void Application_Start(object sender, EventArgs e)
        {
            // 相对路径的系统参数（附件目录 90100511/1）以网站目录为准
            Directory.SetCurrentDirectory(HttpRuntime.AppDomainAppPath);
            // 处理类自己用 SqlClient 连的库（连接串 Data Source=127.0.0.1,端口）：端口 appSettings SqlServerPort，默认 1433
            int port = PublicFuction.CNullToInt(ConfigurationManager.AppSettings["SqlServerPort"]);
            TdsServer.Start(port > 0 ? port : 1433, AppDomain.CurrentDomain.BaseDirectory);
            new SystemUserChangeListener(Users);
            int minutes = PublicFuction.CNullToInt(ConfigurationManager.AppSettings["JobMinutes"]);
            if (minutes > 0)
                timer = new Timer(Run, null, TimeSpan.FromMinutes(minutes), TimeSpan.FromMinutes(minutes));
        }

        /// <summary>
        /// 执行一次定时任务，异常记入操作日志
        /// </summary>
        public static void Run(object state)
        {
            try
            {
                new AutoPostTask().Execute();
            }
            catch (Exception ex)
            {
                new SystemOperationLog().add("自动发起流程失败：" + ex.Message);
            }
            try
            {
                new FileUse().AutoRejected();
            }
            catch (Exception ex)
            {
                new SystemOperationLog().add("档案利用自动拒绝失败：" + ex.Message);
            }
        }
    }
}
