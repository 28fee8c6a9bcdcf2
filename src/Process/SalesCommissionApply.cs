/*
 * Handles workflow events for a sales commission settlement task by calling one stored procedure
 * per event, each named with a common prefix and an event suffix. Every method repeats the same
 * steps: build a ParameterList from the task ID, the session user (except in RecedeBack) and any
 * step or status values, run the procedure, and read an optional "code|summary" from the first
 * result cell. Exceptions are mapped to code -999. Success means the code is exactly 100. On any
 * other code, Reject, RecedeRestart, DoCustomBusiness, TaskDelete and RecedeBack return the
 * summary text, while StepBtachApproved, BeforeDelete and BeforeRecedeRestart throw NSBPMException
 * with it; the two Before methods return true on success.
 */
using System;
using System.Data;
using System.Xml;
using COSystemLib;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;

namespace PrideNex.Process
{
    /// <summary>
    /// 销售员佣金申请结算单
    /// </summary>
    public class SalesCommissionApply : CustomBPMHandler
    {
        /// <summary>
        /// The parameterless and task-ID constructors set processName to the fixed process name.
        /// </summary>
        public SalesCommissionApply()
        {
            processName = "销售员佣金申请结算单";
        }
        public SalesCommissionApply(int taskid)
            : base(taskid)
        {
            processName = "销售员佣金申请结算单";
        }
        public SalesCommissionApply(int taskid, string processName)
            : base(taskid, processName)
        {
            processName = "销售员佣金申请结算单";
        }


        public override string Reject(bool fromBPM)
        {
            DataTable Result = new DataTable();
            ReturnCode Rt = new ReturnCode();
            try
            {
                ParameterList PL = new ParameterList();
                // The task ID goes through Convert.ToInt32 inside the try, so a conversion failure
                // is caught and reported as code -999 like any procedure error.
                PL.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                // The user ID is read from the web session; when the session has no UserID entry,
                // the literal "1" is sent instead. The same fallback is repeated in each method
                // below except RecedeBack, which sends no user.
                PL.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                string ProcName = "Rent_SalesCommission_BPM_Reject";

                // Rt starts as whatever RunProc returns; a "code|summary" first cell then
                // overrides it. For example, "100|OK" gives code 100, while "-1|No" gives code -1
                // and returns "No" to the caller. Text with no pipe after position 0 leaves
                // RunProc's result untouched.
                Rt = DataSource.RunProc(ProcName, PL, Result);
                if (Result != null && Result.Rows.Count > 0)
                {
                    string test = Result.Rows[0][0].ToString();
                    if (test.IndexOf("|") > 0)
                    {
                        Rt.Code = PublicFuction.CNullToInt(test.Split('|')[0]);
                        Rt.Summary = test.Split('|')[1];
                    }
                }

            }
            catch (Exception ex)
            {
                // Exceptions are not rethrown: their replaced message becomes the summary, and
                // -999 ensures a code other than 100, so the caller receives the message as a
                // string.
                Rt.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                Rt.Code = -999;
            }
            // Only exactly 100 counts as success; 0 or any other positive code is treated as
            // failure, and its summary is returned.
            if (Rt.Code == 100)//true
            {
                return "";
            }
            else
            {
                return Rt.Summary;
            }

        }


        public override string RecedeRestart(bool fromBPM)
        {
            DataTable Result = new DataTable();
            ReturnCode Rt = new ReturnCode();
            try
            {
                ParameterList PL = new ParameterList();
                PL.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                PL.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                string ProcName = "Rent_SalesCommission_BPM_RecedeRestart";

                Rt = DataSource.RunProc(ProcName, PL, Result);
                if (Result != null && Result.Rows.Count > 0)
                {
                    string test = Result.Rows[0][0].ToString();
                    if (test.IndexOf("|") > 0)
                    {
                        Rt.Code = PublicFuction.CNullToInt(test.Split('|')[0]);
                        Rt.Summary = test.Split('|')[1];
                    }
                }

            }
            catch (Exception ex)
            {
                Rt.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                Rt.Code = -999;
            }
            // As in Reject, a refusal comes back as summary text rather than an exception, and an
            // empty string means the restart went through.
            if (Rt.Code == 100)//true
            {
                return "";
            }
            else
            {
                return Rt.Summary;
            }
        }

