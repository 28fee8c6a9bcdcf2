/*
 * Connects a contract signing approval workflow to the BPM engine by overriding the
 * CustomBPMHandler hooks for reject, delete, abort, continue, approve, custom business, recede,
 * jump and batch approval. Each hook calls stored procedures or updates Sales_Contract, keyed by
 * TaskID. Most hooks follow one pattern: run a procedure, read its first cell as "code|summary",
 * treat code 100 as success, and map any exception to code -999. Before* hooks return true or
 * throw NSBPMException so the engine can stop the action, while action hooks return "" on success
 * or a message. Moves into or out of the first node go through FirstSubmitValidate,
 * ProcessStartAgain and ProcessToFirstStep, and a successful approval can post the contract to a
 * bank interface through DoGhSend.
 */
using System;
using System.Linq;
using System.Web;
using System.Data.SqlClient;
using System.Xml;
using COSystemLib;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;
using System.Data;

namespace PrideNex.Process
{
    public class ContractApprove : CustomBPMHandler
    {
        /// <summary>
        /// 首节点名称
        /// </summary>
        private const string FIRST_NODENAME = "提交审核";

        /// <summary>
        /// The parameterless and task-ID constructors fix the process name; the same name is also
        /// hard-coded in the step lookup inside DoGhSend.
        /// </summary>
        public ContractApprove()
        {
            processName = "签约审批流程";
        }

        public ContractApprove(int taskid)
            : base(taskid)
        {
            processName = "签约审批流程";
        }

        /// <summary>
        /// Passes the caller's process name to the base unchanged instead of fixing it.
        /// </summary>
        public ContractApprove(int taskid, string processName)
            :base(taskid, processName)
        {

        }

