/*
 * Handles the 更名审批流程 workflow of the sales system. Each BPM event is forwarded to a stored
 * procedure named Sales_Rename_BPM_*, with the task id and the session user as parameters. Every
 * handler reads the procedure's first cell as "code|message" and treats code 100 as success.
 * Before* hooks throw NSBPMException to stop the action; the other handlers return the message,
 * where an empty string means success. After a successful final approval, or a finished custom
 * step, DoGhSend looks up the rename record and, if the old contract is flagged IsGhMortgage,
 * posts both the old and the new contract through ICBCInterface.
 */
using System;
using COSystemLib.BPMWorkFlow;
using COSystemLib;
using System.Xml;
using System.Data;
using System.Web;
using System.Drawing.Imaging;
using System.Web.UI;
using ObteLix.Sales;
using COSystemLib.Base;

namespace PrideNex.Process
{
    /// <summary>
    /// 更名审批流程，销售系统
    /// </summary>
    public class RenameApprove : CustomBPMHandler
    {
        /// <summary>
        /// The default and task-id constructors fix processName to this process; the third
        /// constructor lets the caller supply a name.
        /// </summary>
        public RenameApprove()
            : base()
        {
            this.processName = "更名审批流程";
        }

        public RenameApprove(int taskid)
            : base(taskid)
        {
            this.processName = "更名审批流程";
        }

        public RenameApprove(int taskid, String processName)
            : base(taskid, processName)
        { }


        /// <summary>
        /// Runs Sales_Rename_BPM_BeforeDelete, the same procedure as BeforeDelete, and turns any
        /// result other than code 100 into an exception that blocks the reject.
        /// </summary>
        public override bool BeforeReject(bool fromBPM) //拒绝前
        {
            DataTable dataSource = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList param = new ParameterList();
                param.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                // UserID comes from the session and falls back to "1" when it is absent. A missing
                // HttpContext throws inside the try and ends as code -999.
                param.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string strSQL = "Sales_Rename_BPM_BeforeDelete";
                rc = DataSource.RunProc(strSQL, param, dataSource);
                // The first column of the first row holds "code|summary". The pipe must sit after
                // position 0, so "|x" or text with no pipe leaves rc as RunProc returned it.
                // Example: "100|OK" gives Code 100 and Summary "OK", while "200|a|b" gives Summary
                // "a", because only the second segment is kept.
                if (dataSource != null && dataSource.Rows.Count > 0)
                {
                    string strdata = dataSource.Rows[0][0].ToString();
                    if (strdata.IndexOf('|') > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(strdata.Split('|')[0]);
                        rc.Summary = strdata.Split('|')[1];
                    }
                }

            }
            catch (Exception err)
            {
                // Any failure, including a TaskID that Convert.ToInt32 cannot parse, becomes code
                // -999 with the message passed through GetReplacedMessage.
                rc.Summary = new PublicFrame().GetReplacedMessage(err.Message);
                rc.Code = -999;
            }

            if (rc.Code == 100)
            {
                return true;
            }
            else
            {
                // Throwing, rather than returning false, is how this hook stops the BPM action and
                // shows the message.
                throw new NSBPMException(rc.Summary.ToString());
            }
        }

        public override string Reject(bool fromBPM) //拒绝
        {
            DataTable dataSource = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList param = new ParameterList();
                param.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                param.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                // Reject returns the procedure's message instead of throwing; an empty string
                // means the reject went through.
                string strSQL = "Sales_Rename_BPM_Reject";
                rc = DataSource.RunProc(strSQL, param, dataSource);
                if (dataSource != null && dataSource.Rows.Count > 0)
                {
                    string strdata = dataSource.Rows[0][0].ToString();
                    if (strdata.IndexOf('|') > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(strdata.Split('|')[0]);
                        rc.Summary = strdata.Split('|')[1];
                    }
                }

            }
            catch (Exception err)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(err.Message);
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

