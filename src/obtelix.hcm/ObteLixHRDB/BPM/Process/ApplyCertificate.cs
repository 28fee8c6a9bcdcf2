/*
 * Links the certificate borrowing workflow to Certificate_Task, which records the application,
 * lending and return of the certificates chosen on the form. On submission, or on a step whose
 * task VeryifTask does not confirm, ApplyCert reads the main and child form rows from the BPM
 * database. It registers the task with its serial number, drafter and comma-joined certificate
 * IDs. Reaching the step whose name equals the literal compared in Process triggers Lend, and
 * completion triggers Return, from both DoCustomBusiness and batch approval. Continue, Jump,
 * RecedeBack and PickBackRestart are refused by throwing, while refill, reject, delete and abort
 * go to the matching Certificate_Task call.
 */
using System.Data;
using System.Collections;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml; 
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.OleDb;
using System.Data.SqlTypes;
using System.Data.SqlClient;


using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado;
using System.Diagnostics;
using WyglClass;

using System.Web;
using COSystemLib.BPMWorkFlow;
using PrideNexControl;
using System.Data;
using System.Data.SqlClient;
using XFormDesigner.Framework;
using COSystemLib.Ado;
using AdministrationLib.Certificate;

namespace PrideNex.Process
{
    /// <summary>
    /// 证照借用（盖章、需要带回）
    /// </summary>
    public class ApplyCertificate : CustomBPMHandler
    {
        /// <summary>
        /// processName is set empty here and in the one-argument constructor; the three-argument
        /// constructor leaves whatever the base sets.
        /// </summary>
        public ApplyCertificate() 
        {
            processName = "";
        }

        public ApplyCertificate(int taskid)
            : base(taskid)
        {
            TaskID = taskid;
            processName = "";
        }

        public ApplyCertificate(int taskid, string processName)
            : base(taskid, processName)
        {

        }
       
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, System.Xml.XmlDocument doc, string isSaved)
        {
            // A SystemUsers.UserID of zero or less means no operator can be identified, so the
            // step stops with an exception before any certificate record changes.
            if (SystemUsers.UserID <= 0)
            {
                throw new NSBPMException("读取不到当前操作员信息，可能登录时间过长，请刷新后重试！");
            }
            return Process(TaskID, StepID, IsFinished, doc);
        }

        private string Process(string TaskID, string StepID, string IsFinished, XmlDocument doc)
        {
            // An empty StepID with a task ID other than "-1" registers the certificates; "-1"
            // skips both registration paths.
            if (StepID == "" && TaskID != "-1")
            {
                ApplyCert(TaskID);
            }
            if (StepID != ""&&TaskID!="-1")
            { 
                Certificate_Task ct= new Certificate_Task();
                if (!ct.VeryifTask(int.Parse(TaskID)))//如果以前没有审批完成 要重新出发新的任务
                { 
                    ApplyCert(TaskID);
                }
            }
            // Lending depends on an exact match of the step name, so renaming that step in the
            // process definition stops Lend from being called here.
            string sename = GetStepName(PublicFuction.CNullToInt(StepID));
            if (sename == "证照所属部门领导审批" && TaskID != "-1")
            {
                ReturnCode rt = new Certificate_Task().Lend(TaskID);
                // A negative code from Lend ends the call with its summary, which also skips the
                // Return check below.
                if (rt.Code < 0)
                {
                    return rt.Summary;
                }
            }
            // Only IsFinished "1" triggers Return; any other value leaves the lent certificates as
            // they are.
            if (IsFinished == "1")
            {
                new Certificate_Task().Return(TaskID);
            }
            return "";
        }
        private void ApplyCert(string TaskID)
        {
            // Rows[0] requires that the main table holds a row for the task; with none, the index
            // throws.
            DataTable dt = GetBPMTable("BPM_公司证件借用审批流程", int.Parse(TaskID));
            long userid = 0;
            string s="";
            s = dt.Rows[0]["DraftAccount"].ToString();
            // The drafter's account name is mapped to a user ID, which is passed to Apply along
            // with the serial number.
            userid = new SystemUsers().GetUserIDByAccount(s);
            string serialnum = dt.Rows[0]["SerialNum"].ToString();
            DataTable dtd = GetBPMTable("BPM_公司证件借用审批流程子表", int.Parse(TaskID));
            ArrayList al = new ArrayList();
            // Each child row contributes one certificate ID: IDs 3 and 7 become "3,7", and a form
            // without child rows yields an empty string.
            foreach (DataRow dr in dtd.Rows)
            {
                al.Add(dr["证照ID"]);
            }
            string IDs = string.Join(",", al.ToArray());
            Certificate_Task ct = new Certificate_Task();
            ct.Apply(int.Parse(TaskID), serialnum, userid, IDs);
        }