        /// <summary>
        /// 退文前处理程序
        /// </summary>
        public override bool BeforeReject(bool fromBPM)
        {           
            // Before a reject, asks Sales_Contract_SubmitCheck, with IsSubmitCheck 4 and IsChek 1,
            // whether the contract may be rejected. It throws NSBPMException with the procedure's
            // or the exception's message unless the final code is 100.
            DataTable tab_ContractApprove = new DataTable();
            ReturnCode returnCode_ContractApprove = new ReturnCode();
            try
            {
                // Resolves the contract bound to this approval task; if several rows match, only
                // the first is used.
                string strSql_1 = "select ContractID from Sales_ContractApprove where TaskID = " + TaskID.ToString() + " ";
                DataSource.Query(strSql_1, null, tab_ContractApprove);
                
                string strContractID = "0";
                if (tab_ContractApprove != null && tab_ContractApprove.Rows.Count > 0)
                {
                    strContractID = tab_ContractApprove.Rows[0]["ContractID"].ToString();                       
                }
                else
                {
                    // This throw is caught by the catch below, so it turns into code -999 with a
                    // message from GetReplacedMessage, and the check at the end throws it again.
                    throw new NSBPMException("当前签约审批不存在");
                }

                COSystemLib.Base.ParameterList parameter = new COSystemLib.Base.ParameterList();
                parameter.addParameter("@ContractID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt(strContractID));
                parameter.addParameter("@IsSubmitCheck", SqlDbType.TinyInt, 0, 4);
                parameter.addParameter("@IsChek", SqlDbType.TinyInt, 0, 1);
                parameter.addParameter("@CheckOpinion", SqlDbType.VarChar, 1000, "");
                // Every user ID sent by this handler falls back to "1" when the session holds no
                // UserID.
                parameter.addParameter("@UserID", SqlDbType.BigInt, 0,
                    HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                // A fresh table keeps the ContractID lookup row apart from the procedure's result,
                // whose first cell is read below.
                tab_ContractApprove = new DataTable();
                returnCode_ContractApprove = DataSource.RunProc("Sales_Contract_SubmitCheck", parameter, tab_ContractApprove);

                string strTmp = "";
                // The procedure reports through its first cell as "code|summary". For example,
                // "100|OK" gives Code 100 and Summary "OK", and "100|a|b" gives Summary "a". With
                // no row, or with the pipe missing or at index 0, the ReturnCode from RunProc
                // itself is kept.
                if (tab_ContractApprove != null && tab_ContractApprove.Rows.Count > 0)
                {
                    strTmp = tab_ContractApprove.Rows[0][0].ToString();
                    if (strTmp.IndexOf("|") > 0)
                    {
                        returnCode_ContractApprove.Code = PublicFuction.CNullToInt(strTmp.Split('|')[0]);
                        returnCode_ContractApprove.Summary = strTmp.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, the missing-approval throw included, becomes code -999 with a
                // message from GetReplacedMessage.
                returnCode_ContractApprove.Summary = (new PublicFrame()).GetReplacedMessage(ex.Message);
                returnCode_ContractApprove.Code = -999;
            }

            // Only code 100 lets the reject go ahead; any other code, -999 included, is thrown to
            // the engine.
            if (returnCode_ContractApprove.Code == 100)
            {
                return true;
            }
            else
            {
                throw new NSBPMException(returnCode_ContractApprove.Summary.ToString());
            }
        }

        /// <summary>
        /// 退文
        /// </summary>
        public override string Reject(bool fromBPM)
        {
            // Makes the same SubmitCheck call as BeforeReject, but with IsChek 0 and a fixed
            // rejection opinion. It reports failure by returning the message instead of throwing.
            DataTable tab_ContractApprove = new DataTable();
            ReturnCode returnCode_ContractApprove = new ReturnCode();
            try
            {
                string strSql_1 = "select ContractID from Sales_ContractApprove where TaskID = " + TaskID.ToString() + " ";
                DataSource.Query(strSql_1, null, tab_ContractApprove);

                string strContractID = "0";
                if (tab_ContractApprove != null && tab_ContractApprove.Rows.Count > 0)
                {
                    strContractID = tab_ContractApprove.Rows[0]["ContractID"].ToString();
                }
                else
                {
                    // A missing approval row returns a message at once, so it skips the -999
                    // mapping.
                    return "当前签约审批不存在";
                }

                COSystemLib.Base.ParameterList parameter = new COSystemLib.Base.ParameterList();
                parameter.addParameter("@ContractID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt(strContractID));
                parameter.addParameter("@IsSubmitCheck", SqlDbType.TinyInt, 0, 4);
                parameter.addParameter("@IsChek", SqlDbType.TinyInt, 0, 0);
                parameter.addParameter("@CheckOpinion", SqlDbType.VarChar, 1000, "签约审批流程被拒绝");
                parameter.addParameter("@UserID", SqlDbType.BigInt, 0,
                    HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                tab_ContractApprove = new DataTable();
                returnCode_ContractApprove = DataSource.RunProc("Sales_Contract_SubmitCheck", parameter, tab_ContractApprove);

                string strTmp = "";
                if (tab_ContractApprove != null && tab_ContractApprove.Rows.Count > 0)
                {
                    strTmp = tab_ContractApprove.Rows[0][0].ToString();
                    if (strTmp.IndexOf("|") > 0)
                    {
                        returnCode_ContractApprove.Code = PublicFuction.CNullToInt(strTmp.Split('|')[0]);
                        returnCode_ContractApprove.Summary = strTmp.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                returnCode_ContractApprove.Summary = (new PublicFrame()).GetReplacedMessage(ex.Message);
                returnCode_ContractApprove.Code = -999;
            }

            if (returnCode_ContractApprove.Code == 100)
            {
                return "";
            }
            else
            {
                return returnCode_ContractApprove.Summary;
            }
        }

        /// <summary>
        /// 回文重启
        /// </summary>
        public override string RecedeRestart(bool fromBPM)
        {
            // Restart after a recede resets the contract to the first-node state.
            return ProcessToFirstStep();
        }

        /// <summary>
        /// 删除前程序
        /// </summary>
        public override bool BeforeDelete(bool fromBPM)
        {
            // Runs Sales_ContractApprove_BPM_BeforeDelete for the task and throws NSBPMException
            // with the summary unless the code is 100.
            DataTable tab_ContractApprove = new DataTable();
            ReturnCode returnCode_ContractApprove = new ReturnCode();
            try
            {
                COSystemLib.Base.ParameterList parameter = new COSystemLib.Base.ParameterList();
                parameter.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                parameter.addParameter("@UserID", SqlDbType.BigInt, 0,
                    HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string strSP = "Sales_ContractApprove_BPM_BeforeDelete";
                returnCode_ContractApprove = DataSource.RunProc(strSP, parameter, tab_ContractApprove);

                // Uses the same first-cell "code|summary" parsing as BeforeReject.
                if (tab_ContractApprove != null && tab_ContractApprove.Rows.Count > 0)
                {
                    string strTmp = tab_ContractApprove.Rows[0][0].ToString();
                    if (strTmp.IndexOf("|") > 0)
                    {
                        returnCode_ContractApprove.Code = PublicFuction.CNullToInt(strTmp.Split('|')[0]);
                        returnCode_ContractApprove.Summary = strTmp.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                returnCode_ContractApprove.Summary = (new PublicFrame()).GetReplacedMessage(ex.Message);
                returnCode_ContractApprove.Code = -999;
            }

            if (returnCode_ContractApprove.Code == 100)
            {
                return true;
            }
            else
            {
                throw new NSBPMException(returnCode_ContractApprove.Summary.ToString());
            }
        }

        /// <summary>
        /// 删除
        /// </summary>
        public override string TaskDelete(bool fromBPM)
        {
            // Runs Sales_ContractApprove_BPM_Delete and returns "" on code 100, otherwise the
            // summary.
            DataTable tab_ContractApprove = new DataTable();
            ReturnCode returnCode_ContractApprove = new ReturnCode();
            try
            {
                COSystemLib.Base.ParameterList parameter = new COSystemLib.Base.ParameterList();
                parameter.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                parameter.addParameter("@UserID", SqlDbType.BigInt, 0,
                    HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string strSP = "Sales_ContractApprove_BPM_Delete";
                returnCode_ContractApprove = DataSource.RunProc(strSP, parameter, tab_ContractApprove);

                if (tab_ContractApprove != null && tab_ContractApprove.Rows.Count > 0)
                {
                    string strTmp = tab_ContractApprove.Rows[0][0].ToString();
                    if (strTmp.IndexOf("|") > 0)
                    {
                        returnCode_ContractApprove.Code = PublicFuction.CNullToInt(strTmp.Split('|')[0]);
                        returnCode_ContractApprove.Summary = strTmp.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                returnCode_ContractApprove.Summary = (new PublicFrame()).GetReplacedMessage(ex.Message);
                returnCode_ContractApprove.Code = -999;
            }

            if (returnCode_ContractApprove.Code == 100)
            {
                return "";
            }
            else
            {
                return returnCode_ContractApprove.Summary;
            }
        }

        /// <summary>
        /// 撤销前程序
        /// </summary>
        public override bool BeforeAbort(bool fromBPM)
        {
            // Reuses the before-delete procedure, so abort and delete are checked by the same
            // rules.
            DataTable tab_ContractApprove = new DataTable();
            ReturnCode returnCode_ContractApprove = new ReturnCode();
            try
            {
                COSystemLib.Base.ParameterList parameter = new COSystemLib.Base.ParameterList();
                parameter.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                parameter.addParameter("@UserID", SqlDbType.BigInt, 0,
                    HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string strSP = "Sales_ContractApprove_BPM_BeforeDelete";
                returnCode_ContractApprove = DataSource.RunProc(strSP, parameter, tab_ContractApprove);

                if (tab_ContractApprove != null && tab_ContractApprove.Rows.Count > 0)
                {
                    string strTmp = tab_ContractApprove.Rows[0][0].ToString();
                    if (strTmp.IndexOf("|") > 0)
                    {
                        returnCode_ContractApprove.Code = PublicFuction.CNullToInt(strTmp.Split('|')[0]);
                        returnCode_ContractApprove.Summary = strTmp.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                returnCode_ContractApprove.Summary = (new PublicFrame()).GetReplacedMessage(ex.Message);
                returnCode_ContractApprove.Code = -999;
            }

            if (returnCode_ContractApprove.Code == 100)
            {
                return true;
            }
            else
            {
                throw new NSBPMException(returnCode_ContractApprove.Summary.ToString());
            }
        }

        /// <summary>
        /// 撤销
        /// </summary>
        public override string Abort(bool fromBPM)
        {
            // Runs the same delete procedure as TaskDelete, so an aborted task gets the same data
            // changes as a deleted one.
            DataTable tab_ContractApprove = new DataTable();
            ReturnCode returnCode_ContractApprove = new ReturnCode();
            try
            {
                COSystemLib.Base.ParameterList parameter = new COSystemLib.Base.ParameterList();
                parameter.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                parameter.addParameter("@UserID", SqlDbType.BigInt, 0,
                    HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string strSP = "Sales_ContractApprove_BPM_Delete";
                returnCode_ContractApprove = DataSource.RunProc(strSP, parameter, tab_ContractApprove);

                if (tab_ContractApprove != null && tab_ContractApprove.Rows.Count > 0)
                {
                    string strTmp = tab_ContractApprove.Rows[0][0].ToString();
                    if (strTmp.IndexOf("|") > 0)
                    {
                        returnCode_ContractApprove.Code = PublicFuction.CNullToInt(strTmp.Split('|')[0]);
                        returnCode_ContractApprove.Summary = strTmp.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                returnCode_ContractApprove.Summary = (new PublicFrame()).GetReplacedMessage(ex.Message);
                returnCode_ContractApprove.Code = -999;
            }

            if (returnCode_ContractApprove.Code == 100)
            {
                return "";
            }
            else
            {
                return returnCode_ContractApprove.Summary;
            }
        }

        /// <summary>
        /// 恢复前程序
        /// </summary>
        /// <returns></returns>
        public override bool BeforeContinue(bool fromBPM)
        {
            // Always refuses to continue a task by throwing NSBPMException; no data is touched.
            throw new NSBPMException("流程对应的业务已删除或已撤销");
        }

        /// <summary>
        /// 操作完成调用方法
        /// </summary>
        public override string Approved()
        {
            // Runs Sales_ContractApprove_BPM_Approved. Only when its parsed first cell reports 100
            // does it send the contract through DoGhSend by task ID (type 2).
            DataTable tab_ContractApprove = new DataTable();
            ReturnCode returnCode_ContractApprove = new ReturnCode();
            try
            {
                COSystemLib.Base.ParameterList parameter = new COSystemLib.Base.ParameterList();
                parameter.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                parameter.addParameter("@UserID", SqlDbType.BigInt, 0,
                    HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string strSP = "Sales_ContractApprove_BPM_Approved";
                returnCode_ContractApprove = DataSource.RunProc(strSP, parameter, tab_ContractApprove);

                if (tab_ContractApprove != null && tab_ContractApprove.Rows.Count > 0)
                {
                    string strTmp = tab_ContractApprove.Rows[0][0].ToString();
                    if (strTmp.IndexOf("|") > 0)
                    {
                        returnCode_ContractApprove.Code = PublicFuction.CNullToInt(strTmp.Split('|')[0]);
                        returnCode_ContractApprove.Summary = strTmp.Split('|')[1];

                        // The send sits inside the parse branch, so a 100 that comes only from
                        // RunProc's own ReturnCode, with no pipe in the first cell, does not
                        // trigger it. DoGhSend catches its own errors, so it cannot change the
                        // result returned here.
                        if (returnCode_ContractApprove.Code == 100)
                        {
                            DoGhSend(TaskID.ToString(),2);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                returnCode_ContractApprove.Summary = (new PublicFrame()).GetReplacedMessage(ex.Message);
                returnCode_ContractApprove.Code = -999;
            }

            if (returnCode_ContractApprove.Code == 100)
            {
                return "";
            }
            else
            {
                return returnCode_ContractApprove.Summary;
            }
        }

        /// <summary>
        /// Runs after a step action: passes the engine's TaskID, StepID, IsSaved and IsFinished
        /// strings to Sales_ContractApprove_BPM_CustomBusiness; Method and doc are not used.
        /// </summary>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            DataTable tab_ContractApprove = new DataTable();
            ReturnCode returnCode_ContractApprove = new ReturnCode();
            try
            {
                COSystemLib.Base.ParameterList parameter = new COSystemLib.Base.ParameterList();
                // These values are sent as text of up to 50 characters, unlike the int task ID in
                // the other procedures. TaskID here is the method parameter, which hides the
                // inherited property.
                parameter.addParameter("@TaskID", System.Data.SqlDbType.VarChar, 50, TaskID);
                parameter.addParameter("@StepID", System.Data.SqlDbType.VarChar, 50, StepID);
                parameter.addParameter("@IsSaved", System.Data.SqlDbType.VarChar, 50, isSaved);
                parameter.addParameter("@IsFinished", System.Data.SqlDbType.VarChar, 50, IsFinished);
                parameter.addParameter("@UserID", SqlDbType.BigInt, 0,
                    HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string strSP = "Sales_ContractApprove_BPM_CustomBusiness";
                returnCode_ContractApprove = DataSource.RunProc(strSP, parameter, tab_ContractApprove);
                if (tab_ContractApprove != null && tab_ContractApprove.Rows.Count > 0)
                {
                    string strTmp = tab_ContractApprove.Rows[0][0].ToString();
                    if (strTmp.IndexOf("|") > 0)
                    {
                        returnCode_ContractApprove.Code = PublicFuction.CNullToInt(strTmp.Split('|')[0]);
                        returnCode_ContractApprove.Summary = strTmp.Split('|')[1];

                        // When the step is finished and the procedure reports 100, DoGhSend gets
                        // the step ID with type 1, so it must first map the step to its task.
                        if (IsFinished == "1" && returnCode_ContractApprove.Code == 100)
                        {
                            DoGhSend(StepID,1);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                returnCode_ContractApprove.Summary = (new PublicFrame()).GetReplacedMessage(ex.Message);
                returnCode_ContractApprove.Code = -999;
            }

            if (returnCode_ContractApprove.Code == 100)
            {
                return "";
            }
            else
            {
                return returnCode_ContractApprove.Summary;
            }

        }

        /// <summary>
        /// 回退前的处理
        /// </summary>
        /// <param name="fromStepID"></param>
        /// <param name="toStepIDs"></param>
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            // Leaving the first node for targets that do not include it requires
            // FirstSubmitValidate to return a code of zero or more. A negative code throws
            // NSBPMException with its summary; every other recede passes without validation.
            bool flag = true;
            string[] toStepNames = GetStepNames(toStepIDs);
            string fromStepName = GetStepName(fromStepID);
            if (FIRST_NODENAME.Equals(fromStepName))
            {
                if (Array.IndexOf(toStepNames, FIRST_NODENAME) == -1)
                {
                    ReturnCode returnCode = FirstSubmitValidate();
                    if (returnCode.Code < 0)
                    {
                        flag = false;
                        throw new NSBPMException(returnCode.Summary);
                    }
                }
            }
            return flag;
        }

        /// <summary>
        /// 回文处理
        /// </summary>
        /// <param name="fromStepID"></param>
        /// <param name="toStepIDs"></param>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            // Keeps Sales_Contract in step with a recede. Leaving the first node for other steps
            // sets IsSubmitCheck 1 through ProcessStartAgain, and going from any other node to
            // targets that include the first node resets it through ProcessToFirstStep. Any other
            // move returns "" without touching data.
            string[] toStepNames = GetStepNames(toStepIDs);
            string message = "";
            string fromStepName = GetStepName(fromStepID);
            if (FIRST_NODENAME.Equals(fromStepName))
            {
                if (Array.IndexOf(toStepNames, FIRST_NODENAME) == -1)
                {
                    message = ProcessStartAgain();
                }
            }
            else
            {
                if (Array.IndexOf(toStepNames, FIRST_NODENAME) > -1)
                {
                    message = ProcessToFirstStep();
                }
            }
            return message;
        }

        /// <summary>
        /// 取回重启
        /// </summary>
        public override string PickBackRestart(bool fromBPM)
        {
            // Restart after a pick-back has the same effect as RecedeRestart.
            return ProcessToFirstStep();
        }

        /// <summary>
        /// 干预前的处理
        /// </summary>
        /// <param name="toStepName"></param>
        public override bool BeforeJump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            // If any source step is the first node and the target is not, FirstSubmitValidate must
            // return a non-negative code, or NSBPMException is thrown.
            string[] fromStepNames = GetStepNames(fromStepIds);
            bool isValid = true;
            if (Array.IndexOf(fromStepNames, FIRST_NODENAME) > -1)
            {
                if (!FIRST_NODENAME.Equals(toStepName))
                {
                    ReturnCode returnCode = FirstSubmitValidate();
                    if (returnCode.Code < 0)
                    {
                        isValid = false;
                        throw new NSBPMException(returnCode.Summary);
                    }
                }
            }
            return isValid;
        }

        /// <summary>
        /// 干预
        /// </summary>
        /// <param name="toStepName"></param>
        public override string Jump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            // Mirrors RecedeBack for jumps, except that the first-node test is on the source list
            // and the target is one name. Leaving the first node calls ProcessStartAgain; arriving
            // at it from elsewhere calls ProcessToFirstStep.
            string[] fromStepNames = GetStepNames(fromStepIds);
            string message = "";
            if (Array.IndexOf(fromStepNames, FIRST_NODENAME) > -1)
            {
                if (!FIRST_NODENAME.Equals(toStepName))
                {
                    message = ProcessStartAgain();
                }
            }
            else
            {
                if (FIRST_NODENAME.Equals(toStepName))
                {
                    message = ProcessToFirstStep();
                }
            }
            return message;
        }

        /// <summary>
        /// 批量处理前的处理
        /// </summary>
        /// <param name="isBatchApproved"></param>
        /// <param name="Method"></param>
        /// <param name="doc"></param>
        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            // Validation runs only for batch approval, and only when Method is "Post" or the
            // current StepName is the first node; single approvals always pass here.
            bool isValid = true;
            if ("Post".Equals(Method) || FIRST_NODENAME.Equals(StepName))
            {
                if (isBatchApproved)
                {
                    ReturnCode returnCode = FirstSubmitValidate();
                    if (returnCode.Code < 0)
                    {
                        isValid = false;
                        throw new NSBPMException(returnCode.Summary);
                    }
                }
            }
            return isValid;
        }

        /// <summary>
        /// 批量处理
        /// </summary>
        /// <param name="stepid"></param>
        public override string StepApproved(int stepid)
        {
            // After a batch approval of the first node, the contract goes back to IsSubmitCheck 1
            // through ProcessStartAgain; other steps need nothing. The name is looked up through
            // BPMUtility rather than the inherited GetStepName.
            string stepName = BPMUtility.GetStepName(stepid);
            if (stepName.Equals(FIRST_NODENAME))
            {
                return ProcessStartAgain();
            }
            return "";
        }

        /// <summary>
        /// 以首节点状态再次开始流程
        /// </summary>
        /// <returns></returns>
        private string ProcessStartAgain()
        {
            // Sets IsSubmitCheck to 1 on the contract linked to this task. Returns "" on code 100,
            // otherwise the ReturnCode's Message, or the raw exception message without
            // GetReplacedMessage.
            ReturnCode returnCode = new ReturnCode();
            try
            {
                // The ContractApproveTaskID > 0 condition means a task ID of 0 matches no
                // contract, even those with no approval task linked.
                string sqlstr = "update Sales_Contract set IsSubmitCheck = 1 where ContractApproveTaskID = " + TaskID.ToString()
                + " and ContractApproveTaskID > 0 ";
                returnCode = DataSource.Execute(sqlstr, null);
                if (returnCode.Code != 100)
                {
                    return returnCode.Message;
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return "";
        }

        /// <summary>
        /// 重置为首节点状态
        /// </summary>
        /// <returns></returns>
        private string ProcessToFirstStep()
        {
            // Resets the linked contract to first-node state: IsSubmitCheck 3, an empty
            // CheckOpinion, CheckDate from the database server clock and CheckUserID from the
            // session. Errors are reported the same way as in ProcessStartAgain.
            ReturnCode returnCode = new ReturnCode();
            try
            {
                // The check user is bound as a parameter, while the task ID is written into the
                // SQL text with the same > 0 condition as ProcessStartAgain.
                string sqlstr = "update Sales_Contract set CheckDate = GETDATE(),IsSubmitCheck = 3,CheckOpinion='' \r\n"
                    + ",CheckUserID = @CheckUserID"
                    + " \r\n where ContractApproveTaskID = " + TaskID.ToString()
                    + " and ContractApproveTaskID > 0 ";
                COSystemLib.Base.ParameterList parameter = new COSystemLib.Base.ParameterList();
                parameter.addParameter("@CheckUserID", SqlDbType.BigInt, 0,
                    HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                returnCode = DataSource.Execute(sqlstr, parameter);
                if (returnCode.Code != 100)
                {
                    return returnCode.Message;
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return "";
        }

        /// <summary>
        /// 检查首节点提交时的验证
        /// </summary>
        /// <returns>返回验证结果</returns>
        public ReturnCode FirstSubmitValidate()
        {
            // Asks Sales_Contract_SubmitCheck, with IsSubmitCheck 1 and IsChek 1, whether the
            // first-node submission is valid, and returns the ReturnCode instead of throwing.
            // Callers treat any negative code as failure, including -999 from an exception.
            ReturnCode returnCode_ContractApprove = new ReturnCode();
            DataTable tab_ContractApprove = new DataTable();
            try
            {
                string sql = "select ContractID from Sales_ContractApprove where TaskID = " + TaskID.ToString() + " ";
                DataSource.Query(sql, null, tab_ContractApprove);

                string strContractID = "0";
                // Unlike BeforeReject, a missing approval row is no error here: the contract ID
                // stays "0" and is passed to the procedure as 0.
                if (tab_ContractApprove != null && tab_ContractApprove.Rows.Count > 0)
                {
                    strContractID = tab_ContractApprove.Rows[0]["ContractID"].ToString();
                }

                COSystemLib.Base.ParameterList parameter = new COSystemLib.Base.ParameterList();
                parameter.addParameter("@ContractID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt(strContractID));
                parameter.addParameter("@IsSubmitCheck", SqlDbType.TinyInt, 0, 1);
                parameter.addParameter("@IsChek", SqlDbType.TinyInt, 0, 1);
                parameter.addParameter("@CheckOpinion", SqlDbType.VarChar, 1000, "");
                parameter.addParameter("@UserID", SqlDbType.BigInt, 0,
                    HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                tab_ContractApprove = new DataTable();
                returnCode_ContractApprove = DataSource.RunProc("Sales_Contract_SubmitCheck", parameter, tab_ContractApprove);

                string strTmp = "";
                if (tab_ContractApprove != null && tab_ContractApprove.Rows.Count > 0)
                {
                    strTmp = tab_ContractApprove.Rows[0][0].ToString();
                    if (strTmp.IndexOf("|") > 0)
                    {
                        returnCode_ContractApprove.Code = PublicFuction.CNullToInt(strTmp.Split('|')[0]);
                        returnCode_ContractApprove.Summary = strTmp.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                returnCode_ContractApprove.Summary = (new PublicFrame()).GetReplacedMessage(ex.Message);
                returnCode_ContractApprove.Code = -999;
            }

            return returnCode_ContractApprove;
        }

        #region 银行接口相关

        /// <summary>
        /// Posts the contract to the bank interface when its IsGhMortgage flag is "1". Type 2 takes
        /// a task ID; type 1 takes a step ID and first maps it to its task; for any other type the
        /// query text stays empty. Every exception is caught and dropped, so no caller's result
        /// depends on it.
        /// </summary>
        public void DoGhSend(string StepOrTaskID,int type)
        {
            DataTable tab_ContractApprove = new DataTable();
            try
            {
                string sqlStr = "";

                if (type == 2)
                {
                    sqlStr = @"select a.ContractID,b.IsGhMortgage from Sales_ContractApprove a with(nolock)
                    inner join Sales_Contract b with(nolock) on b.ID = a.ContractID
                    where a.TaskID = @StepOrTaskID ";
                }
                else if (type == 1)
                {
                    // The step table lives in the BPM database named by BPMDBSetting.DBName and is
                    // filtered to this process name. A step ID from another process leaves
                    // @intTaskID null, so the join returns no row.
                    sqlStr = @"declare @intTaskID int
                    select @intTaskID = TaskID from " + BPMDBSetting.DBName + "..BPMInstProcSteps with(nolock) where StepID = @StepOrTaskID and ProcessName = '签约审批流程' " + @"
                    select a.ContractID,b.IsGhMortgage from Sales_ContractApprove a with(nolock)
                    inner join Sales_Contract b with(nolock) on b.ID = a.ContractID
                    where a.TaskID = @intTaskID ";
                }

                COSystemLib.Base.ParameterList parameter = new COSystemLib.Base.ParameterList();
                // One BigInt parameter serves both queries, whichever ID it carries.
                parameter.addParameter("@StepOrTaskID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(StepOrTaskID));
                
                DataSource.Query(sqlStr, parameter, tab_ContractApprove);

                string strContractID = "0";
                // Only the first row is used; with no row, nothing is sent.
                if (tab_ContractApprove != null && tab_ContractApprove.Rows.Count > 0)
                {
                    strContractID = tab_ContractApprove.Rows[0]["ContractID"].ToString();
                    string strIsGhMortgage = tab_ContractApprove.Rows[0]["IsGhMortgage"].ToString();
                    if (strIsGhMortgage == "1")
                    {
                        ObteLix.Sales.ICBCInterface ginterface = new ObteLix.Sales.ICBCInterface();
                        ginterface.PostContract(strContractID);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion
    }
}
