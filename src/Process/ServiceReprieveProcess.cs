/*
 * Wires the work-order postponement approval workflow into the BPM engine. Reject and
 * DoCustomBusiness each run a stored procedure with the task id and the session user id, then read
 * the first result cell as "code|message". Code 100 yields an empty string, any other code yields
 * the message, and exceptions become code -999. The pre-checks return true and the remaining hooks
 * return an empty string, so restart, batch approval, delete and send-back never fail and perform
 * no database work here.
 */
using System;
using COSystemLib;
using System.Data;
using System.Xml;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using System.Web;
namespace PrideNex.Process
{
    /// <summary>
    /// 服务处理，工单暂缓审批流程单
    /// </summary>
    public class ServiceReprieveProcess : CustomBPMHandler
    {
        public ServiceReprieveProcess()
        {
            this.processName = "工单暂缓审批流程单";
        }
        public ServiceReprieveProcess(int taskid)
            : base(taskid)
        {
            this.processName = "工单暂缓审批流程单";
        }
        /// <summary>
        /// The processName argument reaches the base constructor but is then overwritten with the
        /// fixed name.
        /// </summary>
        public ServiceReprieveProcess(int taskid, string processName)
            : base(taskid, processName)
        {
            this.processName = "工单暂缓审批流程单";
        }

        #region 流程自定义方法

        /// <summary>
        /// 审批拒绝，需要做的相应操作(这时审核状态已经被修改为驳回，但还未保存)
        /// </summary>
        /// <returns></returns>
        public override string Reject(bool fromBPM)
        {
            DataTable dtHead = new DataTable();
            ReturnCode code = new ReturnCode();
            try
            {
                ParameterList parameterList = new ParameterList();
                parameterList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                // If the session has no UserID, "1" is sent. Because this runs inside the try, a
                // missing HttpContext ends as code -999.
                parameterList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string _proceName = "SR_BPM_ServiceReprieve_Reject";
               
                code = DataSource.RunProc(_proceName, parameterList, dtHead);
                if (dtHead != null && dtHead.Rows.Count > 0)
                {
                    string _ret = dtHead.Rows[0][0].ToString();
                   
                    // Parsing needs the pipe past position 0. For example, "100|OK" sets Code 100
                    // and Summary "OK", and in "3|a|b" only "a" is kept as the message.
                    if (_ret.IndexOf("|") > 0)
                    {
                        code.Code = PublicFuction.CNullToInt(_ret.Split('|')[0]);
                        code.Summary = _ret.Split('|')[1];
                    }
                }
            }
            catch (Exception exc)
            {
                code.Summary = new PublicFrame().GetReplacedMessage(exc.Message);
                code.Code = -999;
            }

            // An empty string lets the rejection complete, and any other value is returned to the
            // engine as the error text.
            if (code.Code == 100) return "";
            else return code.Summary;
           
        
        }

        /// <summary>
        /// 审批拒绝，需要做的相应操作(在拒绝任务之前执行)
        /// </summary>
        /// <returns></returns>
        public override bool BeforeReject(bool fromBPM)
        {
            // There is no pre-reject check; the rejection itself is handled in Reject.
            return true;
        }

        /// <summary>
        /// 前置任务处理
        /// </summary>
        /// <returns></returns>
        public override string RecedeRestart(bool fromBPM)
        {
            // Restart succeeds with no database work.
            return "";
        }

        /// <summary>
        /// 批量审批(暂通过前台方法批量进行处理故该方法不可用)
        /// </summary>
        public override string StepBtachApproved(bool isTaskFinish, int stepid)
        {
            // Returning an empty string makes any call through this path succeed without changing
            // data.
            return "";
        }

        /// <summary>
        /// 在保存审批后修改表单valus的时候进行调用,可以做一些自定义的操作
        /// </summary>
        /// <param name="TaskID">任务号</param>
        /// <param name="StepID">步骤号</param>
        /// <param name="Method">执行方法(approved 批准,reject 拒绝，turndown 退回)</param>
        /// <param name="IsFinished">是否完成(true/false)</param>
        /// <param name="doc">表单xml对象</param>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            DataTable dtHead = new DataTable();
            ReturnCode code = new ReturnCode();
            try
            {
                ParameterList parameterList = new ParameterList();
                parameterList.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);
                parameterList.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);
                parameterList.addParameter("@IsSaved", SqlDbType.VarChar, 50, isSaved);
                parameterList.addParameter("@IsFinished", SqlDbType.VarChar, 50, IsFinished);
                // The ids and flags go out as VarChar(50) strings exactly as the caller passed
                // them, and the session user falls back to "1".
                parameterList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");      
                string _proceName = "SR_BPM_ServiceReprieve_Business";
                code = DataSource.RunProc(_proceName, parameterList, dtHead);
                if (dtHead != null && dtHead.Rows.Count > 0)
                {
                   
                    string _ret = dtHead.Rows[0][0].ToString();
                    
                    if (_ret.IndexOf("|") > 0)
                    {
                        code.Code = PublicFuction.CNullToInt(_ret.Split('|')[0]);
                        code.Summary = _ret.Split('|')[1];
                    }
                }
            }
            catch (Exception exc)
            {
                code.Summary = new PublicFrame().GetReplacedMessage(exc.Message);
                code.Code = -999;
            }
            // Code 100, whether set by RunProc or parsed from the reply, returns an empty string;
            // anything else returns the summary.
            if (code.Code == 100) return "";
            else return code.Summary;
        }
        /// <summary>
        /// 删除校验
        /// </summary>
        /// <returns></returns>
        public override bool BeforeDelete(bool fromBPM)
        {
            // Deletion is never blocked.
            return true;
         
        }


     
        /// <summary>
        /// 前置任务处理校验
        /// </summary>
        /// <returns></returns>
        public override bool BeforeRecedeRestart(bool fromBPM)
        {
            return true;
        }

        /// <summary>
        /// 删除任务处理
        /// </summary>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {
            // Deleting a task needs no database work for this workflow.
            return "";
      
        }
        /// <summary>
        /// 退回处理
        /// </summary>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            // Send-back always succeeds with no database work for this workflow.
            return "";
        }
        #endregion
    }
}
