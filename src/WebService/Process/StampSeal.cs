/*
 * Counts seal usage when a contract or seal approval task finishes. On the final DoCustomBusiness
 * call, it gathers the seal IDs from two workflow child tables and passes them to
 * StampManage().AddSealCount as one comma-separated list. The table lookups take the workflow
 * database name from System_ParamValue and query the task's rows with dynamic SQL.
 */
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Ado;
using System.Collections;
using System.Linq;
using System.Xml;
using AdministrationLib.Stamp;
using System.Data;
using System.Data.SqlClient;
using System.Web;
namespace PrideNex.Process
{
    public class StampSeal : CustomBPMHandler
    {
        public StampSeal()
        {
            this.processName = "";
        }
        public StampSeal(int taskid)
            : base(taskid)
        {
            this.TaskID = taskid;
            this.processName = "";
        }
        public StampSeal(int taskid, string processName)
            : base(taskid, processName)
        {
        }

        /// <summary>
        /// Throws when no operator is logged in. Only a call with IsFinished equal to "1" counts
        /// seals; every other call returns an empty string.
        /// </summary>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            if (SystemUsers.UserID <= 0)
            {
                throw new COSystemLib.BPMWorkFlow.NSBPMException("读取不到当前操作员信息，可能登录时间过长，请刷新后重试！");
            }
            if (IsFinished == "1")
                return Process(TaskID);
            else
                return "";
           
        }
        private string Process(string TaskID)
        {
            // Both child tables are read for the same task and their seal IDs are appended in
            // order, so a seal listed in both appears twice. For example, 3 from the first table
            // and 3,5 from the second give "3,3,5".
            DataTable dtand = GetBPMTable("BPM_合同协议审批及盖章流程_子表", int.Parse(TaskID));
            ArrayList ChecklistID = new ArrayList();
            if(dtand!=null)
            {
                foreach (DataRow dr in dtand.Rows)
                {
                    ChecklistID.Add(dr["印章ID"]);
                }
            }

            DataTable dtpub = GetBPMTable("BPM_公章合同章审批流程_子表", int.Parse(TaskID));
            if(dtpub!=null)
            {
                foreach (DataRow dr in dtpub.Rows)
                {
                    ChecklistID.Add(dr["印章ID"]);
                }
            }            
            // With no child rows in either table, an empty string is still passed to AddSealCount.
            string ChecklistIDs = string.Join(",", ChecklistID.ToArray());

            new StampManage().AddSealCount(ChecklistIDs);
            return "";
           

        }
        /// <summary>
        /// Joins the given table to BPMInstTasks on TaskID in the database named by
        /// System_ParamValue, the same dynamic lookup that StampLend uses.
        /// </summary>
        private DataTable GetBPMTable(string TableName, int TaskID)
        {
            DataTable dt = new DataTable();
            string strsql = " DECLARE @BPMDB VARCHAR(20)   \n";
            strsql += " DECLARE @SQL  VARCHAR(4000)  \n";
            strsql += " SELECT @BPMDB = ParamValue FROM System_ParamValue WHERE ParamTypeID = 100801 AND ParamValueID = 2  \n";
            strsql += " SELECT @SQL=' SELECT * FROM ' ";
            strsql += "    +@BPMDB+'.." + TableName + " A with(nolock) Inner Join '";
            strsql += "    +@BPMDB+'..BPMInstTasks B with(nolock) ON A.TaskID=B.TaskID ";
            strsql += " Where A.TaskID=''" + TaskID + "''' ";
            strsql += " exec(@SQL) ";
            DataSource.Query(strsql, null, dt);
            return dt;
        }

        private DataTable GetBPMInstTasks(int TaskID)
        {
            DataTable dt = new DataTable();
            string strsql = " DECLARE @BPMDB  VARCHAR(20)  \n";
            strsql += " DECLARE @SQL  VARCHAR(4000)  \n";
            strsql += " SELECT @BPMDB = ParamValue FROM System_ParamValue WHERE ParamTypeID = 100801 AND ParamValueID = 2  \n";
            strsql += " SELECT @SQL=' SELECT * FROM ' ";
            strsql += "    +@BPMDB+'..BPMInstTasks with(nolock) ";
            strsql += " Where TaskID=''" + TaskID + "''' ";
            strsql += " exec(@SQL) ";
            DataSource.Query(strsql, null, dt);
            return dt;
        }

    }

}
