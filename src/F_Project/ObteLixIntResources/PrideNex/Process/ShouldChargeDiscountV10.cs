/*
 * Sends the outcome of a discount-approval workflow task to a remote approval API. Form-save,
 * batch-approve, reject and abort handlers each choose a status code and call DoPostApproval.
 * DoPostApproval reads the task's record by the handler's TaskID, posts a small JSON body to a URL
 * built from a system parameter, and turns the reply into a message. An empty string means success
 * or nothing to do; any other text is returned to the workflow as an error message.
 */
using System;
using System.Data;
using System.Xml;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado;
using COSystemLib.BPMWorkFlow;
using System.Web;
using BPM.Client;
using Newtonsoft.Json.Linq;
namespace PrideNex.Process
{
    /// <summary>
    /// 应收数减免
    /// </summary>
    public class ShouldChargeDiscountV10 : CustomBPMHandler
    {
        /// <summary>
        /// Shared parameter reader, used only by DoPostApproval to get the base URL of the remote
        /// service.
        /// </summary>
        private COSystemLib.Ado.SystemParamValue paramValue = new COSystemLib.Ado.SystemParamValue();

        public ShouldChargeDiscountV10()
        {
            this.processName = "V10减免流程";
        }

        public ShouldChargeDiscountV10(int taskid)
            : base(taskid)
        {
            this.processName = "V10减免流程";
        }

        public ShouldChargeDiscountV10(int taskid, string processName)
            : base(taskid, processName)
        {
            // The processName passed to the base constructor is replaced here with the fixed
            // process name.
            this.processName = "V10减免流程";
        }

        private void AddLog(string msg)
        {
            // IP is stored as an empty string and TypeID as 0; the user comes from
            // SystemUsers.UserID at call time.
            string strSql = @"INSERT INTO dbo.System_OperationLog( UserID ,Summary ,OperatorDate ,IP ,TypeID )
                            VALUES (@UserID,@Summary,GETDATE(),'',0)";
            ParameterList para = new ParameterList();
            para.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            para.addParameter("@Summary", SqlDbType.VarChar, 500, msg);
            DataSource.Execute(strSql, para);
        }

        /// <summary>
        /// 自定义流程实例化后执行业务操作
        /// 流程实例化后，首步未提交，保存表单后执行
        /// </summary>
        /// <param name="TaskID">流程实例任务编号</param>
        /// <param name="StepID">步骤编号</param>
        /// <param name="Method">当前用户的动作（被提交，回退，回退到发起，等待结束）</param>
        /// <param name="IsFinished">是否最后一步</param>
        /// <param name="Doc">流程实例表单数据</param>
        /// <param name="isSaved">是否已经暂存</param>
        /// <returns>如未正常返回为0,错误信息,>0执行完毕消息提示框信息内容</returns>
        override public string DoCustomBusiness(string TaskID, string StepID, string Method,
           string IsFinished, XmlDocument doc, string isSaved)
        {
            // Logged before any branch, so every call is recorded, including those that end up
            // doing nothing.
            string strMsg = string.Format("应收数减免申请TaskID={0} DoCustomBusiness开始 StepID={1} IsFinished={2}", TaskID, StepID, IsFinished);
            AddLog(strMsg);
            ReturnCode rc = new ReturnCode();
            try
            {
                //结束步骤
                if (StepID != "" && IsFinished == "1")
                {
                    return DoPostApproval("1");
                }

                // With no step yet and a real task, status "3" is sent; for example StepID "" with
                // TaskID "-1" falls through and returns empty without any call.
                if (StepID == "" && TaskID != "-1")
                {
                    return DoPostApproval("3");
                }
            }
            catch (Exception ex)
            {
                // Code is set to -999, but only the message text is returned to the caller.
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
                string strLog = string.Format("应收数减免申请TaskID={0} DoCustomBusiness异常[{1}]", TaskID, rc.Summary);
                AddLog(strLog);
                return rc.Summary;
            }

            // Any other combination, such as an unfinished middle step, does nothing.
            return string.Empty;
        }

        /// <summary>
        /// 步骤同意后执行的自定义业务（不用起线程结束，底层已经后台执行）
        /// </summary>
        /// <param name="stepid">步骤编号</param>
        /// <returns>如未正常返回为0,错误信息,>0执行完毕消息提示框信息内容</returns>
        override public string StepApproved(int stepid)
        {
            // A single-step approval sends nothing; a finished task is handled through
            // DoCustomBusiness instead.
            return "";
        }


