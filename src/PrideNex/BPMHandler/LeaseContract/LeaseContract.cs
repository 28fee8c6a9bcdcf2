/*
 * Maps each workflow event of the lease-contract approval to a Rent_LeaseContract_BPM_* stored
 * procedure, passing the task ID and, in most hooks, the session user ID. After each call, the
 * first cell of the first returned row may override the procedure's ReturnCode: a "code|message"
 * text replaces both code and summary. String hooks return "" on SUCCESS and the summary
 * otherwise. The two Before hooks return true on SUCCESS and throw NSBPMException otherwise, so a
 * failing procedure blocks the delete or restart instead of merely reporting it.
 */
using System;
using COSystemLib.BPMWorkFlow;
using System.Xml;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado;
using System.Data;
using System.Net.Mail;
using System.Web;

namespace PrideNex.Process
{
    /// <summary>
    /// 出租合同审批单
    /// </summary>
    public class LeaseContract : CustomBPMHandler
    {
        public LeaseContract()
        {
            // All three constructors set the same process name.
            processName = "出租合同审批单";
        }

        public LeaseContract(int taskid)
            : base(taskid)
        {
            processName = "出租合同审批单";
        }

        public LeaseContract(int taskid, string processName)
            : base(taskid, processName)
        {
            processName = "出租合同审批单";
        }