        //被PodaerFlow调用
        //	执行动作，如果这个步骤的审批是否通过规则字段是空的或者blnStepApproveRule=true, 
        //	并且表示定义的通过规则时，判定流程走向
        public override string StepBtachApproved(bool isTaskFinish, int stepid)
        {
            DataTable Result = new DataTable();
            ReturnCode Rt = new ReturnCode();
            try
            {
                ParameterList PL = new ParameterList();
                PL.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                // The step being approved and whether this approval finishes the task are sent
                // with the task, the finish flag as a bit.
                PL.addParameter("@StepID", SqlDbType.Int, 0, stepid);
                PL.addParameter("@IsFinished", SqlDbType.Bit, 0, isTaskFinish);
                PL.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                string ProcName = "Rent_SalesCommission_BPM_StepBtachApproved";

                Rt = DataSource.RunProc(ProcName, PL, Result);
                if (Result != null && Result.Rows.Count > 0)
                {
                    string test = Result.Rows[0][0].ToString();
                    if (test.IndexOf("|") > 0)
                    {
                        Rt.Code = PublicFuction.CNullToInt(test.Split('|')[0]);
                        Rt.Summary = test.Split('|')[1];
                    }
                }

            }
            catch (Exception ex)
            {
                Rt.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                Rt.Code = -999;
            }
            if (Rt.Code == 100)//true
            {
                return "";
            }
            else
            {
                // Unlike Reject, a result other than 100 is raised as NSBPMException. This
                // includes the -999 from a caught exception, so an error inside the try still ends
                // in a throw.
                throw new NSBPMException(Rt.Summary.ToString());
            }
        }
        /// <summary>
        /// 取得、保存业务数据的回调方法。
        /// </summary>
        /// <param name="TaskID"></param>
        /// <param name="StepID"></param>
        /// <param name="Method"></param>
        /// <param name="IsFinished"></param>
        /// <param name="doc"></param>
        /// <returns></returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            DataTable Result = new DataTable();
            ReturnCode Rt = new ReturnCode();
            try
            {
                ParameterList PL = new ParameterList();
                // Here the IDs arrive as strings and are sent as VarChar(50) text without
                // conversion, together with the saved and finished flags as text.
                PL.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);
                PL.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);
                PL.addParameter("@IsSaved", SqlDbType.VarChar, 50, isSaved);
                PL.addParameter("@IsFinished", SqlDbType.VarChar, 50, IsFinished);
                PL.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                string ProcName = "Rent_SalesCommission_BPM_CustomBusiness";

