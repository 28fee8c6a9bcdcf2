/*
 * Handles workflow callbacks for two forms, BPM_薪酬批量调整表 and BPM_社保公积金增减员审批流程, each tied to its own
 * stored procedure, HR_BPM_SalaryBatchAdjust or HR_BPM_WellUserBatchAdjust. DoCustomBusiness takes
 * the table name, GUID and start date from the submitted XForm XML, while Approved reads them from
 * the BPM database by task. Both paths end in Business2BPM, which logs, builds the parameters and
 * runs the procedure on the default data source. Deleting an approved task and jumping steps are
 * refused, and the other lifecycle hooks accept and do nothing.
 */
using System;
using System.Data;
using System.Xml;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Ado;

namespace PrideNex.Process
{
    /// <summary>
    /// 薪酬调整流程
    /// </summary>
    public class SalaryBatchAdjustBPM : CustomBPMHandler
    {
        public SalaryBatchAdjustBPM()
        {
            processName = "";
        }

        public SalaryBatchAdjustBPM(int taskid)
            : base(taskid)
        {
            // TaskID is assigned again after the base constructor has received the same taskid.
            this.TaskID = taskid;
            processName = "";
        }

        public SalaryBatchAdjustBPM(int taskid, string processName)
            : base(taskid, processName)
        {
        }
        /// <summary>
        ///  驳回处理
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string Reject(bool fromBPM)
        {

            return string.Empty;
        }

