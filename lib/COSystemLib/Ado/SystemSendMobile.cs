using System.Data;
using COSystemLib.Base;

namespace COSystemLib.Ado
{
    /// <summary>
    /// 手机短信：写入待发短信表 System_SendMobile，由短信服务发送
    /// </summary>
    public class SystemSendMobile
    {
        /// <summary>
        /// 短信排队；sendTime 为空即时发送，sender 为空取当前用户账号
        /// </summary>
        public ReturnCode PrepareToSend(string mobile, string content, string sendTime, string sender)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@Mobile", SqlDbType.VarChar, 50, mobile);
            pl.addParameter("@Content", SqlDbType.NVarChar, 1000, content);
            pl.addParameter("@SendTime", SqlDbType.VarChar, 50, string.IsNullOrEmpty(sendTime) ? null : sendTime);
            pl.addParameter("@Sender", SqlDbType.VarChar, 50, string.IsNullOrEmpty(sender) ? SystemUsers.Account : sender);
            return DataSource.Execute("INSERT INTO System_SendMobile(Mobile,Content,SendTime,Sender,CreateDate,IsSend) VALUES(@Mobile,@Content,ISNULL(@SendTime,GETDATE()),@Sender,GETDATE(),0)", pl);
        }
    }
}