        /// <summary>
        /// 驳回，业务回退
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string Reject(bool fromBPM)
        {
            DataTable list = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();
                // TaskID must convert to Int32. A non-numeric value throws inside the try, and the
                // catch reports it as a message.
                pl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                // The user comes from the web session, with "1" used when Session["UserID"] is
                // absent. HttpContext.Current must exist, otherwise the resulting exception is
                // caught like any other.
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, (System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1"));

                string procName = "Rent_LeaseContract_BPM_Reject";

                // The procedure fills list as well as returning a ReturnCode, and the table's
                // first cell can override that code below.
                rc = DataSource.RunProc(procName, pl, list);

                if (list != null && list.Rows.Count > 0)
                {
                    string str = list.Rows[0][0].ToString();
                    // A pipe at position 0 or no pipe at all leaves rc as RunProc returned it. For
                    // "-1|msg", Code becomes -1 and Summary "msg"; for "0|a|b", Summary is only
                    // "a". The code part goes through CNullToInt.
                    if (str.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(str.Split('|')[0]);
                        rc.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rc.Code = (int)PubEnumBOFramework.CodeValue.Exception;
            }

            // Only the SUCCESS code yields "". Every other code, including ones from the result
            // text, returns the summary to the caller.
            if (rc.Code.Equals((int)PubEnumBOFramework.CodeValue.SUCCESS))
            {
                return "";
            }
            else
            {
                return rc.Summary;
            }
        }

        public override string RecedeRestart(bool fromBPM)
        {
            // Same pattern as Reject, using the RecedeRestart procedure.
            DataTable list = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, (System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1"));

                string procName = "Rent_LeaseContract_BPM_RecedeRestart";

                rc = DataSource.RunProc(procName, pl, list);

                if (list != null && list.Rows.Count > 0)
                {
                    string str = list.Rows[0][0].ToString();
                    if (str.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(str.Split('|')[0]);
                        rc.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rc.Code = (int)PubEnumBOFramework.CodeValue.Exception;
            }

            if (rc.Code.Equals((int)PubEnumBOFramework.CodeValue.SUCCESS))
            {
                return "";
            }
            else
            {
                return rc.Summary;
            }
        }

        /// <summary>
        /// 自定义业务
        /// </summary>
        /// <param name="TaskID"></param>
        /// <param name="StepID"></param>
        /// <param name="isSaved"></param>
        /// <param name="IsFinished"></param>
        /// <returns></returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            DataTable list = new DataTable();
            ReturnCode rc = new ReturnCode();

            try
            {
                ParameterList pl = new ParameterList();
                // Unlike the other hooks, TaskID, StepID, IsSaved and IsFinished are passed as
                // VarChar(50) strings exactly as received, so the procedure does its own
                // conversion.
                pl.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);
                pl.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);
                pl.addParameter("@IsSaved", SqlDbType.VarChar, 50, isSaved);
                pl.addParameter("@IsFinished", SqlDbType.VarChar, 50, IsFinished);
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, (System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1"));

                string procName = "Rent_LeaseContract_BPM_CustomBusiness";

                rc = DataSource.RunProc(procName, pl, list);

                if (list != null && list.Rows.Count > 0)
                {
                    string str = list.Rows[0][0].ToString();
                    if (str.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(str.Split('|')[0]);
                        rc.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rc.Code = (int)PubEnumBOFramework.CodeValue.Exception;
            }

            if (rc.Code.Equals((int)PubEnumBOFramework.CodeValue.SUCCESS))
            {
                return string.Empty;
            }
            else
            {
                return rc.Summary;
            }
        }


        /// <summary>
        /// 分支步骤批量办理完成
        /// </summary>
        /// <param name="isTaskFinish"></param>
        /// <param name="stepid"></param>
        /// <returns></returns>
        public override string StepBtachApproved(bool isTaskFinish, int stepid)
        {
            DataTable list = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                // The step comes from the stepid argument, not the handler's StepID. isTaskFinish
                // is sent as a Bit.
                pl.addParameter("@StepID", SqlDbType.Int, 0, stepid);
                pl.addParameter("@IsFinished", SqlDbType.Bit, 0, isTaskFinish);
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, (System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1"));

                string procName = "Rent_LeaseContract_BPM_StepBtachApproved"; ;

                rc = DataSource.RunProc(procName, pl, list);

                if (list != null && list.Rows.Count > 0)
                {
                    string str = list.Rows[0][0].ToString();
                    if (str.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(str.Split('|')[0]);
                        rc.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rc.Code = (int)PubEnumBOFramework.CodeValue.Exception;
            }

            if (rc.Code.Equals((int)PubEnumBOFramework.CodeValue.SUCCESS))
            {
                return "";
            }
            else
            {
                return rc.Summary;
            }
        }

        /// <summary>
        /// 删除之前业务
        /// </summary>
        /// <returns></returns>
        public override bool BeforeDelete(bool fromBPM)
        {
            // Runs Rent_LeaseContract_BPM_BeforeDelete before the task is deleted.
            DataTable list = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, (System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1"));

                string procName = "Rent_LeaseContract_BPM_BeforeDelete";

                rc = DataSource.RunProc(procName, pl, list);

                if (list != null && list.Rows.Count > 0)
                {
                    string str = list.Rows[0][0].ToString();
                    if (str.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(str.Split('|')[0]);
                        rc.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rc.Code = (int)PubEnumBOFramework.CodeValue.Exception;
            }

            if (rc.Code.Equals((int)PubEnumBOFramework.CodeValue.SUCCESS))
            {
                return true;
            }
            else
            {
                // Failure is signalled by throwing, not by returning false, so the caller must
                // handle NSBPMException to see the summary.
                throw new NSBPMException(rc.Summary.ToString());
            }
        }


        /// <summary>
        /// 重启之前业务
        /// </summary>
        /// <returns></returns>
        public override bool BeforeRecedeRestart(bool fromBPM)
        {
            // Calls Rent_LeaseContract_BPM_BeforeRestart. The result handling matches
            // BeforeDelete: true on SUCCESS, NSBPMException otherwise.
            DataTable list = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, (System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1"));

                string procName = "Rent_LeaseContract_BPM_BeforeRestart";

                rc = DataSource.RunProc(procName, pl, list);

                if (list != null && list.Rows.Count > 0)
                {
                    string str = list.Rows[0][0].ToString();
                    if (str.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(str.Split('|')[0]);
                        rc.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rc.Code = (int)PubEnumBOFramework.CodeValue.Exception;
            }

            if (rc.Code.Equals((int)PubEnumBOFramework.CodeValue.SUCCESS))
            {
                return true;
            }
            else
            {
                // A non-SUCCESS code, including one parsed from the result text, aborts the
                // restart with the summary as the exception message.
                throw new NSBPMException(rc.Summary.ToString());
            }
        }

        /// <summary>
        /// 删除流程
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {
            // Runs Rent_LeaseContract_BPM_Delete and returns "" or the summary.
            DataTable list = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, (System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1"));

                string procName = "Rent_LeaseContract_BPM_Delete";

                rc = DataSource.RunProc(procName, pl, list);

                if (list != null && list.Rows.Count > 0)
                {
                    string str = list.Rows[0][0].ToString();
                    if (str.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(str.Split('|')[0]);
                        rc.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rc.Code = (int)PubEnumBOFramework.CodeValue.Exception;
            }

            if (rc.Code.Equals((int)PubEnumBOFramework.CodeValue.SUCCESS))
            {
                return "";
            }
            else
            {
                return rc.Summary;
            }
        }

        /// <summary>
        /// 业务回退
        /// </summary>
        /// <param name="toStepIDs"></param>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            // No user ID is sent here, only the task and one target step.
            DataTable list = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                // Only the first target step is passed. An empty toStepIDs throws
                // IndexOutOfRangeException inside the try, which comes back as the error message.
                pl.addParameter("@StepID", SqlDbType.Int, 0, toStepIDs[0]);


                string procName = "Rent_LeaseContract_BPM_RecedeBack";

                rc = DataSource.RunProc(procName, pl, list);

                if (list != null && list.Rows.Count > 0)
                {
                    string str = list.Rows[0][0].ToString();
                    if (str.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(str.Split('|')[0]);
                        rc.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rc.Code = (int)PubEnumBOFramework.CodeValue.Exception;
            }

            if (rc.Code.Equals((int)PubEnumBOFramework.CodeValue.SUCCESS))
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
