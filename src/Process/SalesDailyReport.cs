/*
 * Connects the sales daily report workflow to the database. Each lifecycle hook that the BPM
 * engine calls on this CustomBPMHandler subclass runs one stored procedure, passing the task id
 * and the session user id: reject, restart, delete, abort, approve and the post-save hook. Each
 * hook then turns the procedure's reply into the engine's return convention. Every
 * stored-procedure hook uses the same protocol: the first cell of the first result row is read as
 * "code|message", and code 100 means success. Errors are returned as message strings, except in
 * BeforeDelete, which throws them. BeforeContinue never reaches the database and always refuses.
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
   public class SalesDailyReport:CustomBPMHandler
    {
       /// <summary>
       /// The parameterless and taskid constructors both assign the same fixed workflow name, the
       /// second one after the base constructor has run.
       /// </summary>
       public SalesDailyReport()
       {
           this.processName = "项目销售日报流程";
       }
       public SalesDailyReport(int taskid)
            : base( taskid)
        {
            this.processName = "项目销售日报流程";
        }

        /// <summary>
        /// This overload does not assign processName itself, so the name is whatever the base
        /// constructor makes of the argument.
        /// </summary>
        public SalesDailyReport(int taskid, string processName)
            : base(taskid, processName)
        {
        }


        #region 流程自定义方法

        /// <summary>
        /// 审批拒绝，需要做的相应操作
        /// </summary>
        /// <returns></returns>
        public override string Reject(bool fromBPM)
        {
            // RunProc fills this with the procedure's result set; only the cell at row 0, column 0
            // is read below.
            DataTable dtHead = new DataTable();
            // Carries the outcome. It starts as RunProc's return value, may be overwritten by the
            // code and message parsed from the result row, and is set to -999 if anything throws.
            ReturnCode code = new ReturnCode();
            try
            {
                ParameterList parameterList = new ParameterList();
                parameterList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                // The session user id is passed to a BigInt parameter as a string, with "1" used
                // when the session holds no UserID. Both parameters are built inside the try, so a
                // missing HttpContext or an unconvertible TaskID ends as code -999 instead of
                // escaping the method.
                parameterList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string _proceName = "Sales_SalesDailyReport_BPM_Reject";
                code = DataSource.RunProc(_proceName, parameterList, dtHead);
                if (dtHead != null && dtHead.Rows.Count > 0)
                {

                    string _ret = dtHead.Rows[0][0].ToString();
                
                    // The reply must look like "code|message" with the pipe past position 0.
                    // "100|OK" sets Code 100 and Summary "OK". "|OK" or a reply with no pipe
                    // leaves RunProc's own code and summary in place. Only the second segment is
                    // kept, so "5|a|b" gives message "a".
                    if (_ret.IndexOf("|") > 0)
                    {
                        code.Code = PublicFuction.CNullToInt(_ret.Split('|')[0]);
                        code.Summary = _ret.Split('|')[1];
                    }
                }
            }
            catch (Exception exc)
            {
                // Any exception, from the session lookup through parsing, becomes code -999 with
                // the message passed through GetReplacedMessage, so the caller receives text
                // rather than an exception.
                code.Summary = new PublicFrame().GetReplacedMessage(exc.Message);
                code.Code = -999;
            }

            // Engine convention: an empty string lets the rejection go ahead, and any other string
            // is the error to show. For example, the reply "-1|error text" makes this return
            // "error text".
            if (code.Code == 100) return "";
            else return code.Summary;
        }

        /// <summary>
        /// 前置任务处理
        /// </summary>
        /// <returns></returns>
        public override string RecedeRestart(bool fromBPM)
        {
            DataTable dtHead = new DataTable();
       
            ReturnCode code = new ReturnCode();

            try
            {
                ParameterList parameterList = new ParameterList();
                parameterList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                parameterList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                // This uses the same request and reply protocol as Reject, but against the restart
                // procedure; only code 100 lets the restart proceed.
                string _proceName = "Sales_SalesDailyReport_BPM_RecedeRestart";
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

            if (code.Code == 100) return "";
            else return code.Summary;
        }

        /// <summary>
        /// 删除校验
        /// </summary>
        /// <returns></returns>
        public override bool BeforeDelete(bool fromBPM)
        {
            DataTable dtHead = new DataTable();
            ReturnCode code = new ReturnCode();

            try
            {
                ParameterList parameterList = new ParameterList();
                parameterList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                parameterList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                // This is a pre-delete check. The procedure decides whether the task may be
                // deleted, and code 100 is the only value that permits it.
                string _proceName = "Sales_SalesDailyReport_BPM_BeforeDelete";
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

            // Because this hook returns bool, failure is reported by throwing NSBPMException with
            // the summary instead of returning false. A -999 produced by the catch block is
            // rethrown in the same way.
            if (code.Code == 100) return true;
            else throw new NSBPMException(code.Summary.ToString());
        }

        /// <summary>
        /// 删除任务处理
        /// </summary>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {
            DataTable dtHead = new DataTable();
            ReturnCode code = new ReturnCode();

            try
            {
                ParameterList parameterList = new ParameterList();
                parameterList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                parameterList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                // This performs the actual deletion of the task's business data through the delete
                // procedure, with the same code 100 success test.
                string _proceName = "Sales_SalesDailyReport_BPM_Delete";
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

            if (code.Code == 100) return "";
            else return code.Summary;
        }

        /// <summary>
        /// 流程取消处理
        /// </summary>
        /// <returns></returns>
        public override string Abort(bool fromBPM)
        {
            DataTable dtHead = new DataTable();
            ReturnCode code = new ReturnCode();

            try
            {
                ParameterList parameterList = new ParameterList();
                parameterList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                parameterList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                // Abort runs the same delete procedure as TaskDelete, so cancelling the workflow
                // has the same database effect as deleting the task.
                string _proceName = "Sales_SalesDailyReport_BPM_Delete";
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
            
            if (code.Code == 100) return "";
            else return code.Summary;
        }


        /// <summary>
        /// 前置任务处理校验
        /// </summary>
        /// <returns></returns>
        public override bool BeforeContinue(bool fromBPM)
        {        
            // Continuing a task of this workflow is always refused, with a message that the
            // underlying business record has been deleted or revoked.
            throw new COSystemLib.BPMWorkFlow.NSBPMException("流程对应的业务已删除或已撤销");
        }

        /// <summary>
        /// 流程审批通过，需要做的相应操作
        /// </summary>
        /// <returns></returns>
        public override string Approved()
        {
            DataTable dtHead = new DataTable();
            ReturnCode code = new ReturnCode();
            try
            {
                ParameterList parameterList = new ParameterList();
                parameterList.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                parameterList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                // This runs when the approval completes. The approved procedure receives only the
                // task and user ids and reports back through the same "code|message" reply.
                string _proceName = "Sales_SalesDailyReport_BPM_Approved";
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

            if (code.Code == 100) return "";
            else return code.Summary;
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
                // Unlike the other hooks, the ids here come from the caller as strings and go out
                // as VarChar(50) without conversion, together with the saved and finished flags;
                // this.TaskID is not read.
                parameterList.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);
                parameterList.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);
                parameterList.addParameter("@IsSaved", SqlDbType.VarChar, 50, isSaved);
                parameterList.addParameter("@IsFinished", SqlDbType.VarChar, 50, IsFinished);
                parameterList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string _proceName = "Sales_SalesDailyReport_BPM_CustomBusiness";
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

            // As in the other hooks, an empty string tells the engine the custom step succeeded,
            // and any other value is the message to show.
            if (code.Code == 100) return "";
            else return code.Summary;
        }

       #endregion
    }
}
