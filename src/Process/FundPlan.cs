/*
 * Connects a fund-plan workflow to Sales_FundPlan_BPM_* stored procedures, one for each lifecycle
 * hook. Each hook sends @TaskID and @UserID, using the session user or "1" when none is set. It
 * runs the procedure, then lets a "code|summary" reply in the first result cell replace the code
 * RunProc returned. Code 100 means success: string hooks then return an empty string, otherwise
 * the summary, and BeforeDelete returns true, otherwise it throws. RecedeRestart handles its
 * result differently and can also pass the task to an external OA interface. BeforeContinue always
 * refuses.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Xml;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;

namespace PrideNex.Process
{
    public class FundPlan : CustomBPMHandler
    {
        #region 构造函数和方法

        public FundPlan()
        {
            this.processName = "资金计划申报流程";
        }
        public FundPlan(int taskid)
            : base(taskid)
        {
            this.processName = "资金计划申报流程";
        }

        /// <summary>
        /// This constructor leaves processName as the base constructor set it, unlike the two
        /// above.
        /// </summary>
        public FundPlan(int taskid, string processName)
            : base(taskid, processName)
        { }

        #endregion


        #region 《过程处理》方法实现

        /// <summary>
        /// 010105：驳回前的业务处理
        /// </summary>
        /// <returns></returns>
        public override string Reject(bool fromBPM)
        {
            //业务处理
            DataTable dtOut = new DataTable();
            ReturnCode rtn = new ReturnCode();
            try
            {
                ParameterList plist = new ParameterList();
                plist.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                // When the session has no UserID, the user is sent as "1". The same fallback
                // appears in every hook below.
                plist.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string procName = "Sales_FundPlan_BPM_Reject";
                rtn = DataSource.RunProc(procName, plist, dtOut);
                if (dtOut != null && dtOut.Rows.Count > 0)  //处理错误信息
                {
                    string procValue1 = dtOut.Rows[0][0].ToString();
                    // For example, a cell "100|OK" gives Code 100 and an empty return, while
                    // "-5|Plan locked" returns "Plan locked". A cell with no pipe, or one that
                    // starts with a pipe, leaves the RunProc code unchanged.
                    if (procValue1.IndexOf("|") > 0)
                    {
                        rtn.Code = PublicFuction.CNullToInt(procValue1.Split('|')[0]);
                        rtn.Summary = procValue1.Split('|')[1];
                    }

                }
            }
            catch (Exception exp)
            {
                rtn.Summary = new PublicFrame().GetReplacedMessage(exp.Message);
                // An exception becomes code -999, and its message, passed through
                // GetReplacedMessage, becomes the reject message.
                rtn.Code = -999;
            }
            // Only exactly 100 counts as success. Any other value, even another positive one,
            // returns Summary as it stands.
            if (rtn.Code == 100)
            { return ""; }
            return rtn.Summary;
        }



        /// <summary>
        /// 020202：调度重启的业务处理        
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string RecedeRestart(bool fromBPM)
        {
            //业务处理
            DataTable dtOut = new DataTable();
            ReturnCode rtn = new ReturnCode();
            try
            {
                ParameterList plist = new ParameterList();
                plist.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                plist.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string procName = "Sales_FundPlan_BPM_RecedeRestart";
                // The result table is not parsed here. The code returned by RunProc decides what
                // happens next.
                rtn = DataSource.RunProc(procName, plist, dtOut);
               
                if (rtn.Code > 0)
                {
                    // The OA handoff runs only when RunProc gives a positive code and
                    // IsConnectToOA returns "1".
                    string isOA = Obtelix.Interface.HandleMinoFenOA.IsConnectToOA();
                    if (isOA == "1")
                    {
                        Obtelix.Interface.HandleMinoFenOA that = new Obtelix.Interface.HandleMinoFenOA();
                        int flag = 0;
                        // The positive code itself is used as the OA main ID, so code 2051 becomes
                        // "2051". JudgeSendToThird fills flag through ref, and DoMiddleProcess
                        // runs only when it returns true, receiving that flag.
                        string mainId = rtn.Code.ToString();
                        if (that.JudgeSendToThird(mainId, "-1", ref flag))
                        {
                            that.DoMiddleProcess("-1", mainId, flag);
                        }
                    }

                }
            }
            catch (Exception exp)
            {
                rtn.Summary = new PublicFrame().GetReplacedMessage(exp.Message);
                rtn.Code = -999;
            }
            // Only -999 from an exception produces a message. Any other code, negative ones
            // included, returns an empty string, so the restart goes on.
            if (rtn.Code == -999)
            { return rtn.Summary; }
            return "";
        }

     

        //删除前的判断
        public override bool BeforeDelete(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rtn = new ReturnCode();
            try
            {
                ParameterList plist = new ParameterList();
                plist.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                plist.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");



                string procName = "Sales_FundPlan_BPM_BeforeDelete";
                rtn = DataSource.RunProc(procName, plist, dt);
                if (dt != null && dt.Rows.Count > 0)  //处理错误信息
                {
                    string procValue = dt.Rows[0][0].ToString();
                    if (procValue.IndexOf("|") > 0)
                    {
                        rtn.Code = PublicFuction.CNullToInt(procValue.Split('|')[0]);
                        rtn.Summary = procValue.Split('|')[1];
                    }
                }
            }
            catch (Exception exp)
            {
                rtn.Summary = new PublicFrame().GetReplacedMessage(exp.Message);
                rtn.Code = -999;
            }
            // Anything other than 100, including -999, throws NSBPMException with the summary, so
            // the delete stops with that message instead of returning false.
            if (rtn.Code == 100)
            { return true; }
            else
            { throw new NSBPMException(rtn.Summary); }
        }


        /// <summary>
        /// 010106：业务删除的业务处理
        /// </summary>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rtn = new ReturnCode();
            try
            {
                ParameterList plist = new ParameterList();
                plist.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                plist.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string procName = "Sales_FundPlan_BPM_Delete";
                // Uses the same "code|summary" parsing and the same 100 test as Reject.
                rtn = DataSource.RunProc(procName, plist, dt);
                if (dt != null && dt.Rows.Count > 0)  //处理错误信息
                {
                    string procValue = dt.Rows[0][0].ToString();
                    if (procValue.IndexOf("|") > 0)
                    {
                        rtn.Code = PublicFuction.CNullToInt(procValue.Split('|')[0]);
                        rtn.Summary = procValue.Split('|')[1];
                    }
                }
            }
            catch (Exception exp)
            {
                rtn.Summary = new PublicFrame().GetReplacedMessage(exp.Message);
                rtn.Code = -999;
            }
            if (rtn.Code == 100)
            { return ""; }
            return rtn.Summary;
        }

        /// <summary>
        /// 020403：撤销中业务处理
        /// </summary>
        /// <param name="fromBPM"></param>
        public override string Abort(bool fromBPM)
        {
            //业务处理
            DataTable dt = new DataTable();
            ReturnCode rtn = new ReturnCode();
            try
            {
                ParameterList plist = new ParameterList();
                plist.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                plist.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");


                // Abort runs Sales_FundPlan_BPM_Delete, the same procedure as TaskDelete. Aborting
                // and deleting therefore run identical business handling.
                string procName = "Sales_FundPlan_BPM_Delete";
                rtn = DataSource.RunProc(procName, plist, dt);
                if (dt != null && dt.Rows.Count > 0)  //处理错误信息
                {
                    string procValue = dt.Rows[0][0].ToString();
                    if (procValue.IndexOf("|") > 0)
                    {
                        rtn.Code = PublicFuction.CNullToInt(procValue.Split('|')[0]);
                        rtn.Summary = procValue.Split('|')[1];
                    }
                }
            }
            catch (Exception exp)
            {
                rtn.Summary = new PublicFrame().GetReplacedMessage(exp.Message);
                rtn.Code = -999;
            }
            if (rtn.Code == 100)
            { return ""; }
            return rtn.Summary;
        }

        /// <summary>
        /// 03000：流程调整前业务处理
        /// </summary>
        /// <returns></returns>
        public override bool BeforeContinue(bool fromBPM)
        {
            // Continue is always refused with a message that the flow's business record has been
            // deleted or revoked.
            throw new NSBPMException("流程对应的业务已删除或已撤销");
        }
        #endregion

        #region 01011：提交一次的业务处理

        /// <summary>
        /// 01011：提交一次的业务处理
        /// </summary>        
        /// <returns></returns>
        public override string Approved()
        {
            //业务处理
            DataTable dtOut = new DataTable();
            ReturnCode rtn = new ReturnCode();
            try
            {
                ParameterList plist = new ParameterList();
                plist.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                plist.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string procName = "Sales_FundPlan_BPM_Approved";
                // The approval result follows the same rule: a "code|summary" cell can replace the
                // code, and only 100 returns an empty string.
                rtn = DataSource.RunProc(procName, plist, dtOut);
                if (dtOut != null && dtOut.Rows.Count > 0)  //处理错误信息
                {
                    string procValue = dtOut.Rows[0][0].ToString();
                    if (procValue.IndexOf("|") > 0)
                    {
                        rtn.Code = PublicFuction.CNullToInt(procValue.Split('|')[0]);
                        rtn.Summary = procValue.Split('|')[1];
                    }

                }
            }
            catch (Exception exp)
            {
                rtn.Summary = new PublicFrame().GetReplacedMessage(exp.Message);
                rtn.Code = -999;
            }
            if (rtn.Code == 100)
            { return ""; }
            return rtn.Summary;
        }
        #endregion

        #region task2 head stephead 自定义 业务   DoCustomBusiness    业务对应的方法
        /// <summary>
        /// 在流程的节点被处理之后，系统会调用本函数 
        /// </summary>
        /// <param name="TaskID">该节点所对应的流程任务标识符，是系统产生</param>
        /// <param name="StepID">该节点标识符，是系统产生</param>
        /// <param name="Method">流程操作方法</param>
        /// <param name="IsFinished">流程是否结束</param>
        /// <param name="doc">XmlDocument 对象</param> 
        /// <returns>空字符串</returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            DataTable dt = new DataTable();
            ReturnCode rtn = new ReturnCode();
            try
            {
                ParameterList plist = new ParameterList();
                // Here TaskID comes from the argument and is sent as VarChar, whereas the other
                // hooks send the member value as Int.
                plist.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);   //多个流程共用参数
                plist.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);
                plist.addParameter("@IsSaved", SqlDbType.VarChar, 50, isSaved);
                plist.addParameter("@IsFinished", SqlDbType.VarChar, 50, IsFinished);
                plist.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");

                string procName = "Sales_FundPlan_BPM_CustomBusiness";
                rtn = DataSource.RunProc(procName, plist, dt);
                if (dt != null && dt.Rows.Count > 0)  //处理错误信息
                {
                    string procValue = dt.Rows[0][0].ToString();
                    if (procValue.IndexOf("|") > 0)
                    {
                        rtn.Code = PublicFuction.CNullToInt(procValue.Split('|')[0]);
                        rtn.Summary = procValue.Split('|')[1];
                    }
                }
            }
            catch (Exception exp)
            {
                rtn.Summary = new PublicFrame().GetReplacedMessage(exp.Message);
                rtn.Code = -999;
            }
            // A success code of 100 returns an empty string. Any other code, including -999 from
            // an exception, returns the summary to the workflow.
            if (rtn.Code == 100)
            { return ""; }
            return rtn.Summary;
        }


        #endregion
    }
}
