/*
 * Implements the business side of a BPM workflow for house-purchase discount approval, extending
 * CustomBPMHandler and overriding its lifecycle hooks. Each hook (reject, recede, delete, abort,
 * approve, custom step business) runs a matching Sales_DiscountApprove_BPM_* stored procedure with
 * the task ID and session user, then reads a "code|message" status from the first result cell.
 * Code 100 means success. Anything else becomes the returned message or a thrown NSBPMException.
 * After approval, or after a finished step, the handler can build a follow-up "discount use
 * confirmation" XForm from the Sales_DiscountApprove row, post it to the BPM server, optionally
 * notify an external OA system, and copy the original task's start-step owner onto the new task.
 */
using System;
using System.Linq;
using System.Text;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using COSystemLib;
using System.Data;
using System.IO;
using System.Xml;
using System.Web;
using System.Data.SqlClient;
using Newtonsoft.Json;
using System.Net.Mail;
using System.Security;

namespace PrideNex.Process
{
    /// <summary>
    /// Handler bound to one BPM task through the base class's TaskID. Every override returns an
    /// empty string or true on success, and an error message or exception otherwise.
    /// </summary>
    public class ReserveDiscountApprove : CustomBPMHandler
    {
        /// <summary>
        /// The parameterless and task-ID constructors both fix processName to the discount-approval
        /// process name, so the base class resolves this handler against that process.
        /// </summary>
        public ReserveDiscountApprove()
        {
            this.processName = "购房折扣审批流程";
        }

        public ReserveDiscountApprove(int taskid)
            : base(taskid)
        {
            this.processName = "购房折扣审批流程";
        }

        /// <summary>
        /// Unlike the other two constructors, this one leaves the process name to whatever the
        /// caller passes to the base.
        /// </summary>
        public ReserveDiscountApprove(int taskid, string processName)
            : base(taskid, processName)
        {
        }

