/*
 * Routes each workflow action of a salary-total task to the single stored procedure
 * HR_BPM_SalaryTotalAction. Most overrides name the action through @ActionName; XML2Business sends
 * none. Each override fills a Hashtable with the task ID, the action and any step or status
 * values, then passes it to GOBPM. GOBPM adds the current user, runs the procedure and reduces its
 * result to true or false. Callers handle a false result in different ways: Continue and Approved
 * throw NSBPMException, BeforeContinue and BeforeDelete return the Boolean, and TaskDelete and
 * DoCustomBusiness turn it into a message string.
 */
using System;
using System.Collections;
using System.Data;
using System.Xml;
using COSystemLib;
using COSystemLib.Ado;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;

namespace PrideNex.Process
{
    /// <summary>
    /// 工资单计算过程
    /// </summary>
    public class SalaryTotalAction : CustomBPMHandler
    {
        /// <summary>
        /// The parameterless and task-ID constructors set processName to an empty string; the
        /// two-argument constructor leaves it to the base class.
        /// </summary>
        public SalaryTotalAction()
        {
            processName = "";
        }
        public SalaryTotalAction(int taskid)
            : base(taskid)
        {
            this.TaskID = taskid;
            processName = "";
        }
        public SalaryTotalAction(int taskid, string processName)
            : base(taskid, processName)
        {
        }

        /// <summary>
        /// 业务化驳回方法
        /// </summary>
        /// <returns></returns>
        public override string Reject(bool fromBPM)
        {
            Hashtable htParam = new Hashtable();
            htParam.Add("@TaskID", this.TaskID);
            htParam.Add("@ActionName", "Reject");
            // The action name is what tells the shared procedure which branch to run; the method
            // returns an empty string whichever Boolean GOBPM gives.
            GOBPM(htParam);
            return string.Empty;
        }

        /// <summary>
        /// 业务化撤回方法
        /// </summary>
        /// <returns></returns>
        public override string RecedeRestart(bool fromBPM)
        {
            Hashtable htParam = new Hashtable();
            htParam.Add("@TaskID", this.TaskID);
            htParam.Add("@ActionName", "RecedeRestart");
            GOBPM(htParam);
            return string.Empty;
        }

        /// <summary>
        /// 业务化回退方法
        /// </summary>
        /// <param name="fromStepID"></param>
        /// <param name="toStepIDs"></param>
        /// <returns></returns>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            bool bln = true;
            // Each target step gets its own new Hashtable, because GOBPM adds @UserID to the table
            // it receives and a reused table would already hold that key and @StepID. Once a call
            // returns false, bln stays false and later steps are not sent: for targets {4, 7, 9},
            // a failure on 7 means 9 is never called. An empty array sends nothing and still
            // returns an empty string.
            for (int i = 0, s = toStepIDs.Length; i < s; i++)
            {
                Hashtable htParam = new Hashtable();
                htParam.Add("@TaskID", this.TaskID);
                htParam.Add("@FromStepID", fromStepID);
                htParam.Add("@StepID", toStepIDs[i]);
                htParam.Add("@ActionName", "RecedeBack");
                bln = bln ? GOBPM(htParam) : bln;
            }
            return string.Empty;
        }

        /// <summary>
        /// 业务化作废方法
        /// </summary>
        /// <returns></returns>
        public override string Abort(bool fromBPM)
        {
            Hashtable htParam = new Hashtable();
            htParam.Add("@TaskID", this.TaskID);
            htParam.Add("@ActionName", "Abort");
            GOBPM(htParam);
            return string.Empty;
        }

        /// <summary>
        /// 业务化挂起方法
        /// </summary>
        /// <returns></returns>
        public override string PickBackRestart(bool fromBPM)
        {
            Hashtable htParam = new Hashtable();
            htParam.Add("@TaskID", this.TaskID);
            htParam.Add("@ActionName", "PickBackRestart");
            GOBPM(htParam);
            return string.Empty;
        }
        /// <summary>
        /// 业务化恢复方法
        /// </summary>
        /// <returns></returns>
        public override string Continue(bool fromBPM)
        {
            Hashtable htParam = new Hashtable();
            htParam.Add("@TaskID", this.TaskID);
            htParam.Add("@ActionName", "Continue");
            ReturnCode rc = new ReturnCode();
            bool bln = GOBPM(htParam);
            // A false result is turned into code -99 with a fixed message, which the check below
            // raises as an NSBPMException.
            if (!bln)
            {
                rc.Code = -99;
                rc.Summary = "不能进行恢复操作！";
            }


            if (rc.Code < 0)
                throw new NSBPMException(rc.Summary.ToString());
            return string.Empty;
        }
        /// <summary>
        /// 恢复前的方法
        /// </summary>
        /// <returns></returns>
        public override bool BeforeContinue(bool fromBPM)
        {
            Hashtable htParam = new Hashtable();
            htParam.Add("@TaskID", this.TaskID);
            htParam.Add("@ActionName", "BeforeContinue");
            // The procedure's verdict is returned as is, so a negative code from it makes this
            // pre-check false.
            return GOBPM(htParam);
        }


