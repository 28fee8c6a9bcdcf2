/*
 * Keeps the IsAudit and AuditDate columns of a Wygl_Equip_MaintainPlanPrimary row in step with a
 * workflow task by overriding the CustomBPMHandler hooks. DoCustomBusiness finds the row by the
 * PlanID in the submitted form XML, and on the first step it links that row to the task through
 * CheckTaskID. Reject, Approved, Abort, Continue, BeforeDelete and BeforeAbort find rows by that
 * CheckTaskID alone, so they only affect a plan once the first-step update has run. The string
 * hooks return an empty string when DataSource reports code 100, and the error summary otherwise.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using System.Web.UI.WebControls;
using System.Xml;
namespace PrideNex.Process
{
    /// <summary>
    /// 设施设备维保计划审核流程
    /// </summary>
    public class MaintainPlanPrimaryCheck : CustomBPMHandler
    {

        #region Construction and Destruction       
        public MaintainPlanPrimaryCheck()
            : base()
        {
            this.processName = "设施设备维保计划审核流程";
        }

        public MaintainPlanPrimaryCheck(int taskid)
            : base(taskid)
        {
            this.processName = "设施设备维保计划审核流程";
        }

        /// <summary>
        /// The processName argument goes to the base constructor, then the field is set to the same
        /// fixed name the other two constructors use.
        /// </summary>
        public MaintainPlanPrimaryCheck(int taskid, string processName)
            : base(taskid, processName)
        {
            this.processName = "设施设备维保计划审核流程";
        }

        #endregion
        /// <summary>
        /// 执行自定义业务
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


            ReturnCode res = new ReturnCode();
            try
            {


                //获取维保计划的ID
                long CheckID = 0;
                // If the PlanID node is missing, CheckID stays 0, so the update below matches no
                // row with ID 0.
                XmlNode node = doc.SelectSingleNode("XForm/FormData/BPM_LC_设施设备维保计划审核/PlanID");

                if (node != null)
                {
                    CheckID = PublicFuction.CNullToInt64(node.InnerText.Trim());
                }

                StringBuilder sb = new StringBuilder();
                //第一个流程节点提交时
                if ( StepID == @"")
                {
                    // An empty StepID marks the first submission: IsAudit becomes 2 and the row is
                    // tagged with the task, e.g. TaskID "57" writes CheckTaskID=57. A non-numeric
                    // TaskID makes Convert.ToInt32 throw, which the catch handles.
                    sb.AppendFormat(@" update Wygl_Equip_MaintainPlanPrimary set IsAudit={0},CheckTaskID={1} ", 2, Convert.ToInt32(TaskID));
                    sb.AppendFormat(@" where ID={0}", CheckID);
                }
               

                //后续步骤且流程已完成时
                if ( StepID != "" && IsFinished == "1")
                {
                    // A later step with IsFinished "1" writes IsAudit 1, the same state Approved
                    // writes. AuditDate is DateTime.Now converted to text in the current culture
                    // and wrapped in quotes.
                    sb.AppendFormat(@" update Wygl_Equip_MaintainPlanPrimary set IsAudit={0},AuditDate='{1}' ", 1, System.DateTime.Now);
                    sb.AppendFormat(@" where ID={0}", CheckID);

                }


                // The two conditions exclude each other, so sb holds at most one statement. The
                // Length check means a result code only counts as a failure when a statement was
                // actually built.
                res = DataSource.Execute(sb.ToString(), null);
                if (sb.Length > 0 && res.Code != 100) return res.Summary;
            }
            catch (Exception ex)
            {

                res.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                res.Code = -999;

            }
            return "";
        }

        /// <summary>
        /// 驳回
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string Reject(bool fromBPM)
        {
            string sql = "";
            ReturnCode res = new ReturnCode();
            try
            {


                // Reject writes IsAudit 3 and the current time to every row linked to this
                // handler's TaskID; plans never linked by DoCustomBusiness are not touched.
                sql = " update Wygl_Equip_MaintainPlanPrimary set IsAudit=" + 3 + ",AuditDate='" +
                    System.DateTime.Now + "'" + " where CheckTaskID=" + Convert.ToInt32(this.TaskID);
                res = DataSource.Execute(sql, null);
            }
            catch (Exception ex)
            {

                res.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                res.Code = -999;

            }
            // After an exception, the summary returned is the message produced by
            // GetReplacedMessage.
            return res.Code == 100 ? "" : res.Summary;
        }
        /// <summary>
        /// 全局审批通过
        /// </summary>
        /// <returns></returns>
        public override string Approved()
        {
            string sql = "";
            ReturnCode res = new ReturnCode();
            try
            {

                sql = " update Wygl_Equip_MaintainPlanPrimary set IsAudit=" + 1 + ",AuditDate='" +
                    System.DateTime.Now + "'" + " where CheckTaskID=" + Convert.ToInt32(this.TaskID);


                res = DataSource.Execute(sql, null);

            }
            catch (Exception ex)
            {
                res.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                res.Code = -999;

            }
            return res.Code == 100 ? "" : res.Summary;
        }


        /// <summary>
        /// 判断是否能删除审批
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override bool BeforeDelete(bool fromBPM)
        {
            DataTable dt = new DataTable();
            long n = 0;
            // BeforeDelete allows deletion only when no plan row is linked to the task, e.g. one
            // linked plan gives n=1 and the method returns false. If the query does not yield
            // exactly one row, n stays 0 and deletion is allowed.
            string strSql =
            "select count(1) nums from  Wygl_Equip_MaintainPlanPrimary  where CheckTaskID = " + Convert.ToInt32(this.TaskID);

            DataSource.Query(strSql, null, dt);

            if (dt != null && dt.Rows.Count == 1)
                n = PublicFuction.CNullToInt64(dt.Rows[0][0]);

            return n > 0 ? false : true;
        }

        /// <summary>
        /// 终止
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string Abort(bool fromBPM)
        {
            string sql = "";
            ReturnCode res = new ReturnCode();
            try
            {

                // Abort writes IsAudit 4 and, unlike Reject and Approved, leaves AuditDate
                // unchanged.
                sql = " update Wygl_Equip_MaintainPlanPrimary set IsAudit=" + 4 + " where CheckTaskID=" + Convert.ToInt32(this.TaskID);
                res = DataSource.Execute(sql, null);
            }
            catch (Exception ex)
            {

                res.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                res.Code = -999;

            }
            return res.Code == 100 ? "" : res.Summary;
        }



        /// <summary>
        /// 是否可强制终止
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override bool BeforeAbort(bool fromBPM)
        {

            DataTable dt = new DataTable();
            string s = "";
            // Joins the engine's BPMInstTasks table, prefixed by BPMDBSetting.DBNameSql, with the
            // plan table on the task ID. If no plan is linked, or several plans are, Rows.Count is
            // not 1 and s stays empty. In that case abort is allowed, because only a state of
            // exactly "Aborted" blocks it.
            string strSql =
                "select a.State from  " + BPMDBSetting.DBNameSql + "BPMInstTasks a , " + "Wygl_Equip_MaintainPlanPrimary b where a.TaskID=b.CheckTaskID and " +
                " a.TaskID = " + Convert.ToInt32(this.TaskID);
            DataSource.Query(strSql, null, dt);
            if (dt != null && dt.Rows.Count == 1)
                s = PublicFuction.CNullToStr(dt.Rows[0][0]).Trim();
            return s == @"Aborted" ? false : true;

        }


        /// <summary>
        /// 继续
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string Continue(bool fromBPM)
        {

            string sql = "";
            ReturnCode res = new ReturnCode();
            try
            {

                // Continue returns the plan to IsAudit 2, the same value the first submission
                // writes.
                sql = " update Wygl_Equip_MaintainPlanPrimary set IsAudit=" + 2 + " where CheckTaskID=" + Convert.ToInt32(this.TaskID);
                res = DataSource.Execute(sql, null);
            }
            catch (Exception ex)
            {

                res.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                res.Code = -999;

            }
            return res.Code == 100 ? "" : res.Summary;
        }









    }
}
