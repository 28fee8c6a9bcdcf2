/*
 * Plugs the special-purchase-discount confirmation workflow into the BPM host by overriding its
 * lifecycle hooks. Form validation for coupon use runs locally against Sales_Coupons and
 * Sales_BPM_CouponsUseDetail. Every other hook runs a dedicated UserPoint_DiscountUseConfirm_BPM_*
 * stored procedure and reads the same "code|message" reply from the first cell of its first row,
 * where code 100 means success. The string hooks return an empty string on success and the message
 * otherwise. The Before* bool hooks return true on success and otherwise throw NSBPMException,
 * which halts the action. Recede-back and abort are always refused.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Xml;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using COSystemLib;
using COSystemLib.Ado;


namespace PrideNex.Process
{
    /// <summary>
    /// 购房特殊折扣使用确认流程
    /// </summary>
    public class DiscountUseConfirm : CustomBPMHandler
    {
        /// <summary>
        /// Sets the process name used by the base handler; with no task id this instance is not
        /// bound to a specific task.
        /// </summary>
        public DiscountUseConfirm()
        {
            processName = "购房特殊折扣使用确认流程";
        }

        /// <summary>
        /// Binds the handler to an existing task through the base constructor, so hooks that read
        /// TaskID work on that task.
        /// </summary>
        public DiscountUseConfirm(int taskid) : base(taskid)
        {
            processName = "购房特殊折扣使用确认流程";
        }

        /// <summary>
        /// Passes both the task id and the given process name to the base constructor.
        /// </summary>
        public DiscountUseConfirm(int taskid, string processName)
            : base(taskid, processName)
        {
            processName = "购房特殊折扣使用确认流程";
        }

        /// <summary>
        /// Rejection hook: lets the stored procedure undo or mark the task's business data and
        /// turns its reply into the host's empty-or-message result.
        /// </summary>
        public override string Reject(bool fromBPM)
        {
            DataTable dtResult = new DataTable();
            // Starts from a fresh ReturnCode, but RunProc replaces it. If the procedure returns no
            // row or no pipe, the result is whatever RunProc reported.
            ReturnCode rt = new ReturnCode();
            try
            {
                COSystemLib.Base.ParameterList ar = new COSystemLib.Base.ParameterList();
                ar.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                // When the session has no UserID, for example during a background or BPM-driven
                // call, the procedure receives user id 1.
                ar.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string proc = "UserPoint_DiscountUseConfirm_BPM_Reject";
                rt = DataSource.RunProc(proc, ar, dtResult);

                // The procedure reports its outcome as text such as "100|OK" in the first cell. It
                // is parsed into Code=100 and Summary="OK".
                if (dtResult != null && dtResult.Rows.Count > 0)
                {
                    string isreturn = dtResult.Rows[0][0].ToString();
                    // A pipe at position 0 or no pipe at all (IndexOf returns 0 or -1) leaves rt
                    // untouched. Only the text between the first and second pipe becomes the
                    // summary: "0|a|b" yields Summary "a".
                    if (isreturn.IndexOf("|") > 0)
                    {
                        rt.Code = PublicFuction.CNullToInt(isreturn.Split('|')[0]);
                        rt.Summary = isreturn.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                // Database or parsing errors are turned into code -999 with a host-formatted
                // message, so the caller sees a failure text instead of an exception.
                rt.Summary = (new COSystemLib.PublicFrame()).GetReplacedMessage(ex.Message);
                rt.Code = -999;
            }

            // Only code 100 counts as success. Any other code, including 0 or the -999 from the
            // catch, returns the summary as the failure message.
            if (rt.Code == 100)
            {
                return "";
            }
            else
            {
                return rt.Summary;
            }
        }

        /// <summary>
        /// 重启时的操作，全写在存储过程里
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string RecedeRestart(bool fromBPM)
        {
            // Same call-and-parse pattern as Reject, but against the recede-restart procedure. All
            // restart side effects live in that procedure.
            DataTable dtResult = new DataTable();
            ReturnCode rt = new ReturnCode();
            try
            {
                COSystemLib.Base.ParameterList ar = new COSystemLib.Base.ParameterList();
                ar.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                ar.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string proc = "UserPoint_DiscountUseConfirm_BPM_RecedeRestart";
                rt = DataSource.RunProc(proc, ar, dtResult);

                if (dtResult != null && dtResult.Rows.Count > 0)
                {
                    string isreturn = dtResult.Rows[0][0].ToString();
                    if (isreturn.IndexOf("|") > 0)
                    {
                        rt.Code = PublicFuction.CNullToInt(isreturn.Split('|')[0]);
                        rt.Summary = isreturn.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rt.Summary = (new COSystemLib.PublicFrame()).GetReplacedMessage(ex.Message);
                rt.Code = -999;
            }

            if (rt.Code == 100)
            {
                return "";
            }
            else
            {
                return rt.Summary;
            }
        }

        /// <summary>
        /// 使用金额不能大于可用金额
        /// </summary>
        /// <param name="couponsID"></param>
        /// <param name="usedAmount"></param>
        /// <returns></returns>
        private bool IsOverFaceAmount(string couponsID, string usedAmount) 
        {
            // Returns true only when the coupon exists and the requested amount exceeds its
            // CanUseAmount. With CanUseAmount 500, using 600 returns a row and true, while using
            // 500 returns false. An unknown coupon id returns no row, so it is also false.
            bool bFlag = false;
            string strSql = "SELECT 1 FROM Sales_Coupons WHERE ID = @CouponsID AND @UsedAmount > CanUseAmount";
            COSystemLib.Base.ParameterList ar = new COSystemLib.Base.ParameterList();
            // int.Parse and decimal.Parse require numeric text here. A non-numeric value raises a
            // format exception that this method does not catch, so it reaches the caller.
            ar.addParameter("@CouponsID", SqlDbType.Int, 0, int.Parse(couponsID));
            ar.addParameter("@UsedAmount", SqlDbType.Decimal, 0, decimal.Parse(usedAmount));
            DataTable dtResult = new DataTable();
            DataSource.Query(strSql, ar, dtResult);
            if (dtResult != null && dtResult.Rows.Count > 0)
            {
                bFlag = true;
            }
            return bFlag;    
        }

        /// <summary>
        /// 使用总额不能大于可用金额检查
        /// </summary>
        /// <returns></returns>
        private bool IsOverUsedAmount() 
        {
            // Compares every saved detail row of this task with its coupon's current balance. The
            // LEFT JOIN leaves CanUseAmount NULL for missing coupons, and a NULL comparison is not
            // true in SQL, so such rows never count as overspending.
            string strSql = @"SELECT 1 FROM Sales_BPM_CouponsUseDetail a
                            LEFT JOIN  Sales_Coupons b ON a.CouponsID = b.ID
                            WHERE a.TaskID = @TaskID AND a.UsedAmount > b.CanUseAmount";
            COSystemLib.Base.ParameterList ar = new COSystemLib.Base.ParameterList();
            ar.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
            DataTable dtResult = new DataTable();
            DataSource.Query(strSql, ar, dtResult);
            // The result is inverted compared with the name: true means no detail row overspends
            // and the submit may proceed, while false means at least one row exceeds its coupon's
            // balance.
            if (dtResult != null && dtResult.Rows.Count > 0)
            {
                return false;
            }
            else 
            {
                return true;
            }
        }

        /// <summary>
        /// Pre-approval validation hook. It either returns true or throws NSBPMException, whose
        /// message the host shows to the user. Method values other than post and process skip all
        /// checks and return true.
        /// </summary>
        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            bool flag = true;
            // ToLower makes the method match case-insensitive. The "post" branch validates the
            // submitted form XML before it is saved.
            if (Method.ToLower().Equals("post"))
            {
                // Every Sales_BPM_CouponsUseDetail element in the document is one coupon line, so
                // the form must contain at least one.
                XmlNodeList arryNodes = doc.GetElementsByTagName("Sales_BPM_CouponsUseDetail");
                if (arryNodes != null && arryNodes.Count > 0)
                {
                    for (int i = 0; i < arryNodes.Count; i++)
                    {
                        // A missing child element is treated the same as empty text, so the checks
                        // below catch both absent and blank fields.
                        string couponsID = arryNodes[i]["CouponsID"] == null ? "" : arryNodes[i]["CouponsID"].InnerText;
                        string couponsNo = arryNodes[i]["CouponsNo"] == null ? "" : arryNodes[i]["CouponsNo"].InnerText;
                        string sellManName = arryNodes[i]["UserName"] == null ? "" : arryNodes[i]["UserName"].InnerText;
                        string sellManCom = arryNodes[i]["SendCompany"] == null ? "" : arryNodes[i]["SendCompany"].InnerText;
                        string usedAmount = arryNodes[i]["UsedAmount"] == null ? "" : arryNodes[i]["UsedAmount"].InnerText;

                        // The checks run in a fixed order: coupon number, name, issuing company,
                        // then used amount. The first empty field in the first faulty line throws,
                        // so only one error is reported per submit.
                        if (couponsNo.Equals(""))
                        {
                            throw new NSBPMException("券号为空，请检查！");
                        }

                        if (sellManName.Equals(""))
                        {
                            throw new NSBPMException("姓名为空，请检查！");
                        }

                        if (sellManCom.Equals(""))
                        {
                            throw new NSBPMException("发放公司为空，请检查！");
                        }

                        if (usedAmount.Equals(""))
                        {
                            throw new NSBPMException("使用金额为空，请检查！");
                        }

                        // Each line is checked against the live coupon balance from the database,
                        // one query per line. Lines are checked one at a time, so several lines on
                        // the same coupon can each pass while their sum exceeds the balance.
                        if (IsOverFaceAmount(couponsID, usedAmount))
                        {
                            throw new NSBPMException("优惠券：[" + couponsNo + "]的[使用金额]大于[可用余额]，请检查！");
                        }
                    }
                }
                else
                {
                    // A form with no coupon lines cannot be posted at all.
                    throw new NSBPMException("提交表单中没有优惠劵信息，请检查！");
                }
            }
            else if (Method.ToLower().Equals("process"))
            {
                //提交时验证
                if (StepName == "开始" || StepName == "发起")
                {
                    // On "process" only the two start steps re-check the stored detail rows
                    // against current balances, since balances may have changed after the form was
                    // saved. Later steps pass without this check.
                    flag = IsOverUsedAmount();
                    if (!flag)
                    {
                        throw new NSBPMException("优惠券可用余额不足，不能提交！");
                    }
                }
            }
            return flag;
        }


        /// <summary>
        /// 自定义业务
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
            // Runs after the host processes a step. Unlike the other hooks, it uses the TaskID
            // parameter passed in, not the handler's own property, and it sends all ids and flags
            // as strings of up to 50 characters.
            DataTable dtResult = new DataTable();
            ReturnCode rt = new ReturnCode();
            try
            {
                COSystemLib.Base.ParameterList ar = new COSystemLib.Base.ParameterList();
                ar.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);
                ar.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);
                ar.addParameter("@IsSaved", SqlDbType.VarChar, 50, isSaved);
                ar.addParameter("@IsFinished", SqlDbType.VarChar, 50, IsFinished);
                ar.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string proc = "UserPoint_DiscountUseConfirm_BPM_CustomBusiness";
                // The procedure decides from IsSaved and IsFinished what to do, whether just saved
                // or the whole task completed. This code only relays its reply.
                rt = DataSource.RunProc(proc, ar, dtResult);

                if (dtResult != null && dtResult.Rows.Count > 0)
                {
                    string isreturn = dtResult.Rows[0][0].ToString();
                    if (isreturn.IndexOf("|") > 0)
                    {
                        rt.Code = PublicFuction.CNullToInt(isreturn.Split('|')[0]);
                        rt.Summary = isreturn.Split('|')[1];
                    }
                }

            }
            catch (Exception ex)
            {
                rt.Summary = (new COSystemLib.PublicFrame()).GetReplacedMessage(ex.Message);
                rt.Code = -999;
            }
            // Success returns string.Empty, which matches the "" returned by the other string
            // hooks.
            if (rt.Code == 100)
            {
                return string.Empty;
            }
            else
            {
                return rt.Summary;
            }
        }

        /// <summary>
        /// 删除前的操作
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override bool BeforeDelete(bool fromBPM)
        {
            // Veto hook for deletion: the procedure can refuse, for example when coupon usage must
            // not be discarded, and that refusal becomes an exception that stops the delete.
            DataTable dtResult = new DataTable();
            ReturnCode rt = new ReturnCode();
            try
            {
                COSystemLib.Base.ParameterList ar = new COSystemLib.Base.ParameterList();
                ar.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                ar.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string proc = "UserPoint_DiscountUseConfirm_BPM_BeforeDelete";
                rt = DataSource.RunProc(proc, ar, dtResult);

                if (dtResult != null && dtResult.Rows.Count > 0)
                {
                    string isreturn = dtResult.Rows[0][0].ToString();
                    if (isreturn.IndexOf("|") > 0)
                    {
                        rt.Code = PublicFuction.CNullToInt(isreturn.Split('|')[0]);
                        rt.Summary = isreturn.Split('|')[1];
                    }
                }

            }
            catch (Exception ex)
            {
                rt.Summary = (new COSystemLib.PublicFrame()).GetReplacedMessage(ex.Message);
                rt.Code = -999;
            }

            // Code 100 allows the delete. Any other code, including -999 from a caught error,
            // throws with the procedure's or the error's message.
            if (rt.Code == 100)
            {
                return true;
            }
            else
            {
                throw new NSBPMException(rt.Summary.ToString());
            }
        }

        /// <summary>
        /// 重启前的操作
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override bool BeforeRecedeRestart(bool fromBPM)
        {
            // Veto hook before a recede-restart. It calls the BeforeRestart procedure and throws
            // on any code other than 100, so RecedeRestart is reached only after this check
            // passes, if the host runs the hooks in that order.
            DataTable dtResult = new DataTable();
            ReturnCode rt = new ReturnCode();
            try
            {
                COSystemLib.Base.ParameterList ar = new COSystemLib.Base.ParameterList();
                ar.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                ar.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string proc = "UserPoint_DiscountUseConfirm_BPM_BeforeRestart";
                rt = DataSource.RunProc(proc, ar, dtResult);

                if (dtResult != null && dtResult.Rows.Count > 0)
                {
                    string isreturn = dtResult.Rows[0][0].ToString();
                    if (isreturn.IndexOf("|") > 0)
                    {
                        rt.Code = PublicFuction.CNullToInt(isreturn.Split('|')[0]);
                        rt.Summary = isreturn.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rt.Summary = (new COSystemLib.PublicFrame()).GetReplacedMessage(ex.Message);
                rt.Code = -999;
            }

            if (rt.Code == 100)
            {
                return true;
            }
            else
            {
                throw new NSBPMException(rt.Summary.ToString());
            }
        }

        /// <summary>
        /// 删除流程
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {
            // Performs the deletion side effects once the host deletes the task. Failure is
            // reported as a returned message, not an exception.
            DataTable dtResult = new DataTable();
            ReturnCode rt = new ReturnCode();
            try
            {
                COSystemLib.Base.ParameterList ar = new COSystemLib.Base.ParameterList();
                ar.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                ar.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string proc = "UserPoint_DiscountUseConfirm_BPM_Delete";
                rt = DataSource.RunProc(proc, ar, dtResult);

                if (dtResult != null && dtResult.Rows.Count > 0)
                {
                    string isreturn = dtResult.Rows[0][0].ToString();
                    if (isreturn.IndexOf("|") > 0)
                    {
                        rt.Code = PublicFuction.CNullToInt(isreturn.Split('|')[0]);
                        rt.Summary = isreturn.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rt.Summary = (new COSystemLib.PublicFrame()).GetReplacedMessage(ex.Message);
                rt.Code = -999;
            }

            if (rt.Code == 100)
            {
                return "";
            }
            else
            {
                return rt.Summary;
            }
        }

        /// <summary>
        /// 跳转
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <param name="fromStepIds"></param>
        /// <param name="toStepName"></param>
        /// <returns></returns>
        public override string Jump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            // Jump (dispatch) hook. It sends only the first source step id and the target step
            // name to the procedure.
            DataTable dtResult = new DataTable();
            ReturnCode rt = new ReturnCode();
            try
            {
                COSystemLib.Base.ParameterList ar = new COSystemLib.Base.ParameterList();
                ar.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                // An empty fromStepIds array raises an index error inside the try block. It is
                // caught and reported as code -999.
                ar.addParameter("@StepID", SqlDbType.Int, 0, fromStepIds[0]);
                ar.addParameter("@ToStepName", SqlDbType.NVarChar, 200, toStepName);
                // Unlike the session-based hooks, the user id here comes from SystemUsers.UserID,
                // with no fallback to 1.
                ar.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
                string proc = "UserPoint_DiscountUseConfirm_BPM_Jump";
                rt = DataSource.RunProc(proc, ar, dtResult);

                if (dtResult != null && dtResult.Rows.Count > 0)
                {
                    string isreturn = dtResult.Rows[0][0].ToString();
                    if (isreturn.IndexOf("|") > 0)
                    {
                        rt.Code = PublicFuction.CNullToInt(isreturn.Split('|')[0]);
                        rt.Summary = isreturn.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rt.Summary = (new COSystemLib.PublicFrame()).GetReplacedMessage(ex.Message);
                rt.Code = -999;
            }


            if (rt.Code == 100)
            {
                return "";
            }
            else
            {
                return rt.Summary;
            }
        }

        /// <summary>
        /// 跳转前
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <param name="fromStepIds"></param>
        /// <param name="toStepName"></param>
        /// <returns></returns>
        public override bool BeforeJump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            // Veto hook before a jump, with the same parameters as Jump. A reply other than 100
            // throws and blocks the jump.
            DataTable dtResult = new DataTable();
            ReturnCode rt = new ReturnCode();
            try
            {
                COSystemLib.Base.ParameterList ar = new COSystemLib.Base.ParameterList();
                ar.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                ar.addParameter("@StepID", SqlDbType.Int, 0, fromStepIds[0]);
                ar.addParameter("@ToStepName", SqlDbType.NVarChar, 200, toStepName);
                ar.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
                string proc = "UserPoint_DiscountUseConfirm_BPM_BeforeJump";
                rt = DataSource.RunProc(proc, ar, dtResult);

                if (dtResult != null && dtResult.Rows.Count > 0)
                {
                    string isreturn = dtResult.Rows[0][0].ToString();
                    if (isreturn.IndexOf("|") > 0)
                    {
                        rt.Code = PublicFuction.CNullToInt(isreturn.Split('|')[0]);
                        rt.Summary = isreturn.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rt.Summary = (new COSystemLib.PublicFrame()).GetReplacedMessage(ex.Message);
                rt.Code = -999;
            }

            if (rt.Code == 100)
            {
                return true;
            }
            else
            {
                throw new NSBPMException(rt.Summary.ToString());
            }
        }

        /// <summary>
        /// 取回前的操作，这类流程不能取回
        /// </summary>
        /// <param name="fromStepID"></param>
        /// <param name="toStepIDs"></param>
        /// <returns></returns>
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            // Always throws, so every recede-back is refused. The message points the user to the
            // dispatch (jump) function instead.
            throw new NSBPMException("该流程不能取回，请使用调度功能！");
        }

        /// <summary>
        /// 撤销前的操作，这类流程不能撤销
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override bool BeforeAbort(bool fromBPM)
        {
            // Always throws, so the task can never be aborted. The message points to deletion,
            // which is checked by BeforeDelete and carried out by TaskDelete.
            throw new NSBPMException("该流程不能撤销，要作废流程请使用删除功能！");
        }

        /// <summary>
        /// 取回
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <param name="fromStepID"></param>
        /// <param name="toStepIDs"></param>
        /// <returns></returns>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            // Recede-back hook. It passes the first target step id and no user id, and reports
            // failure as a returned message.
            DataTable dtResult = new DataTable();
            ReturnCode rt = new ReturnCode();
            try
            {
                COSystemLib.Base.ParameterList ar = new COSystemLib.Base.ParameterList();
                ar.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                // Only toStepIDs[0] is used. An empty array produces a caught index error and code
                // -999.
                ar.addParameter("@StepID", SqlDbType.Int, 0, toStepIDs[0]);
                string proc = "UserPoint_DiscountUseConfirm_BPM_RecedeBack";
                rt = DataSource.RunProc(proc, ar, dtResult);

                if (dtResult != null && dtResult.Rows.Count > 0)
                {
                    string isreturn = dtResult.Rows[0][0].ToString();
                    if (isreturn.IndexOf("|") > 0)
                    {
                        rt.Code = PublicFuction.CNullToInt(isreturn.Split('|')[0]);
                        rt.Summary = isreturn.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rt.Summary = (new COSystemLib.PublicFrame()).GetReplacedMessage(ex.Message);
                rt.Code = -999;
            }

            if (rt.Code == 100)
            {
                return "";
            }
            else
            {
                return rt.Summary;
            }
        }
        /// <summary>
        /// 批准流程后执行的步骤。
        /// </summary>
        /// <param name="isTaskFinish">流程是否完成</param>
        /// <param name="stepid">当前步骤的ID</param>
        /// <returns>执行结果</returns>
        public override string StepBtachApproved(bool isTaskFinish, int stepid)
        {
            // Runs after a step is approved, including batch approval. IsFinished is sent as a bit
            // so the procedure can apply final coupon deductions when the whole task completes.
            DataTable dtResult = new DataTable();
            ReturnCode rt = new ReturnCode();
            try
            {
                COSystemLib.Base.ParameterList ar = new COSystemLib.Base.ParameterList();
                ar.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                ar.addParameter("@StepID", SqlDbType.Int, 0, stepid);
                ar.addParameter("@IsFinished", SqlDbType.Bit, 0, isTaskFinish);
                ar.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                string proc = "UserPoint_DiscountUseConfirm_BPM_StepBtachApproved";
                rt = DataSource.RunProc(proc, ar, dtResult);

                if (dtResult != null && dtResult.Rows.Count > 0)
                {
                    string isreturn = dtResult.Rows[0][0].ToString();
                    if (isreturn.IndexOf("|") > 0)
                    {
                        rt.Code = PublicFuction.CNullToInt(isreturn.Split('|')[0]);
                        rt.Summary = isreturn.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rt.Summary = (new COSystemLib.PublicFrame()).GetReplacedMessage(ex.Message);
                rt.Code = -999;
            }
            // Same contract as the other string hooks: empty on code 100, otherwise the message
            // from the procedure or from the caught error.
            if (rt.Code == 100)
            {
                return "";
            }
            else
            {
                return rt.Summary;
            }
        }

    }
}