        /// <summary>
        /// 业务化通用调用方法
        /// </summary>
        /// <param name="ht"></param>
        /// <returns></returns>
        public bool GOBPM(Hashtable ht)
        {
            // A missing @UserID is filled from SystemUsers.UserID; a value of 0 or less means no
            // operator could be read, and the call stops with an exception before any database
            // work.
            if (ht["@UserID"] == null)
            {
                if (SystemUsers.UserID > 0)
                {
                    ht.Add("@UserID", SystemUsers.UserID);
                }
                else
                {
                    throw new NSBPMException("读取不到当前操作员信息，可能登录时间过长，请刷新后重试！");
                }
            }

            // TaskDelete sends no @TaskID and relies on this default, while XML2Business supplies
            // its own TaskID string, which is then kept.
            if (ht["@TaskID"] == null)
                ht.Add("@TaskID", this.TaskID);

            ParameterList pl = PublicFunction.Hashtable2Pl(ht);
            DataTable dtResult = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                // The first cell of the first result row may carry "code|summary": for "-2|Locked"
                // the code becomes -2 and the summary "Locked". Only the text between the first
                // and second pipe becomes the summary, and a pipe at position 0 is not parsed
                // because the index must be above 0.
                rc = DataSource.RunProc("HR_BPM_SalaryTotalAction", pl, dtResult);
                if (dtResult != null && dtResult.Rows.Count > 0)
                {
                    string test = dtResult.Rows[0][0].ToString();

                    if (test.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(test.Split('|')[0]);
                        rc.Summary = test.Split('|')[1];
                    }

                    // Data2Code gets rc by reference after the pipe parsing, so anything it writes
                    // there replaces the parsed values.
                    PublicFunction.Data2Code(dtResult, ref rc);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the procedure call or the parsing becomes code -999 with the
                // message passed through GetReplacedMessage, so GOBPM returns false instead of
                // throwing.
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            // Only a negative code counts as failure; zero and positive codes give true, including
            // the code RunProc returned when no row overrides it.
            if (rc.Code < 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 审批通过后的处理
        /// </summary>
        /// <returns></returns>
        public override string Approved()
        {
            // Approved acts only when GetBPMInfo returns at least one row; with none it returns an
            // empty string without calling the procedure. The step comes from the first row's
            // StepID column and is sent as text together with status "1".
            DataTable dtInfo = new BPMUtility().GetBPMInfo(this.TaskID);
            if (dtInfo.Rows.Count > 0)
            {
                Hashtable ht = new Hashtable();
                ht.Add("@TaskID", this.TaskID);
                ht.Add("@StepID", dtInfo.Rows[0]["StepID"].ToString());
                ht.Add("@ActionName", "Approved");
                ht.Add("@Status", "1");

                if (!GOBPM(ht))
                {
                    throw new NSBPMException("不能进行审批操作！");
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// 执行之前的处理
        /// </summary>
        /// <returns></returns>
        public override bool BeforeDelete(bool fromBPM)
        {
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", this.TaskID);
            ht.Add("@ActionName", "BeforeDelete");

            return GOBPM(ht);
        }

        /// <summary>
        /// 删除前的一些验证
        /// 真正执行之后的处理，会导致回退操作不起作用
        /// </summary>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {
            Hashtable ht = new Hashtable();
            // No @TaskID is added here because GOBPM supplies this.TaskID; a false result becomes
            // a fixed message string rather than an exception.
            ht.Add("@ActionName", "Delete");
            if (!GOBPM(ht))
                return "业务已经执行不能进行本操作!";
            return string.Empty;
        }

        /// <summary>
        /// 取得、保存业务数据的回调方法。节点内有xform
        /// </summary>
        /// <param name="TaskID"></param>
        /// <param name="StepID"></param>
        /// <param name="Method"></param>
        /// <param name="IsFinished"></param>
        /// <param name="doc"></param>
        /// <param name="isSaved"></param>
        /// <returns></returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            // XML2Business returns bool.ToString(), so comparing with bool.FalseString matches
            // exactly a failed GOBPM call; any other outcome returns an empty string.
            if (XML2Business(doc, TaskID, StepID, IsFinished) == bool.FalseString)
                return "不能进行审批操作！";
            return "";
        }
        /// <summary>
        /// XML到业务化的处理
        /// </summary>
        /// <param name="doc"></param>
        /// <returns></returns>
        public string XML2Business(XmlDocument doc, string TaskID, string StepID, string IsFinished)
        {
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", TaskID);
            // A StepID that converts to 0 or less is left out, and no @ActionName is added, so the
            // procedure receives only the task, an optional step and the status.
            if (PublicFuction.CNullToInt(StepID) > 0)
                ht.Add("@StepID", StepID);
            ht.Add("@Status", IsFinished);

            return this.GOBPM(ht).ToString();
        }

    }
}