        public override string RecedeRestart(bool fromBPM) //退回重办
        {
            DataTable dataSource = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList param = new ParameterList();
                param.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                param.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                // Return-for-redo has its own procedure; its success and failure are reported the
                // same way as in Reject.
                string strSQL = "Sales_Rename_BPM_RecedeRestart";
                rc = DataSource.RunProc(strSQL, param, dataSource);
                if (dataSource != null && dataSource.Rows.Count > 0)
                {
                    string strdata = dataSource.Rows[0][0].ToString();
                    if (strdata.IndexOf('|') > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(strdata.Split('|')[0]);
                        rc.Summary = strdata.Split('|')[1];
                    }
                }

            }
            catch (Exception err)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(err.Message);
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


        public override bool BeforeDelete(bool fromBPM) //删除前
        {
            DataTable dataSource = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList param = new ParameterList();
                param.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                param.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                // Uses the same pattern as BeforeReject: any result other than 100 throws and
                // blocks the deletion.
                string strSQL = "Sales_Rename_BPM_BeforeDelete";
                rc = DataSource.RunProc(strSQL, param, dataSource);
                if (dataSource != null && dataSource.Rows.Count > 0)
                {
                    string strdata = dataSource.Rows[0][0].ToString();
                    if (strdata.IndexOf('|') > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(strdata.Split('|')[0]);
                        rc.Summary = strdata.Split('|')[1];
                    }

                }

            }
            catch (Exception err)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(err.Message);
                rc.Code = -999;
            }

            if (rc.Code == 100)
            {
                return true;
            }
            else
            {
                throw new NSBPMException(rc.Summary.ToString());
            }
        }

        public override string TaskDelete(bool fromBPM) //删除（查看节点）
        {
            DataTable dataSource = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList param = new ParameterList();
                param.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                param.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                // Deleting from a view node and Abort both call Sales_Rename_BPM_Delete, so the
                // two have the same business effect.
                string strSQL = "Sales_Rename_BPM_Delete";
                rc = DataSource.RunProc(strSQL, param, dataSource);
                if (dataSource != null && dataSource.Rows.Count > 0)
                {
                    string strdata = dataSource.Rows[0][0].ToString();
                    if (strdata.IndexOf('|') > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(strdata.Split('|')[0]);
                        rc.Summary = strdata.Split('|')[1];
                    }
                }

            }
            catch (Exception err)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(err.Message);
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

        public override string Abort(bool fromBPM) //终止
        {
            DataTable dataSource = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList param = new ParameterList();
                param.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                param.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                // Calls the same procedure as TaskDelete.
                string strSQL = "Sales_Rename_BPM_Delete";
                rc = DataSource.RunProc(strSQL, param, dataSource);
                if (dataSource != null && dataSource.Rows.Count > 0)
                {
                    string strdata = dataSource.Rows[0][0].ToString();
                    if (strdata.IndexOf('|') > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(strdata.Split('|')[0]);
                        rc.Summary = strdata.Split('|')[1];
                    }

                }

            }
            catch (Exception err)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(err.Message);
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




        public override bool BeforeContinue(bool fromBPM)
        {
            // Continuing is always refused with this message, whatever fromBPM is.
            throw new NSBPMException("流程对应的业务已删除或已撤销");
        }

        /// <summary>
        /// 审批完成
        /// </summary>
        public override string Approved()
        {
            DataTable dataSource = new DataTable();
            ReturnCode rc = new ReturnCode();

            try
            {
                ParameterList param = new ParameterList();
                param.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                param.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string strSQL = "Sales_Rename_BPM_Approved";
                rc = DataSource.RunProc(strSQL, param, dataSource);
                if (dataSource != null && dataSource.Rows.Count > 0)
                {
                    string strdata = dataSource.Rows[0][0].ToString();
                    if (strdata.IndexOf('|') > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(strdata.Split('|')[0]);
                        rc.Summary = strdata.Split('|')[1];
                        // The contract posting runs only after the procedure reports 100, and it
                        // is keyed by TaskID (type 2).
                        if (rc.Code == 100)
                        {
                            DoGhSend(TaskID.ToString(), 2);
                        }
                    }
                }

            }
            catch (Exception err)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(err.Message);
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

        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, System.Xml.XmlDocument doc, string isSaved)
        {
            DataTable dataSource = new DataTable();
            ReturnCode rc = new ReturnCode();

            try
            {
                ParameterList param = new ParameterList();
                // The ids arrive as strings and are passed as VarChar, unlike the Int TaskID used
                // in the other handlers.
                param.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);
                param.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);
                param.addParameter("@IsSaved", SqlDbType.VarChar, 50, isSaved);
                param.addParameter("@IsFinished", SqlDbType.VarChar, 50, IsFinished);
                param.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string strSQL = "Sales_Rename_BPM_CustomBusiness";
                rc = DataSource.RunProc(strSQL, param, dataSource);
                if (dataSource != null && dataSource.Rows.Count > 0)
                {
                    string strdata = dataSource.Rows[0][0].ToString();
                    if (strdata.IndexOf('|') > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(strdata.Split('|')[0]);
                        rc.Summary = strdata.Split('|')[1];

                        // Posting happens only when this step finishes the task (IsFinished "1")
                        // and the procedure succeeded. DoGhSend then resolves the task from the
                        // StepID (type 1).
                        if (IsFinished == "1" && rc.Code == 100)
                        {
                            DoGhSend(StepID, 1);
                        }
                    }

                }

            }
            catch (Exception err)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(err.Message);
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
        /// Posts the old and new contracts of a rename through ICBCInterface when the old contract
        /// has IsGhMortgage "1". With type 2, StepOrTaskID is a TaskID; with type 1, it is a
        /// StepID, and the TaskID is first resolved from BPMInstProcSteps.
        /// </summary>
        public void DoGhSend(string StepOrTaskID, int type)
        {
            DataTable _data = new DataTable();
            // Errors in this method, including those from ICBCInterface, are caught here, so they
            // do not change the result of Approved or DoCustomBusiness.
            try
            {
                string sql = "";
                // Any type other than 1 or 2 leaves sql empty, and the failing query ends in the
                // catch below.
                if (type == 2)
                {
                    sql = @"select a.OldBusinessID,a.NewBusinessID,b.IsGhMortgage from Sales_Rename a with(nolock)
                    inner join Sales_Contract b with(nolock) on b.ID = a.OldBusinessID
                    where a.TaskID = @StepOrTaskID and a.BusinessType = 0";
                }
                else if (type == 1)
                {
                    // The step table lives in the database named by BPMDBSetting.DBName and is
                    // filtered to this process name. A StepID from another process therefore
                    // resolves no TaskID and returns no rows.
                    sql = @"declare @intTaskID int
                    select @intTaskID = TaskID from " + BPMDBSetting.DBName + @"..BPMInstProcSteps with(nolock) where StepID = @StepOrTaskID and ProcessName = '更名审批流程' 
                    select a.OldBusinessID,a.NewBusinessID,b.IsGhMortgage from Sales_Rename a with(nolock)
                    inner join Sales_Contract b with(nolock) on b.ID = a.OldBusinessID
                    where a.TaskID = @intTaskID and a.BusinessType = 0 ";
                }

                ParameterList _p = new ParameterList();
                // The id is sent as BigInt for both query shapes.
                _p.addParameter("@StepOrTaskID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(StepOrTaskID));
                DataSource.Query(sql, _p, _data);


                string oldid = "0";
                string newid = "0";
                // Only the first matching rename row with BusinessType 0 is used; if there is
                // none, nothing is posted.
                if (_data != null && _data.Rows.Count > 0)
                {
                    oldid = _data.Rows[0]["OldBusinessID"].ToString();
                    newid = _data.Rows[0]["NewBusinessID"].ToString();

                    string isGhMortgage = _data.Rows[0]["IsGhMortgage"].ToString();

                    // Both contracts are posted, the old one first and then the new one.
                    if (isGhMortgage == "1")
                    {
                        ICBCInterface g = new ICBCInterface();
                        g.PostContract(oldid);
                        g.PostContract(newid);
                    }
                }


            }
            catch (Exception err)
            {

            }
        }
    }
}