        /// <summary>
        /// This hook and the ones after it accept every request and do no work, so rejecting,
        /// receding, aborting, continuing and pick-back restarts proceed without touching business
        /// data.
        /// </summary>
        public override bool BeforeReject(bool fromBPM)
        {
            return true;
        }
        public override bool BeforeRecedeRestart(bool fromBPM)
        {
            return true;
        }
        public override string RecedeRestart(bool fromBPM)
        {
            return string.Empty;
        }
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            return true;
        }
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            return string.Empty;
        }
        public override string Abort(bool fromBPM)
        {
            return string.Empty;
        }
        public override bool BeforeAbort(bool fromBPM)
        {
            return true;
        }
        public override string PickBackRestart(bool fromBPM)
        {
            return string.Empty;
        }
        public override string Continue(bool fromBPM)
        {
            return string.Empty;
        }
        public override bool BeforeContinue(bool fromBPM)
        {
            return true;
        }
        #region  从BPM数据库取得数据

        /// <summary>
        /// Reads a task's form rows from the BPM database joined with BPMInstTasks, so one row
        /// carries columns of both tables, including the StepID that Approved reads. The nolock
        /// hints let the read proceed without waiting on other transactions' locks.
        /// </summary>
        public DataTable GetBPMTable(string TableName, int TaskID)
        {
            DataTable TaskTable = new DataTable();
            string strSql = string.Format(@" 
            SELECT * FROM {0} A with(nolock) 
            Inner Join BPMInstTasks B with(nolock) ON A.TaskID=B.TaskID
            Where A.TaskID={1} ", TableName, TaskID);
            BPMDataSource.Query(strSql, null, TaskTable);
            return TaskTable;
        }

        public string GetTaskID(string StepID)
        {
            DataTable TaskTable = new DataTable();
            string strSql = @" 
            SELECT * FROM BPMInstProcSteps A with(nolock) 
            Where A.StepID=@StepID ";
            ParameterList parms = new ParameterList();
            parms.addParameter("@StepID", (SqlDbType)System.Data.SqlDbType.BigInt, 0, StepID);
            BPMDataSource.Query(strSql, parms, TaskTable);
            string taskID = "0";
            if (TaskTable.Rows.Count > 0)
            {
                taskID = TaskTable.Rows[0]["TaskID"].ToString();
            }
            return taskID;
        }

        /// <summary>
        /// Reads rows of the named table by GUID from the default data source, not the BPM one.
        /// </summary>
        public DataTable GetTable(string TableName, string GUID)
        {
            DataTable TaskTable = new DataTable();
            string strSql = string.Format(@" 
            SELECT * FROM {0} A with(nolock) 
            Where A.GUID=@GUID ", TableName);
            ParameterList parms = new ParameterList();
            parms.addParameter("@GUID", (SqlDbType)System.Data.SqlDbType.VarChar, 100, GUID);
            DataSource.Query(strSql, parms, TaskTable);
            return TaskTable;
        }

        #endregion

        /// <summary>
        /// 最终审批通过后回调
        /// </summary>
        /// <returns></returns>
        public override string Approved()
        {
            // Runs on final approval. The salary batch table is tried first, and the
            // social-security table only when the first has no row for this task. The table found
            // decides the procedure; when neither is found, no procedure runs.
            string Method = "HR_BPM_SalaryBatchAdjust";//格式HR_业务代号_要生效的存储过程名称
            DataTable TaskTable = new DataTable();//流程对应的表
            TaskTable = GetBPMTable("BPM_薪酬批量调整表", base.TaskID);//流程对应的表
            string sGUID = "";
            string sStartDate = "";
            if (TaskTable.Rows.Count > 0)
            {
                Method = "HR_BPM_SalaryBatchAdjust";
                sGUID = TaskTable.Rows[0]["GUID"].ToString();
                sStartDate = TaskTable.Rows[0]["生效时间"].ToString();
            }
            else
            {
                TaskTable = GetBPMTable("BPM_社保公积金增减员审批流程", base.TaskID);//流程对应的表
                if (TaskTable.Rows.Count > 0)
                {
                    Method = "HR_BPM_WellUserBatchAdjust";
                    sGUID = TaskTable.Rows[0]["GUID"].ToString();
                    sStartDate = TaskTable.Rows[0]["StartDate"].ToString();
                }
            }

            if (TaskTable.Rows.Count > 0)
            {
                // Passes "1" as the status and takes StepID from the joined row.
                Business2BPM(base.TaskID.ToString(), TaskTable.Rows[0]["StepID"].ToString(), Method, "1", sGUID, sStartDate);
            }

            return string.Empty;
        }

        public override bool BeforeDelete(bool fromBPM)
        {
            ReturnCode ret = new ReturnCode();//返回的代码
            DataTable TaskTable = new DataTable();//TaskID对应
            string strSql = string.Format(@"SELECT * FROM BPMInstTasks A with(nolock)
            Where A.TaskID={0} ", base.TaskID);
            BPMDataSource.Query(strSql, null, TaskTable);

            //BPMInstTasks
            //已走完	a	Approved
            //运转中	a	Ongoing
            //已驳回	a	Rejected
            //已中止	a	Aborted

            ret.Code = 100;
            // Deletion is refused only for a task whose State is exactly Approved after trimming.
            // An unknown TaskID or any other state allows it, and the Summary set here never
            // reaches the caller.
            if (TaskTable.Rows.Count > 0)
            {
                string State = TaskTable.Rows[0]["State"].ToString();
                if (State.Trim().Equals("Approved"))
                {
                    ret.Code = -100;
                    ret.Summary = "已经走完的流程不能删除!";
                }
            }

            if (ret.Code > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public override string TaskDelete(bool fromBPM)
        {
            return string.Empty;
        }

        /// <summary>
        /// 流程字段业务数据传输
        /// 得到表单字段的值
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
            // Every call, saved or not, hands the form to XML2Business and reports no error;
            // exceptions from it propagate.
            XML2Business(doc, TaskID, StepID, IsFinished);
            return "";

        }

        /// <summary>
        /// 处理XML的值
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="TaskID"></param>
        /// <param name="StepID"></param>
        /// <param name="IsFinished"></param>
        public void XML2Business(System.Xml.XmlDocument doc, string TaskID, string StepID, string IsFinished)
        {
            string Table = "";
            // The // path finds FormData at any depth, and the name of its first child identifies
            // which form table the XML carries.
            XmlNodeList xmlNodeList = doc.SelectNodes("//XForm/FormData");
            if (xmlNodeList.Count > 0)
            {
                //得到操作的业务主表名,通过XML解析
                Table = xmlNodeList.Item(0).FirstChild.Name;
            }

            string Method = "HR_BPM_SalaryBatchAdjust";
            string sGUID = "";
            string sStartDate = "";
            // An unrecognised table name keeps the salary-batch procedure with an empty GUID and
            // start date, and Business2BPM is still called.
            switch (Table)
            {
                case "BPM_薪酬批量调整表":
                    Method = "HR_BPM_SalaryBatchAdjust";
                    // These paths are relative to the document node, so they match only when XForm
                    // is the root element; a missing node leaves the value empty.
                    XmlNode GUID = doc.SelectSingleNode("XForm/" + "FormData/" + "BPM_薪酬批量调整表/" + "GUID");
                    if (GUID != null)
                    {
                        sGUID = GUID.InnerText;
                    }
                    XmlNode StartDate = doc.SelectSingleNode("XForm/" + "FormData/" + "BPM_薪酬批量调整表/" + "生效时间");
                    if (StartDate != null)
                    {
                        sStartDate = StartDate.InnerText;
                    }
                    break;

                case "BPM_社保公积金增减员审批流程":
                    Method = "HR_BPM_WellUserBatchAdjust";
                    XmlNode GUID2 = doc.SelectSingleNode("XForm/" + "FormData/" + "BPM_社保公积金增减员审批流程/" + "GUID");
                    if (GUID2 != null)
                    {
                        sGUID = GUID2.InnerText;
                    }
                    XmlNode StartDate2 = doc.SelectSingleNode("XForm/" + "FormData/" + "BPM_社保公积金增减员审批流程/" + "StartDate");
                    if (StartDate2 != null)
                    {
                        sStartDate = StartDate2.InnerText;
                    }
                    break;


            }//end switch

            //将业务表信息传至前置机
            Business2BPM(TaskID, StepID, Method, IsFinished, sGUID, sStartDate);

        }

        /// <summary>
        /// 业务存储过程存储数据交互
        /// </summary>
        /// <param name="TaskID">任务编号</param>
        /// <param name="StepID">*步骤编号(由前台传递)</param>
        /// <param name="ProcName">存储过程名称</param>
        /// <param name="Status">状态 0编辑中 1已完成</param>
        /// <returns></returns>
        public void Business2BPM(string TaskID, string StepID, string ProcName, string Status, string GUID, string StartDate)
        {
            // Each call is first logged under operation type 10400510 through SystemOperationLog.
            string mark3 = "薪酬批量调整流程业务执行,TaskID：" + TaskID + ",StepID:" + StepID + ",IsFinished" + Status;
            {
                ReturnCode retdel = new SystemOperationLog().add(mark3, "10400510");
            }
            ParameterList parms = new ParameterList();
            // @TaskID is passed when TaskID converts to a positive number. Otherwise a positive
            // StepID is resolved through GetTaskID, and when neither holds, the procedure gets no
            // @TaskID.
            if (PublicFuction.CNullToInt(TaskID) > 0) //传入了TaskID
            {
                parms.addParameter("@TaskID", (SqlDbType)System.Data.SqlDbType.BigInt, 0, TaskID);
            }
            else
            {
                if (PublicFuction.CNullToInt(StepID) > 0)
                {
                    TaskID = GetTaskID(StepID);
                    parms.addParameter("@TaskID", (SqlDbType)System.Data.SqlDbType.BigInt, 0, TaskID);
                }
            }
            // @StepID is passed only for a positive step.
            if (PublicFuction.CNullToInt(StepID) > 0)
                parms.addParameter("@StepID", (SqlDbType)System.Data.SqlDbType.BigInt, 0, StepID);
            parms.addParameter("@Status", (SqlDbType)System.Data.SqlDbType.VarChar, 8, Status);
            parms.addParameter("@UserID", (SqlDbType)System.Data.SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);
            DataTable TaskTable = new DataTable();
            // Only HR_BPM_WellUserBatchAdjust receives @GUID and @StartDate; the salary-batch
            // procedure gets only the task, step, status and user.
            if (ProcName == "HR_BPM_WellUserBatchAdjust")
            {
                parms.addParameter("@GUID", (SqlDbType)System.Data.SqlDbType.VarChar, 100, GUID);
                //预计生效时间
                parms.addParameter("@StartDate", (SqlDbType)System.Data.SqlDbType.VarChar, 20, StartDate);
                // On status "0", the detail rows for the GUID are grouped by TaskID, GUID,
                // UserName, PostTitle and UserID, so each distinct person row counts once. Five
                // fill rows for two people give 2, which is written to AuditCount in the BPM
                // database.
                if (Status == "0")//发送的时候统计下流程的人数
                {
                    //明细表
                    string sql = @"Select TaskID,GUID,UserName,PostTitle,UserID 
 From HR_SalaryUserWellFill A WITH(NOLOCK) 
 Where A.GUID=@GUID 
";
                    sql += @"GROUP BY TaskID,GUID,UserName,PostTitle,UserID";
                    sql += " Order by min(A.ID) ";
                    ParameterList queryParms = new ParameterList();
                    queryParms.addParameter("@GUID", (SqlDbType)System.Data.SqlDbType.VarChar, 100, GUID);
                    COSystemLib.DataSource.Query(sql, queryParms, TaskTable);
                    sql = "UPDATE BPM_社保公积金增减员审批流程 SET AuditCount='" + TaskTable.Rows.Count + "' WHERE [GUID]=@GUID";
                    ParameterList updateParms = new ParameterList();
                    updateParms.addParameter("@GUID", (SqlDbType)System.Data.SqlDbType.VarChar, 100, GUID);
                    BPMDataSource.Execute(sql, updateParms);
                }
            }
            // The chosen procedure runs on the default data source, and its return value is not
            // used.
            COSystemLib.DataSource.RunProc(ProcName, parms);
        }

        public override bool BeforeJump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            // Jumping to another step is always refused for these forms.
            return false;
        }

    }
}