                Rt = DataSource.RunProc(ProcName, PL, Result);
                if (Result != null && Result.Rows.Count > 0)
                {
                    string test = Result.Rows[0][0].ToString();
                    if (test.IndexOf("|") > 0)
                    {
                        Rt.Code = PublicFuction.CNullToInt(test.Split('|')[0]);
                        Rt.Summary = test.Split('|')[1];
                    }
                }

            }
            catch (Exception ex)
            {
                Rt.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                Rt.Code = -999;
            }
            // An empty string tells the caller the callback succeeded; otherwise the summary is
            // returned as the message.
            if (Rt.Code == 100)
            {
                return "";
            }
            else
            {
                return Rt.Summary;
            }
        }

        public override bool BeforeDelete(bool fromBPM)
        {
            DataTable Result = new DataTable();
            ReturnCode Rt = new ReturnCode();
            try
            {
                ParameterList PL = new ParameterList();
                PL.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                PL.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                string ProcName = "Rent_SalesCommission_BPM_BeforeDelete";

                Rt = DataSource.RunProc(ProcName, PL, Result);
                if (Result != null && Result.Rows.Count > 0)
                {
                    string test = Result.Rows[0][0].ToString();
                    if (test.IndexOf("|") > 0)
                    {
                        Rt.Code = PublicFuction.CNullToInt(test.Split('|')[0]);
                        Rt.Summary = test.Split('|')[1];
                    }
                }

            }
            catch (Exception ex)
            {
                Rt.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                Rt.Code = -999;
            }
            // This check has no false outcome: code 100 returns true, and any other code,
            // including -999, throws NSBPMException with the summary.
            if (Rt.Code == 100)//true
            {
                return true;
            }
            else
            {
                throw new NSBPMException(Rt.Summary.ToString());
            }
        }
        /// <summary>
        /// 撤回前
        /// </summary>
        /// <returns></returns>
        public override bool BeforeRecedeRestart(bool fromBPM)
        {
            DataTable Result = new DataTable();
            ReturnCode Rt = new ReturnCode();
            try
            {
                ParameterList PL = new ParameterList();
                PL.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                PL.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                string ProcName = "Rent_SalesCommission_BPM_BeforeRestart";

                Rt = DataSource.RunProc(ProcName, PL, Result);
                if (Result != null && Result.Rows.Count > 0)
                {
                    string test = Result.Rows[0][0].ToString();
                    if (test.IndexOf("|") > 0)
                    {
                        Rt.Code = PublicFuction.CNullToInt(test.Split('|')[0]);
                        Rt.Summary = test.Split('|')[1];
                    }
                }

            }
            catch (Exception ex)
            {
                Rt.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                Rt.Code = -999;
            }
            // Same rule as BeforeDelete, applied to the BeforeRestart procedure: true on code 100,
            // otherwise an NSBPMException.
            if (Rt.Code == 100)//true
            {
                return true;
            }
            else
            {
                throw new NSBPMException(Rt.Summary.ToString());
            }
        }
        /// <summary>
        /// 删除
        /// </summary>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {
            DataTable Result = new DataTable();
            ReturnCode Rt = new ReturnCode();
            try
            {
                ParameterList PL = new ParameterList();
                PL.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                PL.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                string ProcName = "Rent_SalesCommission_BPM_Delete";

                Rt = DataSource.RunProc(ProcName, PL, Result);
                if (Result != null && Result.Rows.Count > 0)
                {
                    string test = Result.Rows[0][0].ToString();
                    if (test.IndexOf("|") > 0)
                    {
                        Rt.Code = PublicFuction.CNullToInt(test.Split('|')[0]);
                        Rt.Summary = test.Split('|')[1];
                    }
                }

            }
            catch (Exception ex)
            {
                Rt.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                Rt.Code = -999;
            }
            // A failed delete is reported as the summary string and not thrown, unlike
            // BeforeDelete.
            if (Rt.Code == 100)//true
            {
                return "";
            }
            else
            {
                return Rt.Summary;
            }
        }

        /// <summary>
        /// 回退
        /// </summary>
        /// <returns></returns>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            DataTable Result = new DataTable();
            ReturnCode Rt = new ReturnCode();
            try
            {
                ParameterList PL = new ParameterList();
                PL.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                // Only toStepIDs[0] is sent as @StepID, so for {3, 5} the procedure receives 3. An
                // empty array throws inside the try and comes back as a -999 summary.
                PL.addParameter("@StepID", SqlDbType.Int, 0, toStepIDs[0]);
                string ProcName = "Rent_SalesCommission_BPM_RecedeBack";

                Rt = DataSource.RunProc(ProcName, PL, Result);
                if (Result != null && Result.Rows.Count > 0)
                {
                    string test = Result.Rows[0][0].ToString();
                    if (test.IndexOf("|") > 0)
                    {
                        Rt.Code = PublicFuction.CNullToInt(test.Split('|')[0]);
                        Rt.Summary = test.Split('|')[1];
                    }
                }

            }
            catch (Exception ex)
            {
                Rt.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                Rt.Code = -999;
            }
            // Success again requires code 100; any other result, including a caught exception,
            // returns the summary text.
            if (Rt.Code == 100)//true
            {
                return "";
            }
            else
            {
                return Rt.Summary;
            }
        }
    }
}
