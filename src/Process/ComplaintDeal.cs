/*
 * Texts the person named as the complaint's main responsible department once a complaint form
 * reaches the step named "流程审核". There are two paths to the same message. DoCustomBusiness reads
 * the recipient account and customer details from the submitted form XML. StepBtachApproved calls
 * GetDataAndSendMsg, which reads them from the stored BPM_投诉处理单 row joined to the step record and
 * the user table. Both paths find the mobile phone through the account held in 主责部门全称 and send
 * nothing when no phone is found.
 */
using System;
using System.Linq;
using System.Web;
using COSystemLib.BPMWorkFlow;
using System.Xml;
using System.Data;
using COSystemLib.Ado;
using COSystemLib.Base;

namespace PrideNex.Process
{
    /// <summary>
    /// 投诉处理
    /// </summary>
    public class ComplaintDeal : CustomBPMHandler
    {
        #region 构造函数
        public ComplaintDeal()
        {
            processName = "投诉处理流程";
        }

        public ComplaintDeal(int taskid) : base(taskid)
        {
            processName = "投诉处理流程";
        }

        /// <summary>
        /// Passes a caller-chosen process name to the base, whereas the other two constructors fix
        /// processName to the complaint process.
        /// </summary>
        public ComplaintDeal(int taskid, String processName) : base(taskid,processName) { }
        #endregion

        /// <summary>
        /// 审核通过
        /// </summary>
        /// <returns></returns>
        public override string StepBtachApproved(bool isTaskFinish, int stepid)
        {
            // isTaskFinish is not consulted; whether a message goes out is decided entirely inside
            // GetDataAndSendMsg, and an empty string is returned either way.
            GetDataAndSendMsg(TaskID, stepid);
            return "";
        }

        /// <summary>
        /// 自定义业务
        /// </summary>
        /// <returns></returns>
        public override string DoCustomBusiness(string TaskID, string StepID
            , string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            //当前非保存
            if (isSaved == "0") 
            {
                // Only unsaved submissions (isSaved "0") get here. The step ID string is converted
                // to an int to look up its name, and only the "流程审核" step sends a message.
                string stepName = GetStepName(PublicFuction.CNullToInt(StepID));
                if (stepName == "流程审核")
                {
                    XmlNode dn = doc.SelectSingleNode("XForm/FormData/BPM_投诉处理单/主责部门全称");
                    string v1 = dn == null ? "" : dn.InnerText;
                    if (!String.IsNullOrEmpty(v1))
                    {
                        SystemUsers sysusers = new SystemUsers();
                        // The account is embedded in a filter fragment with single quotes doubled.
                        // Exactly one matching user is required, so zero or several matches send
                        // nothing.
                        System.Data.DataTable dt = sysusers.Query(" And a.Account='" + v1.Replace("'", "''") + "'");
                        if (dt.Rows.Count == 1)
                        {
                            string toUserPhone = PublicFuction.CNullToStr(dt.Rows[0]["MobilePhone"]);
                            if (!string.IsNullOrEmpty(toUserPhone))
                            {
                                // Missing form nodes become empty strings, so the message still
                                // goes out with blanks in place of the room, contact name or
                                // contact phone.
                                dn = doc.SelectSingleNode("XForm/FormData/BPM_投诉处理单/CustomerRoomName");
                                string v2 = dn == null ? "" : dn.InnerText;
                                dn = doc.SelectSingleNode("XForm/FormData/BPM_投诉处理单/ContactName");
                                string v3 = dn == null ? "" : dn.InnerText;
                                dn = doc.SelectSingleNode("XForm/FormData/BPM_投诉处理单/ContactPhone");
                                string v4 = dn == null ? "" : dn.InnerText;
                                String content = v2 + "投诉处理单已发至您OA，请您注意查收。客户" + v3 + "联系电话：" + v4 + "，请及时与客户联系处理。";
                                SystemSendMobile sendMobile = new SystemSendMobile();
                                sendMobile.PrepareToSend(toUserPhone, content,"", "");
                            }
                        }
                    }
                }
            }
            return "";
        }
        #region 审核通过
        private void GetDataAndSendMsg(int TaskID, int StepID)
        {
            DataTable subComDt = new DataTable();
            DataTable ComDt = new DataTable();
            DataTable dt = new DataTable();
            string SQLString = "";

            // The subquery picks the step record for this TaskID and StepID. The outer filter
            // keeps the complaint row only when that step's NodeName is "流程审核", so approvals at
            // other steps return no rows and send nothing. The user join maps 主责部门全称 to an account
            // to get its mobile phone. A precinctID of 0 labels HouseName "其他".
            SQLString = SQLString + " select a.*,b.UserID,b.MobilePhone,case when a.precinctID=0 then '其他'else c.HouseName end as HouseName"
                                  + "      from " + BPMDBSetting.DBName + "..BPM_投诉处理单 a"
                                  + "      inner join (select top 1 * from " + BPMDBSetting.DBName + "..BPMInstProcSteps"
                                  + " where TaskID = " + TaskID + " and StepID = " + StepID + " order by StepID desc) aNew"
                                  + " on a.TaskID = aNew.TaskID"
                                  + "      left join System_Users b"
                                  + " on a.主责部门全称 = b.Account"
                                  + "      left join CRM_HouseInfo c"
                                  + " on a.precinctID=c.ID"
                                  + "      where  a.TaskID = " + TaskID + @" 
     and aNew.NodeName = '流程审核'  
";
            COSystemLib.DataSource.Query(SQLString, null, subComDt);
            if (subComDt.Rows.Count > 0)
            {
                // Only the first row is read. A left join with no matching account yields an empty
                // phone and therefore no message.
                string toUserPhone = PublicFuction.CNullToStr(subComDt.Rows[0]["MobilePhone"]);

                if (!String.IsNullOrEmpty(toUserPhone))
                {
                    SystemSendMobile ssm = new SystemSendMobile();
                    string CRMCustomerName = subComDt.Rows[0]["CustomerRoomName"].ToString();
                    string ContactName = subComDt.Rows[0]["ContactName"].ToString();
                    string ContactPhone = subComDt.Rows[0]["ContactPhone"].ToString();
                    // Builds the same text as DoCustomBusiness, but takes room, contact name and
                    // phone from the stored row rather than the submitted form.
                    string content = "" + CRMCustomerName + "投诉处理单已发至您OA，请您注意查收。客户" + ContactName + "联系电话：" + ContactPhone + "，请及时与客户联系处理。";

                    ssm.PrepareToSend(toUserPhone, content, "", "");

                }
            }
        }
        #endregion
        
    }
}