        /// <summary>
        /// Runs the reject procedure for this task. It returns "" when the status code is 100, and
        /// otherwise the procedure's message or the exception text.
        /// </summary>
        public override string Reject(bool fromBPM)
        {
            DataTable dt = new DataTable();           
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList param = new ParameterList();
                // TaskID is converted to int for the procedure, so a non-numeric TaskID throws
                // here and ends in the -999 branch.
                param.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                // Falls back to user ID "1" when no UserID is in the session. If
                // HttpContext.Current is null, this line throws and the catch turns it into code
                // -999.
                param.addParameter("@UserID", SqlDbType.BigInt, 0, (System.Web.HttpContext.Current.Session["UserID"] != null) ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");

                string strSql = "Sales_DiscountApprove_BPM_Reject";

                // RunProc fills dt and supplies an initial ReturnCode. The status row read below
                // can override both Code and Summary.
                rc = DataSource.RunProc(strSql, param, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string strRunProceStatus = dt.Rows[0][0].ToString();
                    // The status is parsed only if a '|' appears after position 0. For example,
                    // "100|OK" gives Code 100 and Summary "OK". With "|x" or no pipe at all, rc
                    // keeps what RunProc returned.
                    if (strRunProceStatus.IndexOf("|") > 0)
                    {
                        // Only the first two pipe-separated parts are used. "200|a|b" yields Code
                        // 200 and Summary "a".
                        rc.Code = PublicFuction.CNullToInt(strRunProceStatus.Split('|')[0]);
                        rc.Summary = strRunProceStatus.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including one from parameter building or the session lookup, is
                // folded into a failure result instead of propagating to the BPM engine.
                rc.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(e.Message);
                rc.Code = -999;
            }

            // 100 is the only success code. Every other value, including -999 from the catch,
            // returns the Summary text to the engine.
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
        /// Same call-and-parse pattern as Reject, but it runs the recede/restart procedure for this
        /// task.
        /// </summary>
        public override string RecedeRestart(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList param = new ParameterList();
                param.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                param.addParameter("@UserID", SqlDbType.BigInt, 0, (System.Web.HttpContext.Current.Session["UserID"] != null) ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");

                string strSql = "Sales_DiscountApprove_BPM_RecedeRestart";

                rc = DataSource.RunProc(strSql, param, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string strRunProceStatus = dt.Rows[0][0].ToString();
                    if (strRunProceStatus.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(strRunProceStatus.Split('|')[0]);
                        rc.Summary = strRunProceStatus.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                rc.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(e.Message);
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
        /// Runs the before-delete check. Unlike the string-returning hooks, a failure never returns
        /// false: it throws NSBPMException carrying the summary, so the engine sees the deletion
        /// refused through an exception.
        /// </summary>
        public override bool BeforeDelete(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList param = new ParameterList();
                param.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                param.addParameter("@UserID", SqlDbType.BigInt, 0, (System.Web.HttpContext.Current.Session["UserID"] != null) ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");

                string strSql = "Sales_DiscountApprove_BPM_BeforeDelete";

                rc = DataSource.RunProc(strSql, param, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string strRunProceStatus = dt.Rows[0][0].ToString();
                    if (strRunProceStatus.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(strRunProceStatus.Split('|')[0]);
                        rc.Summary = strRunProceStatus.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                rc.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(e.Message);
                rc.Code = -999;
            }

            // A code of 100 is the only way this method returns normally. Exceptions from the
            // procedure call were already caught and turned into code -999, which then leads to
            // the throw below.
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
        /// Runs the delete procedure for the task and reports "" on code 100, otherwise the
        /// message.
        /// </summary>
        public override string TaskDelete(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList param = new ParameterList();
                param.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                param.addParameter("@UserID", SqlDbType.BigInt, 0, (System.Web.HttpContext.Current.Session["UserID"] != null) ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");

                string strSql = "Sales_DiscountApprove_BPM_Delete";

                rc = DataSource.RunProc(strSql, param, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string strRunProceStatus = dt.Rows[0][0].ToString();
                    if (strRunProceStatus.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(strRunProceStatus.Split('|')[0]);
                        rc.Summary = strRunProceStatus.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                rc.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(e.Message);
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
        /// Abort shares the delete path: it invokes the same stored procedure as TaskDelete, so
        /// aborting and deleting have identical database effects here.
        /// </summary>
        public override string Abort(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList param = new ParameterList();
                param.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                param.addParameter("@UserID", SqlDbType.BigInt, 0, (System.Web.HttpContext.Current.Session["UserID"] != null) ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");

                string strSql = "Sales_DiscountApprove_BPM_Delete";

                rc = DataSource.RunProc(strSql, param, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string strRunProceStatus = dt.Rows[0][0].ToString();
                    if (strRunProceStatus.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(strRunProceStatus.Split('|')[0]);
                        rc.Summary = strRunProceStatus.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                rc.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(e.Message);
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
        /// Continuing this process is always refused. The exception message tells the engine the
        /// underlying business record was deleted or cancelled.
        /// </summary>
        public override bool BeforeContinue(bool fromBPM)
        {
            throw new NSBPMException("流程对应的业务已删除或已撤销");
        }

        /// <summary>
        /// Runs the approval procedure. If that returns without an exception, it also tries to
        /// start the follow-up discount-use confirmation process for the same task ID.
        /// </summary>
        public override string Approved()
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList param = new ParameterList();
                param.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(this.TaskID));
                param.addParameter("@UserID", SqlDbType.BigInt, 0, (System.Web.HttpContext.Current.Session["UserID"] != null) ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");

                string strSql = "Sales_DiscountApprove_BPM_Approved";

                rc = DataSource.RunProc(strSql, param, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string strRunProceStatus = dt.Rows[0][0].ToString();
                    if (strRunProceStatus.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(strRunProceStatus.Split('|')[0]);
                        rc.Summary = strRunProceStatus.Split('|')[1];
                    }
                }

                //添加购房折扣使用确认流程
                string strXml = GetDiscountUseConfirmXML(this.TaskID);

                // The confirmation XML is empty unless the approval row has a positive special
                // discount and HouseID 0. Posting is skipped otherwise. The post happens whatever
                // status code the approval procedure reported; it is skipped only when an
                // exception occurs first.
                if (strXml.Length > 0)
                {
                    DiscountUseConfirmXMLPost(strXml);
                }
            }
            catch (Exception e)
            {
                rc.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(e.Message);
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
        /// Called for custom step business. All identifiers arrive as strings and are passed to the
        /// procedure as VarChar(50), together with the save and finished flags.
        /// </summary>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList param = new ParameterList();
                param.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);
                param.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);
                param.addParameter("@IsSaved", SqlDbType.VarChar, 50, isSaved);
                param.addParameter("@IsFinished", SqlDbType.VarChar, 50, IsFinished);
                param.addParameter("@UserID", SqlDbType.BigInt, 0, (System.Web.HttpContext.Current.Session["UserID"] != null) ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");

                string strSql = "Sales_DiscountApprove_BPM_CustomBusiness";

                rc = DataSource.RunProc(strSql, param, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string strRunProceStatus = dt.Rows[0][0].ToString();
                    if (strRunProceStatus.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(strRunProceStatus.Split('|')[0]);
                        rc.Summary = strRunProceStatus.Split('|')[1];
                    }
                }

                // 正式添加
                if (StepID != "" && IsFinished == "1")
                {
                    // The confirmation process is launched only for a finished step with a known
                    // StepID. The StepID overload finds the approval row through the BPM step
                    // table instead of this handler's TaskID.
                    string strXml = GetDiscountUseConfirmXML(StepID);

                    if (strXml.Length > 0)
                    {
                        DiscountUseConfirmXMLPost(strXml);
                    }
                }
            }
            catch (Exception e)
            {
                rc.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(e.Message);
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
        /// 购房折扣使用确认流程
        /// </summary>
        /// <param name="TaskID"></param>
        private string GetDiscountUseConfirmXML(int TaskID)
        {
            // Builds the confirmation XForm from the Sales_DiscountApprove row for the given task.
            // An empty string means no follow-up is needed. Callers test Length > 0 to decide
            // whether to post.
            StringBuilder xml = new StringBuilder();
            DataTable dt = new DataTable();
            // Only the first matching row is used if the query returns several.
            string strSql = @"select a.DraftPerson,a.DraftAccount, a.PrecinctID,a.PrecinctName,a.HouseID,a.HouseName,a.CustomerID,a.CustomerName,a.DiscountSpecial 
from Sales_DiscountApprove a 
where a.TaskID = @TaskID 
";

            ParameterList param = new ParameterList();
            param.addParameter("@TaskID", SqlDbType.Int, 0, TaskID); 

            DataSource.Query(strSql, param, dt);

            if (dt != null && dt.Rows.Count > 0)
            {
                // Both conditions must hold. DiscountSpecial is parsed from its string form and
                // must exceed 0, and HouseID must read exactly "0". For example, DiscountSpecial
                // 5000 with HouseID 0 builds the form, while DiscountSpecial 0 or HouseID 17
                // returns "".
                if (Convert.ToDecimal(dt.Rows[0]["DiscountSpecial"].ToString()) > 0 && dt.Rows[0]["HouseID"].ToString() == "0")
                {
                    xml.Append("<?xml version=\"1.0\"?>");
                    xml.Append("<XForm>");
                    xml.Append("  <Header>");
                    xml.Append("    <Method>Post</Method>");
                    xml.Append("    <ProcessName>购房特殊折扣使用确认流程</ProcessName>");
                    xml.Append("    <Action>提交</Action>");
                    xml.Append("    <OwnerMemberFullName></OwnerMemberFullName>");
                    xml.Append("    <Comment>提交</Comment>");
                    // The upload GUID is a fixed literal, so every posted form carries the same
                    // value.
                    xml.Append("    <UploadFileGuid>E6233247-3137-432A-9802-0DD119348E26</UploadFileGuid>");
                    xml.Append("    <DeleteAttachList></DeleteAttachList>");
                    xml.Append("    <DraftGuid></DraftGuid>");
                    xml.Append("  </Header>");
                    xml.Append("  <FormData>");
                    xml.Append("    <Sales_BPM_DiscountUseConfirm>");
                    // Free-text fields go through SecurityElement.Escape so characters like & and
                    // < stay valid XML. Numeric ID columns are inserted unescaped.
                    xml.Append("      <ProjectName>" + SecurityElement.Escape(dt.Rows[0]["PrecinctName"].ToString()) + "</ProjectName>");
                    xml.Append("      <ProjectID>" + dt.Rows[0]["PrecinctID"].ToString() + "</ProjectID>");
                    // The title concatenates house name, a space and customer name, and escapes
                    // them as one string.
                    xml.Append("      <Title>折扣使用确认：" + SecurityElement.Escape(dt.Rows[0]["HouseName"].ToString() + " " + dt.Rows[0]["CustomerName"].ToString()) + "</Title>");
                    xml.Append("      <TaskID></TaskID>");
                    xml.Append("      <IsCanceled>0</IsCanceled>");
                    xml.Append("      <IsSubmitCheck>0</IsSubmitCheck>");
                    // Timestamps come from the web server's local clock at build time, not from
                    // the database row.
                    xml.Append("      <OpDate>" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "</OpDate>");
                    // The operator is the session user, with the same fallback to "1" used for the
                    // stored procedure calls.
                    xml.Append("      <OpUserId>" + ((HttpContext.Current.Session["UserID"] != null) ? HttpContext.Current.Session["UserID"].ToString() : "1") + "</OpUserId>");
                    xml.Append("      <ContractID>0</ContractID>");
                    // Links the new confirmation form back to the approval task that produced it.
                    // UpdateOwner later reads this value from the saved form table.
                    xml.Append("      <DiscountApproveTaskID>" + TaskID.ToString() + "</DiscountApproveTaskID>");
                    xml.Append("      <ApplyRoleName>申请项目公司负责人</ApplyRoleName>");
                    xml.Append("      <ApplyFinanceRoleName>申请项目公司财务负责人</ApplyFinanceRoleName>");
                    xml.Append("      <ApplyDate>" + DateTime.Now.ToString("yyyy-MM-dd") + "</ApplyDate>");
                    xml.Append("      <CustomerName>" + SecurityElement.Escape(dt.Rows[0]["CustomerName"].ToString()) + "</CustomerName>");
                    xml.Append("      <CustomerID>" + dt.Rows[0]["CustomerID"].ToString() + "</CustomerID>");
                    xml.Append("      <HouseName>" + SecurityElement.Escape(dt.Rows[0]["HouseName"].ToString()) + "</HouseName>");
                    xml.Append("      <HouseID>" + dt.Rows[0]["HouseID"].ToString() + "</HouseID>");
                    xml.Append("      <EmployeePerson></EmployeePerson>");
                    xml.Append("      <DiscountApplyAmount>" + dt.Rows[0]["DiscountSpecial"].ToString() + "</DiscountApplyAmount>");
                    xml.Append("      <ActualTotalAmount>0</ActualTotalAmount>");
                    xml.Append("      <TotalUsedAmount>0</TotalUsedAmount>");                    
                    xml.Append("      <DraftPerson>" + SecurityElement.Escape(dt.Rows[0]["DraftPerson"].ToString()) + "</DraftPerson>");
                    xml.Append("      <DraftAccount>" + SecurityElement.Escape(dt.Rows[0]["DraftAccount"].ToString()) + "</DraftAccount>");
                    xml.Append("      <CreateDate>" + DateTime.Now.ToString("yyyy-MM-dd") + "</CreateDate>");
                    xml.Append("      <IMWake>0</IMWake>");
                    xml.Append("      <EMailWake>0</EMailWake>");
                    xml.Append("      <SMSWake>0</SMSWake>");
                    xml.Append("    </Sales_BPM_DiscountUseConfirm>");
                    xml.Append("    <Sales_BPM_CouponsUseDetail>");                    
                    xml.Append("    </Sales_BPM_CouponsUseDetail>");
                    xml.Append("  </FormData>");
                    xml.Append("</XForm>");
                }
            }

            return xml.ToString();
        }

        /// <summary>
        /// 购房折扣使用确认流程
        /// </summary>
        /// <param name="StepID"></param>
        private string GetDiscountUseConfirmXML(string StepID)
        {
            // StepID variant of the builder. It locates the approval record by joining to the BPM
            // step table and additionally fills the Department fields.
            StringBuilder xml = new StringBuilder();
            DataTable dt = new DataTable();
            // The BPM database name is spliced into the SQL from BPMDBSetting.DBName, using the
            // database..table form so the query crosses into that database.
            string strSql = @"select a.Department,a.DepartmentFullName, a.DraftPerson,a.DraftAccount, a.TaskID,a.PrecinctID,a.PrecinctName,a.HouseID,a.HouseName,a.CustomerID,a.CustomerName,a.DiscountSpecial 
from Sales_DiscountApprove a 
inner join " + BPMDBSetting.DBName + @"..BPMInstProcSteps b on a.TaskID = b.TaskID   
where b.StepID = @StepID 
";

            ParameterList param = new ParameterList();
            // The VarChar size is set to the StepID length plus one. An empty StepID therefore
            // gives size 1.
            param.addParameter("@StepID", SqlDbType.VarChar, StepID.Length + 1, StepID);          

            DataSource.Query(strSql, param, dt);

            if (dt != null && dt.Rows.Count > 0)
            {
                // Same gating rule as the TaskID overload: positive special discount and HouseID
                // "0", otherwise "" is returned.
                if (Convert.ToDecimal(dt.Rows[0]["DiscountSpecial"].ToString()) > 0 && dt.Rows[0]["HouseID"].ToString() == "0")
                {
                    xml.Append("<?xml version=\"1.0\"?>");
                    xml.Append("<XForm>");
                    xml.Append("  <Header>");
                    xml.Append("    <Method>Post</Method>");
                    xml.Append("    <ProcessName>购房特殊折扣使用确认流程</ProcessName>");
                    xml.Append("    <Action>提交</Action>");
                    xml.Append("    <OwnerMemberFullName></OwnerMemberFullName>");
                    xml.Append("    <Comment>提交</Comment>");
                    xml.Append("    <UploadFileGuid>E6233247-3137-432A-9802-0DD119348E26</UploadFileGuid>");
                    xml.Append("    <DeleteAttachList></DeleteAttachList>");
                    xml.Append("    <DraftGuid></DraftGuid>");
                    xml.Append("  </Header>");
                    xml.Append("  <FormData>");
                    xml.Append("    <Sales_BPM_DiscountUseConfirm>");
                    xml.Append("      <ProjectName>" + SecurityElement.Escape(dt.Rows[0]["PrecinctName"].ToString()) + "</ProjectName>");
                    xml.Append("      <ProjectID>" + dt.Rows[0]["PrecinctID"].ToString() + "</ProjectID>");
                    xml.Append("      <Title>折扣使用确认：" + SecurityElement.Escape(dt.Rows[0]["HouseName"].ToString() + " " + dt.Rows[0]["CustomerName"].ToString()) + "</Title>");
                    xml.Append("      <TaskID></TaskID>");
                    xml.Append("      <IsCanceled>0</IsCanceled>");
                    xml.Append("      <IsSubmitCheck>0</IsSubmitCheck>");
                    xml.Append("      <OpDate>" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "</OpDate>");
                    xml.Append("      <OpUserId>" + ((HttpContext.Current.Session["UserID"] != null) ? HttpContext.Current.Session["UserID"].ToString() : "1") + "</OpUserId>");
                    xml.Append("      <ContractID>0</ContractID>");
                    // The approval task ID comes from the joined row here, because this overload
                    // receives only a step ID.
                    xml.Append("      <DiscountApproveTaskID>" + dt.Rows[0]["TaskID"].ToString() + "</DiscountApproveTaskID>");
                    xml.Append("      <ApplyRoleName>申请项目公司负责人</ApplyRoleName>");
                    xml.Append("      <ApplyFinanceRoleName>申请项目公司财务负责人</ApplyFinanceRoleName>");
                    xml.Append("      <ApplyDate>" + DateTime.Now.ToString("yyyy-MM-dd") + "</ApplyDate>");
                    xml.Append("      <CustomerName>" + SecurityElement.Escape(dt.Rows[0]["CustomerName"].ToString()) + "</CustomerName>");
                    xml.Append("      <CustomerID>" + dt.Rows[0]["CustomerID"].ToString() + "</CustomerID>");
                    xml.Append("      <HouseName>" + SecurityElement.Escape(dt.Rows[0]["HouseName"].ToString()) + "</HouseName>");
                    xml.Append("      <HouseID>" + dt.Rows[0]["HouseID"].ToString() + "</HouseID>");
                    xml.Append("      <EmployeePerson></EmployeePerson>");
                    xml.Append("      <DiscountApplyAmount>" + dt.Rows[0]["DiscountSpecial"].ToString() + "</DiscountApplyAmount>");
                    xml.Append("      <ActualTotalAmount>0</ActualTotalAmount>");
                    xml.Append("      <TotalUsedAmount>0</TotalUsedAmount>");
                    // Department values go through CNullToStr before escaping, unlike the other
                    // text columns, which use ToString directly.
                    xml.Append("      <Department>" + SecurityElement.Escape(PublicFuction.CNullToStr(dt.Rows[0]["Department"])) + "</Department>");
                    xml.Append("      <DepartmentFullName>" + SecurityElement.Escape(PublicFuction.CNullToStr(dt.Rows[0]["DepartmentFullName"])) + "</DepartmentFullName>");
                    xml.Append("      <DraftPerson>" + SecurityElement.Escape(dt.Rows[0]["DraftPerson"].ToString()) + "</DraftPerson>");
                    xml.Append("      <DraftAccount>" + SecurityElement.Escape(dt.Rows[0]["DraftAccount"].ToString()) + "</DraftAccount>");
                    xml.Append("      <CreateDate>" + DateTime.Now.ToString("yyyy-MM-dd") + "</CreateDate>");
                    xml.Append("      <IMWake>0</IMWake>");
                    xml.Append("      <EMailWake>0</EMailWake>");
                    xml.Append("      <SMSWake>0</SMSWake>");
                    xml.Append("    </Sales_BPM_DiscountUseConfirm>");
                    xml.Append("    <Sales_BPM_CouponsUseDetail>");
                    xml.Append("    </Sales_BPM_CouponsUseDetail>");
                    xml.Append("  </FormData>");
                    xml.Append("</XForm>");
                }
            }

            return xml.ToString();
        }

        //根据xml结构文件内容及xml路径查找指定节点数据
        private string GetNodeValueFromXmlByPath(XmlDocument doc, string nodePath)
        {
            // Returns the inner text of the first node matching the XPath, or "" when the path is
            // absent. For example, the built forms have no Header/PID node, so a PID lookup yields
            // "".
            XmlNode xmlNode = doc.SelectSingleNode(nodePath);
            if (xmlNode != null)
            {
                return xmlNode.InnerText;
            }
            else
            {
                return "";
            }
        }

        //根据请求的方法重构xml文件内容
        private Stream RebuildXmlDocStream(XmlDocument doc, string method, out int UrgentLevel)
        {
            // For draft saves, every BPM_DynamicStepInfo child of FormData is removed before
            // posting. The loop runs backwards so removing a child does not shift the indexes
            // still to be visited.
            if ("SaveAsDraft".Equals(method) || "SaveDraft".Equals(method))//针对草稿去掉动态步骤信息
            {
                XmlNode formDataNode = doc.SelectSingleNode("XForm/FormData");
                for (int j = formDataNode.ChildNodes.Count - 1; j >= 0; j--)
                {
                    XmlNode childNode = formDataNode.ChildNodes[j];
                    if ("BPM_DynamicStepInfo".Equals(childNode.Name))
                    {
                        childNode.ParentNode.RemoveChild(childNode);
                    }
                }
            }

            // UrgentLevel stays -1 unless the action text carries a '$' suffix.
            UrgentLevel = -1;
            XmlNode actionNode = doc.SelectSingleNode("XForm/Header/Action");
            if (actionNode != null)
            {
                string actionStr = actionNode.InnerText;
                string actionPara = "";
                // Matches only when '$' is followed by exactly one character. For "Submit$3",
                // IndexOf is 6, and 6 + 2 equals the length 8. The action becomes "Submit" and the
                // level becomes 3. The forms built here use a plain action, so the level stays -1.
                if ((actionStr.IndexOf("$") + 2) == actionStr.Length)
                {
                    actionPara = actionStr.Substring(0, actionStr.IndexOf("$"));
                    // The single character after '$' is converted with CNullToInt and becomes the
                    // urgency level. The action node is rewritten without the suffix.
                    UrgentLevel = PublicFuction.CNullToInt(actionStr.Substring(actionStr.IndexOf("$") + 1, 1));
                    actionNode.InnerText = actionPara;
                }
            }

            // The modified document is serialized into a new MemoryStream. The caller owns this
            // stream and closes it after posting.
            Stream stream = new MemoryStream();
            //将xml转换为stream
            doc.Save(stream);
            return stream;
        }

        //根据父节点下所有孩子节点名称获取该节点指定值
        private string GetNodeValueFromParentNode(string nodeName, XmlNode parentNode)
        {
            // Searches each direct child of parentNode for a child named nodeName and returns the
            // first non-empty text. It returns "" when the parent is null or nothing matches.
            string nodeValue = "";
            if (parentNode != null)
            {
                // Children are checked in document order. Here the Sales_BPM_DiscountUseConfirm
                // section comes before Sales_BPM_CouponsUseDetail, so its values win.
                foreach (XmlNode node in parentNode.ChildNodes)
                {
                    XmlNode firstNode = node.SelectSingleNode(nodeName);
                    if (firstNode != null)
                    {
                        string tempV = firstNode.InnerText;
                        // Empty matches are skipped, so a blank node in an earlier section does
                        // not hide a filled one later.
                        if (tempV.Length > 0)
                        {
                            nodeValue = tempV;
                            break;
                        }
                    }
                }
            }
            return nodeValue;
        }

        /// <summary>
        /// Routes a posted task to the external OA helper. Saves go to DoOtherSave, and other
        /// methods go to start, middle or end processing depending on which IDs are set.
        /// </summary>
        private void DoOtherProcess(string TaskID, string StepID, string Method, string IsFinished, string Title, int Level, int RecordID, string IsSaved)
        {
            Obtelix.Interface.HandleMinoFenOA util = new Obtelix.Interface.HandleMinoFenOA();

            // A save is forwarded only when IsSaved is "1" and a step ID exists. Otherwise a save
            // does nothing here.
            if (Method.ToLower() == "save")
            {
                if (IsSaved == "1" && StepID != "")
                {
                    util.DoOtherSave(StepID);
                }
            }
            else
            {             
                int newOAType = 0;
                // JudgeSendToThird decides whether this task goes to the third-party system and
                // sets newOAType through ref. When it returns false, nothing further is sent.
                if (util.JudgeSendToThird(StepID, TaskID, ref newOAType))
                {
                    // No step ID with a real task ID counts as a process start. The confirmation
                    // post passes PID "" and the new task ID, so it takes this branch when the OA
                    // judge allows it.
                    if (StepID == "" && TaskID != "-1")
                    {
                        util.DoStartProcess(TaskID, StepID, Title, Level, RecordID, newOAType);
                    }
                    else if (StepID != "" && TaskID == "-1" && IsFinished == "0")
                    {
                        // A step ID with task "-1" and IsFinished "0" is treated as an
                        // intermediate step.
                        util.DoMiddleProcess(TaskID, StepID, newOAType);
                    }
                    else if (StepID != "" && TaskID == "-1" && IsFinished == "1")
                    {
                        // A step ID with task "-1" and IsFinished "1" is treated as the final
                        // step.
                        util.DoEndProcess(TaskID, StepID, RecordID, newOAType);
                    }
                }
            }
        }

        //购房折扣使用确认流程
        private void DiscountUseConfirmXMLPost(string xml)
        {
            // Posts a generated confirmation XForm to the BPM server. When OA integration is on
            // ("1"), it first checks the OA connection and silently gives up if that check fails.
            string IsConnectToOA = Obtelix.Interface.HandleMinoFenOA.IsConnectToOA();
            bool getRet = true;

            // If integration is off, getRet stays true and the post goes ahead without a
            // connection test.
            if ("1".Equals(IsConnectToOA))
            {
                getRet = new Obtelix.Interface.SolvoZaOAProcess().TestConnection();
            }
            // A failed OA connection ends the method with no error reported, so the approval
            // result is unaffected.
            if (!getRet)
            {
                //连接对方数据库不成功，未连接成功
                return;
            }
            XmlDocument doc = new XmlDocument();
            // Setting XmlResolver to null makes the parser skip resolving external resources while
            // loading the string.
            doc.XmlResolver = null;
            byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(xml);
            Stream sin = new MemoryStream(byteArray);
            //将string文本转换为xml格式数据
            doc.Load(sin);
            var currentNodePath = "";
            // PID is read from the header, and currentNodePath receives the same value. The
            // generated forms have no PID node, so PID is "".
            string PID = currentNodePath = GetNodeValueFromXmlByPath(doc, "XForm/Header/PID");
            string method = GetNodeValueFromXmlByPath(doc, "XForm/Header/Method");
            string fileGuid = GetNodeValueFromXmlByPath(doc, "XForm/Header/UploadFileGuid");
            string deleteAttach = GetNodeValueFromXmlByPath(doc, "XForm/Header/DeleteAttachList");
            string draftGuid = GetNodeValueFromXmlByPath(doc, "XForm/Header/DraftGuid");
            // Initialized here and overwritten by RebuildXmlDocStream through out, before the
            // post.
            int UrgentLevel = -1;
            System.IO.Stream ms = null;
            BPM.Client.BPMConnection conn = new BPM.Client.BPMConnection();
            try
            {
                // The connection must be opened before RebuildXmlDocStream and Post run, and the
                // finally block closes it on every path.
                conn.WebOpen();//链接BPM服务器 并返回BPMConnection对象  
                //重构xml文档内容  
                ms = RebuildXmlDocStream(doc, method, out UrgentLevel);
                // Post sends the rebuilt XForm stream through the open connection. The returned
                // PostResult supplies the new task ID and a result type used below.
                BPM.Client.PostResult st = BPM.Client.BPMProcess.Post(conn, ms); //将内容及文件上传至BPM服务器 并返回PostResult 对象
                #region 写入OA相关数据
                string TaskID = "";
                string TaskStatus = "";
                string IsFinished = "";
                TaskID = st.TaskID.ToString();
                // Result types are compared as lowercase strings. "taskfinishedapproved" gives
                // TaskStatus "1" and IsFinished "0", "saved" gives TaskStatus "0" and IsFinished
                // "1", and any other type gives "0" for both.
                if (st.PostResultType.ToString().ToLower() == "taskfinishedapproved")
                {
                    TaskStatus = "1";
                    IsFinished = "0";
                }
                else if (st.PostResultType.ToString().ToLower() == "saved")
                {
                    TaskStatus = "0";
                    IsFinished = "1";
                }
                else
                {
                    TaskStatus = "0";
                    IsFinished = "0";
                }
                //处理与其他系统的交互
                if (IsConnectToOA == "1")
                {
                    // The title, level and record ID are looked up among the FormData sections.
                    // The built forms contain Title but no Level or RecordID nodes.
                    XmlNode xFormNode = doc.SelectSingleNode("XForm/FormData");
                    String Title = "";
                    Title = GetNodeValueFromParentNode("Title", xFormNode);
                    int Level = 0;
                    // A missing or non-numeric Level parses to 0.
                    int.TryParse(GetNodeValueFromParentNode("Level", xFormNode), out Level);
                    // Level 0 defaults to 3. Since the generated forms have no Level node, the OA
                    // call always receives 3 from them.
                    if (Level == 0)
                    {
                        Level = 3;
                    }
                    int RecordID = 0;
                    int.TryParse(GetNodeValueFromParentNode("RecordID", xFormNode), out RecordID);
                    // Arguments are positional. This method's TaskStatus fills DoOtherProcess's
                    // IsFinished parameter, and its IsFinished fills the IsSaved parameter.
                    DoOtherProcess(TaskID, PID, method, TaskStatus, Title, Level, RecordID, IsFinished);
                }

                // Runs after the post even when OA integration is off, so the new task's ownership
                // is adjusted either way.
                UpdateOwner(TaskID);

                #endregion

            }
            catch (BPM.BPMException)
            {

            }
            finally
            {
                // Only BPM.BPMException is swallowed above. Other exceptions still pass through
                // this finally block and reach the caller's catch, which reports code -999.
                conn.Close();//关闭BPM服务器链接 设定物理文件删除
                if (ms != null)
                {
                    ms.Close();
                }
            }
        }

        /// <summary>
        /// Copies ownership from the originating approval task to a newly posted confirmation task,
        /// using the approval task ID stored in the Sales_BPM_DiscountUseConfirm row.
        /// </summary>
        private void UpdateOwner(string TaskID)
        {
            // The batch acts only when the linked approval row has DiscountSpecial > 0 and HouseID
            // = 0, matching the rule used when building the form. It copies OwnerPosition and
            // OwnerAccount from the approval task's '开始' step onto the new task's '开始' step and
            // its task record. It also sets HandlerAccount on the new task's '是否无房产' step.
            string strSql = @"
DECLARE @DiscountApproveTaskID	INT 
DECLARE @OwnerPosition			VARCHAR(200) 
DECLARE @OwnerAccount			VARCHAR(200) 
SELECT @DiscountApproveTaskID = DiscountApproveTaskID FROM Sales_BPM_DiscountUseConfirm WHERE TaskID = @TaskID 

IF EXISTS(SELECT 1 FROM Sales_DiscountApprove WHERE TaskID = @DiscountApproveTaskID AND DiscountSpecial > 0 AND HouseID = 0) 
BEGIN 
    SELECT @OwnerPosition = OwnerPosition,@OwnerAccount = OwnerAccount  
    FROM " + BPMDBSetting.DBName + @"..BPMInstProcSteps WHERE TaskID = @DiscountApproveTaskID AND NodeName = '开始' 
    UPDATE " + BPMDBSetting.DBName + @"..BPMInstProcSteps SET OwnerPosition = @OwnerPosition,OwnerAccount = @OwnerAccount,HandlerAccount = @OwnerAccount 
    WHERE TaskID = @TaskID AND NodeName = '开始' 
   UPDATE " + BPMDBSetting.DBName + @"..BPMInstProcSteps SET HandlerAccount = @OwnerAccount 
    WHERE TaskID = @TaskID AND NodeName = '是否无房产' 
    UPDATE " + BPMDBSetting.DBName + @"..BPMInstTasks SET OwnerPosition = @OwnerPosition,OwnerAccount = @OwnerAccount 
    WHERE TaskID = @TaskID 
 END 
";

            ParameterList param = new ParameterList();
            // TaskID arrives as the string from PostResult and is bound as an Int parameter, so it
            // must hold a numeric value.
            param.addParameter("@TaskID", SqlDbType.Int, 0, TaskID);

            DataSource.Execute(strSql, param);
        }
    }
}
