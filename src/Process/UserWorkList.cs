/*
 * Handles BPM hooks for this process by calling the HR_BPM_UserWorkList stored procedure once the
 * workflow finishes. DoCustomBusiness calls XML2Business, which acts only when IsFinished is "1"
 * and then hands a task-ID hashtable to GOBPM. GOBPM fills in missing parameters, runs the
 * procedure and reduces its outcome to a bool. The delete hooks allow deletion without any
 * business step.
 */
using System;
using System.Collections;
using System.Data;
using System.Xml;
using System.Web.Services.Protocols;
using System.Diagnostics;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Ado;

namespace PrideNex.Process
{
    /// <summary>
    /// 个人排班调整单计件工时
    /// </summary>
    public class UserWorkList : CustomBPMHandler
    {
        #region 构造函数
        public UserWorkList() 
        {
            processName = "";
        }

        /// <summary>
        /// 任务ID赋值(业务和表单ID一致)
        /// </summary>
        /// <param name="taskid"></param>
        public UserWorkList(int taskid) : base(taskid)
        {
            TaskID = taskid;
            processName = "";
        }

        /// <summary>
        /// 任务ID赋值(业务和表单ID一致)
        /// </summary>
        /// <param name="taskid"></param>
        /// <param name="processName"></param>
        public UserWorkList(int taskid, string processName) : base(taskid, processName)
        {
        }
        #endregion



        /// <summary>
        /// 封装BPM需要用到的参数并调用业务存储过程
        /// </summary>
        /// <param name="ht"></param>
        /// <returns></returns>
        public bool GOBPM(Hashtable ht)
        {

            // Caller-supplied @UserID and @TaskID are kept; only missing keys are filled from the
            // session user and the handler's TaskID. A non-positive session user ID throws rather
            // than sending no operator.
            if (ht["@UserID"] == null)
            {
                if (SystemUsers.UserID <= 0) throw new NSBPMException("读取不到当前操作员信息，可能登录时间过长，请刷新后重试！");
                ht.Add("@UserID", SystemUsers.UserID);
            }
            if (ht["@TaskID"] == null)
            {
                ht.Add("@TaskID", base.TaskID);
            }
            ParameterList pl = PublicFunction.Hashtable2Pl(ht);
            DataTable dt = new DataTable();
            //调用存储过程，Code小于0表示执行错误
            ReturnCode rc = new ReturnCode();
            try
            {
                rc = DataSource.RunProc("HR_BPM_UserWorkList", pl, dt);
                // The procedure can report its result in the first cell of its first row as
                // "code|summary", so "-1|text" becomes Code -1 and Summary "text". A bar at
                // position 0 is not split, and the table still goes to Data2Code afterwards.
                if (dt != null && dt.Rows.Count > 0)
                {
                    string addMessage = dt.Rows[0][0].ToString();
                    if (addMessage.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(addMessage.Split('|')[0]);
                        rc.Summary = addMessage.Split('|')[1];
                    }
                    PublicFunction.Data2Code(dt, ref rc);
                }

            }
            catch (Exception ex)
            {
                // Any exception becomes Code -999 with the replaced message, so it ends as a false
                // result instead of propagating.
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            // Only a negative Code means failure; Summary is not returned, so callers see just
            // true or false.
            if (rc.Code < 0)
            {
                return false;
            }
            else return true;
        }

        /// <summary>
        /// 删除前
        /// </summary>
        /// <param name="fromBPM"></param>
        public override bool BeforeDelete(bool fromBPM)
        {
            return true;
        }

        /// <summary>
        /// 删除任务
        /// </summary>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {
            return string.Empty;
        }

        /// <summary>
        /// 该方法每步骤结束都会被调用
        /// </summary>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, System.Xml.XmlDocument doc, string isSaved)
        {
            // XML2Business returns "True", "False" or an empty string; only "False"
            // (bool.FalseString) becomes an error message, so steps before the end always pass.
            string result = XML2Business(doc, TaskID, StepID, IsFinished);
            if (result == bool.FalseString) return "流程业务数据更新失败！";
            return "";
        }

        #region XML2Business

        public string XML2Business(XmlDocument doc, string TaskID, string StepID, string IsFinished)
        {

                Hashtable ht = new Hashtable();
                ht.Add("@TaskID", TaskID);
                // Only the final step calls the procedure; earlier steps return an empty string
                // without touching the database.
                if (IsFinished == "1") //IsFinished=1表示流程结束
                {
                    return GOBPM(ht).ToString();
                }
                else
                {
                    return string.Empty;
                }
            
        }
        #endregion
    }
}