        /// <summary>
        /// 批量同意后执行的自定义业务
        /// 一条执行完成
        /// </summary>
        /// <param name="isTaskFinish"></param>
        /// <param name="stepid"></param>
        /// <returns></returns>
        override public string StepBtachApproved(bool isTaskFinish, int stepid)
        {
            InsertSystemLog("批量同意审批通过-请求,步骤编号:" + stepid + ",isTaskFinish:" + isTaskFinish);
            // Only a finished task with a non-zero step sends status "1"; other batch approvals
            // only write the log.
            if (stepid != 0 && isTaskFinish)
                return DoPostApproval("1");
            return "";
        }

        /// <summary>
        /// 批量拒绝后执行的自定义业务
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        override public string Reject(bool fromBPM)
        {
            try
            {
                // Reject and Abort both send status "2"; any exception is returned as its full
                // text instead of being rethrown.
                return DoPostApproval("2");
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }
        }

        /// <summary>
        /// 批量弃权后执行的自定义业务
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        override public string Abort(bool fromBPM)
        {
            try
            {
                return DoPostApproval("2");
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }
        }

        /// <summary>
        /// V10减免流程审核
        /// </summary>
        /// <param name="status"></param>
        protected string DoPostApproval(string status)
        {
            // The endpoint path is appended directly to the parameter value, so the value must not
            // end with a slash.
            string USAURL = paramValue.getParamValue("303500166", "2");
            string USAURLA = USAURL + "/api/owner/discountProcess/remote/call/systemDiscountApproval";

            string sql = "SELECT RefTaskID,IsPass FROM Wygl_BPM_ShouldChargeDiscount  WHERE TaskID = @TaskID";
            ParameterList para = new ParameterList();
            para.addParameter("@TaskID", SqlDbType.Int, 0, base.TaskID);
            DataTable dt = new DataTable();
            // Only the first row returned for this task is used.
            DataSource.Query(sql, para, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                string IsPass = PublicFuction.CNullToStr(dt.Rows[0]["IsPass"]);
                // An already-passed record is skipped unless the status is "2". For example,
                // IsPass "1" with status "1" returns "", while status "2" still posts.
                if (IsPass == "1" && status != "2")
                {
                    //已经审批完成
                    return "";
                }

                if (PublicFuction.CNullToStr(dt.Rows[0]["RefTaskID"]) != "")
                {
                    string TaskSerialNumber = PublicFuction.CNullToStr(dt.Rows[0]["RefTaskID"]);
                    // RefTaskID and status are inserted without quotes, so they become JSON
                    // numbers. For example, RefTaskID "123" with status "2" gives
                    // {"taskSerialNumber":123,"approvalState":2,"procInstID":"<TaskID>"}.
                    string ApiJson = "{\"taskSerialNumber\":" + TaskSerialNumber + ",\"approvalState\":" +
                                     status + ",\"procInstID\":\"" + TaskID + "\"}";
                    InsertSystemLog("减免流程审核-请求:" + USAURLA + ",Json:" + ApiJson);
                    string jsonPost = DoHttpPost.DoPostJson(ApiJson, USAURLA);
                    InsertSystemLog("减免流程审核-返回:" + jsonPost);
                    // An empty reply is caught before parsing.
                    if (jsonPost == "")
                    {
                        return "V10Json返回空值";
                    }
                    JObject result = JObject.Parse(jsonPost);
                    string resultCode = result["resultCode"].ToString();
                    string resultMsg = result["resultMsg"].ToString();
                    // Success requires resultCode "200" after trimming; any other code returns
                    // resultMsg to the workflow.
                    if (resultCode.Trim().Equals("200"))
                    {
                        return "";
                    }
                    return resultMsg;
                }
                else
                {
                    // Both error messages append the query text to the message.
                    return "TaskID查询为空" + sql;
                }
            }
            else
            {
                return "TaskID查询失败" + sql;
            }
        }

        /// <summary>
        /// Logs through SystemOperationLog, which is separate from the direct SQL insert in AddLog.
        /// </summary>
        private void InsertSystemLog(string message)
        {
            SystemOperationLog sol = new SystemOperationLog();
            sol.add(message);
        }
    }
}
