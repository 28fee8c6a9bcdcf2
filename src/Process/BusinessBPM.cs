/*
 * Connects workflow events for one kind of task to stored procedures. Each overridden hook sends
 * the task ID to a procedure named after the event, along with the session user and any step data.
 * It then reads the first cell of the result as a "code|message" pair, where a code of 100 means
 * success. Hooks that return a string give back an empty string on success and the message
 * otherwise. The step-approval hook and both Before hooks throw NSBPMException instead. Any
 * exception inside a hook becomes code -999, with its message passed through
 * PublicFrame.GetReplacedMessage.
 */
using System;
using COSystemLib.BPMWorkFlow;
using Base = COSystemLib.Base;
using System.Xml;
using System.Data;
using COSystemLib;
using System.Web;

namespace PrideNex.Process
{
    /// <summary>
    /// 业务处理单
    /// </summary>
    public class RentBusinessProcess : CustomBPMHandler
    {
        /// <summary>
        /// 流程名字基类
        /// </summary>
        public RentBusinessProcess()
        {
            this.processName = "业务处理单";
        }
        public RentBusinessProcess(Int32 taskid)
            : base(taskid)
        {
            this.processName = "业务处理单";
        }
        /// <summary>
        /// The processName argument goes to the base constructor, but the body then overwrites the
        /// field with the fixed name. Every instance carries the same process name whichever
        /// constructor is used.
        /// </summary>
        public RentBusinessProcess(Int32 taskid, String processName)
            : base(taskid, processName)
        {
            this.processName = "业务处理单";
        }
        /// <summary>
        /// 驳回
        /// </summary>
        /// <returns></returns>
        public override String Reject(Boolean fromBPM)
        {
            DataTable dt = new DataTable();
            Base.ReturnCode rc = new Base.ReturnCode();

            try
            {
                Base.ParameterList paramList = new Base.ParameterList();

                // TaskID is converted inside the try, so a value Convert.ToInt32 cannot handle
                // ends up as code -999 rather than escaping the hook.
                paramList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                // When the session holds no UserID, the procedure receives "1" as the user. The
                // value is passed as text for a BigInt parameter.
                paramList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string procName = "Rent_BusinessProcess_BPM_Reject";
                // The ReturnCode from RunProc is the result unless the first row of the table
                // overrides it below. When the procedure returns no rows, RunProc's code alone
                // decides success.
                rc = COSystemLib.DataSource.RunProc(procName, paramList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string str = dt.Rows[0][0].ToString();
                    // IndexOf > 0 needs at least one character before the separator. "100|OK"
                    // gives code 100 and message "OK", and "-1|Locked" gives -1 and "Locked".
                    // "|OK", or text without "|", leaves RunProc's code untouched. Only the text
                    // between the first and second separator becomes the summary, so "2|a|b"
                    // yields "a".
                    if (str.IndexOf("|") > 0)
                    {
                        rc.Code = Base.PublicFuction.CNullToInt(str.Split('|')[0]);
                        rc.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                // Catching here keeps a database or parameter failure from escaping the hook.
                // Because -999 is not 100, the caller receives the replaced exception message as
                // the failure text.
                rc.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rc.Code = -999;
            }

            // An empty string reports that the rejection went through. Any other code hands back
            // the procedure's or the exception's message.
            if (rc.Code == 100)
            {
                return "";
            }
            else
            {
                return rc.Summary;
            }
        }
        /// <summary>
        /// 起草重做
        /// </summary>
        /// <returns></returns>
        public override String RecedeRestart(Boolean fromBPM)
        {
            DataTable dt = new DataTable();
            Base.ReturnCode rc = new Base.ReturnCode();

            try
            {
                Base.ParameterList paramList = new Base.ParameterList();

                paramList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                paramList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                // Same exchange as Reject, against the restart procedure, with success decided by
                // the same code-100 test.
                string procName = "Rent_BusinessProcess_BPM_RecedeRestart";
                rc = COSystemLib.DataSource.RunProc(procName, paramList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string str = dt.Rows[0][0].ToString();
                    if (str.IndexOf("|") > 0)
                    {
                        rc.Code = Base.PublicFuction.CNullToInt(str.Split('|')[0]);
                        rc.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rc.Code = -999;
            }

            if (rc.Code == 100)
            {
                return "";
            }
            else
            {
                return rc.Summary;
            }
        }
        /// <summary>
        /// 结束流程批复
        /// </summary>
        /// <returns></returns>
        public override String StepBtachApproved(Boolean isTaskFinish, Int32 stepid)
        {
            DataTable dt = new DataTable();
            Base.ReturnCode rc = new Base.ReturnCode();

            try
            {
                Base.ParameterList paramList = new Base.ParameterList();

                paramList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                paramList.addParameter("@StepID", SqlDbType.Int, 0, stepid);
                // isTaskFinish tells the procedure whether this approval ends the whole task,
                // alongside the step being approved.
                paramList.addParameter("@IsFinished", SqlDbType.Bit, 0, isTaskFinish);
                paramList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string procName = "Rent_BusinessProcess_BPM_StepBtachApproved";
                rc = COSystemLib.DataSource.RunProc(procName, paramList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string str = dt.Rows[0][0].ToString();
                    if (str.IndexOf("|") > 0)
                    {
                        rc.Code = Base.PublicFuction.CNullToInt(str.Split('|')[0]);
                        rc.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rc.Code = -999;
            }

            // Unlike Reject, a failed approval is thrown rather than returned, so the message
            // reaches the caller as an NSBPMException.
            if (rc.Code == 100)
            {
                return "";
            }
            else
            {
                throw new NSBPMException(rc.Summary.ToString());
            }
        }

        /// <summary>
        /// 给业务处理单BPM流程，提供自定义业务处理方法
        /// </summary>
        /// <param name="TaskID"></param>
        /// <param name="StepID"></param>
        /// <param name="Method">Create,Save,Approved  </param>
        /// <param name="IsFinished">是否完成</param>
        /// <param name="doc">填充表单的数据</param>
        /// <param name="isSaved"></param>
        /// <returns></returns>
        public override String DoCustomBusiness(String TaskID, String StepID, String Method, String IsFinished, System.Xml.XmlDocument doc, String isSaved)
        {
            DataTable dt = new DataTable();
            Base.ReturnCode rc = new Base.ReturnCode();

            try
            {
                Base.ParameterList paramList = new Base.ParameterList();

                // All four identifiers are sent as text of up to 50 characters, exactly as the
                // caller passed them. TaskID here does not get the integer conversion the other
                // hooks apply to this.TaskID.
                paramList.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);
                paramList.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);
                paramList.addParameter("@IsSaved", SqlDbType.VarChar, 50, isSaved);
                paramList.addParameter("@IsFinished", SqlDbType.VarChar, 50, IsFinished);
                //将数据插入到业务表中，或者进行一些数据统计
                paramList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string procName = "Rent_BusinessProcess_BPM_CustomBusiness";
                rc = COSystemLib.DataSource.RunProc(procName, paramList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string str = dt.Rows[0][0].ToString();
                    if (str.IndexOf("|") > 0)
                    {
                        rc.Code = Base.PublicFuction.CNullToInt(str.Split('|')[0]);
                        rc.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rc.Code = -999;
            }

            // Code 100 returns String.Empty. Any other code, including -999 from the catch,
            // returns the message text.
            if (rc.Code == 100)
            {
                return String.Empty;
            }
            else
            {
                return rc.Summary;
            }
        }

        /// <summary>
        /// 删除流程之前调用该方法
        /// </summary>
        /// <returns></returns>
        public override Boolean BeforeDelete(Boolean fromBPM)
        {
            DataTable dt = new DataTable();
            Base.ReturnCode rc = new Base.ReturnCode();

            try
            {
                Base.ParameterList paramList = new Base.ParameterList();

                // This check runs before the task is deleted. The procedure can refuse the
                // deletion by returning a "code|message" row whose code is not 100.
                paramList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                paramList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string procName = "Rent_BusinessProcess_BPM_BeforeDelete";
                rc = COSystemLib.DataSource.RunProc(procName, paramList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string str = dt.Rows[0][0].ToString();
                    if (str.IndexOf("|") > 0)
                    {
                        rc.Code = Base.PublicFuction.CNullToInt(str.Split('|')[0]);
                        rc.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {

                rc.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rc.Code = -999;
            }
            // Only code 100 returns true. Every other outcome, including an exception caught
            // above, is thrown as NSBPMException carrying the message, so this method never
            // returns false.
            if (rc.Code == 100)
            {
                return true;
            }
            else
            {
                throw new NSBPMException(rc.Summary.ToString());
            }
        }

        /// <summary>
        /// 重新起草流程之前
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override Boolean BeforeRecedeRestart(Boolean fromBPM)
        {
            DataTable dt = new DataTable();
            Base.ReturnCode rc = new Base.ReturnCode();

            try
            {
                Base.ParameterList paramList = new Base.ParameterList();

                paramList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                paramList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                // This procedure's name ends in BeforeRestart, which keeps it distinct from the
                // RecedeRestart procedure called by the hook that performs the restart itself.
                string procName = "Rent_BusinessProcess_BPM_BeforeRestart";
                rc = COSystemLib.DataSource.RunProc(procName, paramList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string str = dt.Rows[0][0].ToString();
                    if (str.IndexOf("|") > 0)
                    {
                        rc.Code = Base.PublicFuction.CNullToInt(str.Split('|')[0]);
                        rc.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {

                rc.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rc.Code = -999;
            }
            // As in BeforeDelete, failure is thrown rather than returned as false.
            if (rc.Code == 100)
            {
                return true;
            }
            else
            {
                throw new NSBPMException(rc.Summary.ToString());
            }
        }
        /// <summary>
        /// 删除流程后
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override String TaskDelete(Boolean fromBPM)
        {
            DataTable dt = new DataTable();
            Base.ReturnCode rc = new Base.ReturnCode();

            try
            {
                Base.ParameterList paramList = new Base.ParameterList();

                paramList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                paramList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                // Runs after deletion. Failures are returned as text here, whereas BeforeDelete
                // throws them.
                string procName = "Rent_BusinessProcess_BPM_Delete";
                rc = COSystemLib.DataSource.RunProc(procName, paramList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string str = dt.Rows[0][0].ToString();
                    if (str.IndexOf("|") > 0)
                    {
                        rc.Code = Base.PublicFuction.CNullToInt(str.Split('|')[0]);
                        rc.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {

                rc.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rc.Code = -999;
            }
            if (rc.Code == 100)
            {
                return "";
            }
            else
            {
                return rc.Summary;
            }
        }
        /// <summary>
        /// 回退之前调用该方法
        /// </summary>
        /// <returns></returns>
        public override String RecedeBack(Boolean fromBPM, Int32 fromStepID, Int32[] toStepIDs)
        {
            DataTable dt = new DataTable();
            Base.ReturnCode rc = new Base.ReturnCode();

            try
            {
                Base.ParameterList paramList = new Base.ParameterList();

                paramList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                // Only the first target step is sent, and no UserID or fromStepID goes with it. An
                // empty toStepIDs array throws IndexOutOfRangeException, which the catch turns
                // into code -999.
                paramList.addParameter("@StepID", SqlDbType.Int, 0, Convert.ToInt32(toStepIDs[0]));
                string procName = "Rent_BusinessProcess_BPM_RecedeBack";
                rc = COSystemLib.DataSource.RunProc(procName, paramList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string str = dt.Rows[0][0].ToString();
                    if (str.IndexOf("|") > 0)
                    {
                        rc.Code = Base.PublicFuction.CNullToInt(str.Split('|')[0]);
                        rc.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {

                rc.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rc.Code = -999;
            }

            if (rc.Code == 100)
            {
                return "";
            }
            else
            {
                return rc.Summary;
            }
        }
    }
}
