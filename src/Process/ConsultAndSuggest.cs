/*
 * Adds behaviour to the advice form process. DoCustomBusiness texts the user whose account is
 * given as the form's main department full name. Edit lets a user whose SpecialFunction contains
 * "410" overwrite columns of a BPM_AdviceForm row. The two methods share no state. Edit is called
 * directly and reports its outcome as a message string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using COSystemLib.BPMWorkFlow;
using System.Xml;
using System.Data;
using COSystemLib.Ado;
using System.Text;
using System.Collections;
using COSystemLib.Base;
namespace PrideNex.Process
{
    /// <summary>
    /// 咨询建议
    /// </summary>
    public class ConsultAndSuggest : CustomBPMHandler
    {
        #region 构造函数
        public ConsultAndSuggest()
        {
            processName = "咨询建议单";
        }

        public ConsultAndSuggest(int taskid)
            : base(taskid)
        {
            processName = "咨询建议单";
        }

        public ConsultAndSuggest(int taskid, String processName)
            : base(taskid, processName) { }
        #endregion

        /// <summary>
        /// 自定义业务
        /// </summary>
        /// <returns></returns>
        public override string DoCustomBusiness(string TaskID, string StepID
            , string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            // Runs only when StepID is empty and TaskID is not "-1"; every other call returns an
            // empty string without sending anything.
            if (StepID == "" && TaskID != "-1")
            {
                XmlNode dn = doc.SelectSingleNode("XForm/FormData/BPM_AdviceForm/MainDepartmentFullName");
                string v1 = dn == null ? "" : dn.InnerText;
                if (!String.IsNullOrEmpty(v1))
                {
                    SystemUsers sysusers = new SystemUsers();
                    // Single quotes in the account are doubled before it is embedded. Exactly one
                    // user must match, and that user must have a mobile phone.
                    System.Data.DataTable dt = sysusers.Query(" And a.Account='" + v1.Replace("'", "''") + "'");
                    if (dt.Rows.Count == 1)
                    {
                        string toUserPhone = PublicFuction.CNullToStr(dt.Rows[0]["MobilePhone"]);
                        if (!string.IsNullOrEmpty(toUserPhone))
                        {
                            dn = doc.SelectSingleNode("XForm/FormData/BPM_AdviceForm/Title");
                            // When the Title node is absent, the text falls back to "投诉处理流程". A
                            // present but empty Title gives a message made of the suffix alone.
                            string v2 = dn == null ? "投诉处理流程" : dn.InnerText;
                            SystemSendMobile sendMobile = new SystemSendMobile();
                            sendMobile.PrepareToSend(toUserPhone, v2 + "，请您及时处理！", "", "");
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// 编辑
        /// </summary>
        /// <returns></returns>
        public string Edit(string taskID, string condition, string UserID)
        {
            StringBuilder sb = new StringBuilder();
            // Counts users with this UserID whose SpecialFunction contains "410". No row or a zero
            // count stops the edit before any update SQL is built.
            sb.Append("select count(*) as Num from System_Users where charindex('410',SpecialFunction)>0 and UserID= @UserID");
            ParameterList parameter = new ParameterList();
            parameter.addParameter("@UserID", System.Data.SqlDbType.Int, 0, UserID);
            System.Data.DataTable dt = new System.Data.DataTable();
            COSystemLib.DataSource.Query(sb.ToString(), parameter, dt);
            if (dt.Rows.Count <= 0 || Convert.ToInt32(dt.Rows[0]["Num"]) <= 0)
            {
                return "抱歉,您没有修改权限";
            }


            sb = new StringBuilder();
            sb.Append("update BPM_AdviceForm set");
            // condition is parsed into key/value pairs. Each key becomes a bracketed column name
            // with "]" doubled, and each value a quoted literal with single quotes doubled; for
            // example Title=O'Hara gives [Title]='O''Hara',.
            Hashtable ht = COSystemLib.Base.PublicFunction.Str2HashTable(condition);
            IDictionaryEnumerator ide = ht.GetEnumerator();
            while (ide.MoveNext())
            {
                sb.Append("\n [" + ide.Key.ToString().Replace("]", "]]") + "]=");
                sb.Append("'" + ide.Value.ToString().Replace("'", "''") + "',");
            }
            // Drops the trailing comma left by the last pair before the WHERE clause is appended.
            sb.Remove(sb.Length - 1, 1);
            sb.Append(" where TaskID=@TaskID");

            ParameterList parameter2 = new ParameterList();
            parameter2.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, taskID);
            // The update runs on a connection built from HandleMinoFenOA.BPMConnectionString
            // rather than the data source used for the permission query. The ReturnCode message is
            // returned unchanged.
            System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(Obtelix.Interface.HandleMinoFenOA.BPMConnectionString);
            ReturnCode bo = COSystemLib.DataSource.Execute(conn, sb.ToString(), parameter2);
            return bo.Message;
        }
    }
}