        public override string RecedeRestart(bool fromBPM)
        {
            // Refill, reject, delete and abort each call Certificate_Task with the handler's
            // TaskID and return an empty string unless that call throws.
            new Certificate_Task().ReFill(this.TaskID);
            return "";
        }

        public override string Reject(bool fromBPM)
        {
            new Certificate_Task().Reject(this.TaskID);
            return "";
        }

        public override string TaskDelete(bool fromBPM)
        {
            new Certificate_Task().TaskDelete(this.TaskID);
            return "";
        }

        public override string Abort(bool fromBPM)
        {
            // Abort uses the same TaskDelete call as deleting the task, so both end the
            // certificate task the same way.
            new Certificate_Task().TaskDelete(this.TaskID);
            return "";
        }


        /// <summary>
        /// The refused actions throw instead of returning false, so the message asking for a new
        /// process travels with the exception.
        /// </summary>
        public override bool BeforeContinue(bool fromBPM)
        {
            throw new NSBPMException("流程设置不允许恢复，请重新发起流程!");            
        }

        public override bool BeforeJump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            throw new NSBPMException("流程设置不允许调度，请重新发起流程!");
        }

        public override string StepBtachApproved(bool isTaskFinish, int stepid)
        {
            // Mirrors Process for batch approval: a non-final approval on the matching step lends,
            // the final approval returns, and stepid -1 never lends.
            if (!isTaskFinish)
            {
                string sename = GetStepName(stepid);
                if (sename == "证照所属部门领导审批" && stepid != -1)
                {
                    ReturnCode rt = new Certificate_Task().Lend(this.TaskID.ToString());
                    if (rt.Code < 0)
                    {
                        return rt.Summary;
                    }
                }
            }
            else
            {
                new Certificate_Task().Return(this.TaskID.ToString());
            }
            return "";
        }

        public override bool BeforeRecedeBack( int fromStepID, int[] toStepIDs)
        {
            throw new NSBPMException("流程设置不允许退回，请重新发起流程!");
        }

        public override bool BeforePickBackRestart(bool fromBPM)
        {
            throw new NSBPMException("流程设置不允许取回，请重新发起流程!");
        }

        /// <summary>
        /// Reads the BPM database name from System_ParamValue, then builds and runs dynamic SQL on
        /// database..TableName joined to BPMInstTasks by TaskID, because database and table names
        /// cannot be query parameters. The name has to fit VARCHAR(20).
        /// </summary>
        private DataTable GetBPMTable(string TableName, int TaskID) 
        {
            DataTable GetBPMData = new DataTable();
            string SQL = " DECLARE @BPMDB VARCHAR(20)   \n";
            SQL += " DECLARE @SQL  VARCHAR(4000)  \n";
            SQL += " SELECT @BPMDB = ParamValue FROM System_ParamValue WHERE ParamTypeID = 100801 AND ParamValueID = 2  \n";
            SQL += " SELECT @SQL=' SELECT * FROM ' ";
            SQL += "    +@BPMDB+'.." + TableName + " A with(nolock) Inner Join '";
            SQL += "    +@BPMDB+'..BPMInstTasks B with(nolock) ON A.TaskID=B.TaskID ";
            SQL += " Where A.TaskID=''" + TaskID + "''' ";
            SQL += " exec(@SQL) ";
            DataSource.Query(SQL, null, GetBPMData);
            return GetBPMData;
        }

        /// <summary>
        /// Uses the same database lookup but reads only the task's own BPMInstTasks row.
        /// </summary>
        private DataTable GetBPMInstTasks(int TaskID)
        {
            DataTable GetBPMData = new DataTable();
            string SQL = " DECLARE @BPMDB  VARCHAR(20)  \n";
            SQL += " DECLARE @SQL  VARCHAR(4000)  \n";
            SQL += " SELECT @BPMDB = ParamValue FROM System_ParamValue WHERE ParamTypeID = 100801 AND ParamValueID = 2  \n";
            SQL += " SELECT @SQL=' SELECT * FROM ' ";
            SQL += "    +@BPMDB+'..BPMInstTasks with(nolock) ";
            SQL += " Where TaskID=''" + TaskID + "''' ";
            SQL += " exec(@SQL) ";
            DataSource.Query(SQL, null, GetBPMData);
            return GetBPMData;
        }
    }
}
