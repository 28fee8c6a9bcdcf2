/*
 * Connects a batch staffing-adjustment workflow to its business procedure. Most lifecycle hooks
 * only return true or an empty string, so those workflow actions go ahead unchanged. The actual
 * work is in Business2BPM, which DoCustomBusiness and Approved both call: it logs the call, finds
 * a task ID if only a step is known, and runs HR_BPM_FixPersonBatchAdjust. BeforeDelete refuses
 * deletion once BPMInstTasks marks the task Approved, and BeforeJump refuses every jump. Three
 * query helpers read workflow or business tables by task, step or GUID.
 */
using System;
using System.Data;
using COSystemLib.BPMWorkFlow;
using System.Xml;
using COSystemLib;
using Ado = COSystemLib.Ado;
using COSystemLib.Base;
namespace PrideNex.Process
{
    public class FixPersonBatchAdjustBPM : CustomBPMHandler
    {
        #region 构造函数
        public FixPersonBatchAdjustBPM()
        {
            this.processName = "";
        }
        /// <summary>
        /// 非常重要,务必保留
        /// </summary>
        /// <param name="taskid"></param>
        public FixPersonBatchAdjustBPM(int taskid)
            : base(taskid)
        {
            // TaskID is set again after the base constructor receives the same taskid.
            this.TaskID = taskid;
            this.processName = "";
        }
        public FixPersonBatchAdjustBPM(int taskid, string processName)
            : base(taskid, processName)
        {

        }

        #endregion

        #region《过程处理》方法        

        /// <summary>
        /// 010105：驳回前的业务处理
        /// 如果不需要在此业务前处理，则直接返回空字符串即可。
        /// </summary>
        /// <returns></returns>
        public override string Reject(bool fromBPM)
        {
            // An empty string reports no error, so the reject goes ahead with no business
            // handling.
            return string.Empty;
        }

        /// <summary>
        /// 010105：驳回的判断
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override bool BeforeReject(bool fromBPM)
        {
            // Returning true lets the reject go ahead.
            return true;
        }

        /// <summary>
        /// 020201：调度重启前的业务处理
        /// </summary>
        public override bool BeforeRecedeRestart(bool fromBPM)
        {
            return true;
        }

        /// <summary>
        /// 020202：调度重启的业务处理        
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string RecedeRestart(bool fromBPM)
        {
            return string.Empty;
        }

        /// <summary>
        /// 020301：取回取号前业务处理
        /// </summary>
        /// <param name="fromStepID">当前步骤ID</param>
        /// <param name="toStepIDs">要取回的去向步骤ID</param>
        /// <returns></returns>
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            // Returning true lets the recall go ahead for any steps.
            return true;
        }

        /// <summary>
        /// 020302：取回的业务处理
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <param name="fromStepID">当前步骤ID</param>
        /// <param name="toStepIDs">要取回的去向步骤ID</param>
        /// <returns></returns>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            return string.Empty;
        }

        /// <summary>
        /// 020403：撤销中业务处理
        /// </summary>
        /// <param name="fromBPM"></param>
        public override string Abort(bool fromBPM)
        {
            return string.Empty;
        }

        /// <summary>
        /// 020402：撤销前的判断
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override bool BeforeAbort(bool fromBPM)
        {
            // Returning true lets the abort go ahead, and Abort itself does no business handling.
            return true;
        }



        /// <summary>
        /// 020405：删除提取前的业务处理
        /// </summary>    
        /// <returns></returns>
        public override string PickBackRestart(bool fromBPM)
        {
            return string.Empty;
        }
        /// <summary>
        /// 03000：流程调整业务处理
        /// </summary>
        /// <returns></returns>
        public override string Continue(bool fromBPM)
        {
            return string.Empty;
        }

        /// <summary>
        /// 03000：流程调整前业务处理
        /// </summary>
        /// <returns></returns>
        public override bool BeforeContinue(bool fromBPM)
        {
            return true;
        }
        #endregion

        #region bpm自定义方法
        #region bpm2业务
        public DataTable GetBPMTable(string TableName, int TaskID)  //根据tablename获取bpm表的信息
        {
            DataTable dt = new DataTable();
            // TableName and TaskID are formatted straight into the SQL. The inner join drops rows
            // that have no BPMInstTasks entry, and with(nolock) reads rows that may not be
            // committed yet.
            string cmdText = string.Format(@" 
            SELECT * FROM {0} A with(nolock) 
            Inner Join BPMInstTasks B with(nolock) ON A.TaskID=B.TaskID
            Where A.TaskID={1} ", TableName, TaskID);
            BPMDataSource.Query(cmdText, null, dt);
            return dt;

        }

        public string GetTaskID(string StepID)
        {
            DataTable dt = new DataTable();
            string cmdText = @" 
            SELECT * FROM BPMInstProcSteps A with(nolock) 
            Where A.StepID=@StepID ";
            ParameterList plist = new ParameterList();
            plist.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);
            BPMDataSource.Query(cmdText, plist, dt);
            // "0" is returned when no step row matches. Business2BPM then passes that "0" on as
            // @TaskID.
            string rtn = "0";
            if (dt.Rows.Count > 0)
            {
                rtn = dt.Rows[0]["TaskID"].ToString();
            }
            return rtn;

        }
        public DataTable GetTable(string TableName, string GUID)  //根据tablename获取表的信息
        {
            DataTable dt = new DataTable();
            // Only the table name is formatted into the text, while GUID is a parameter. This
            // helper queries through DataSource, whereas the other two use BPMDataSource.
            string cmdText = string.Format(@" 
            SELECT * FROM {0} A with(nolock) 
            Where A.GUID=@GUID ", TableName);
            ParameterList plist = new ParameterList();
            plist.addParameter("@GUID", SqlDbType.VarChar, 100, GUID);
            DataSource.Query(cmdText, plist, dt);
            return dt;

        }
        public override string Approved()
        {
            BPMUtility BPMUtil = new BPMUtility();
            DataTable dt = BPMUtil.GetBPMInfo(TaskID);

            // If GetBPMInfo returns no rows, nothing runs. Otherwise the first row's StepID is
            // passed with status "1".
            if (dt.Rows.Count > 0)
            {
                Business2BPM(TaskID.ToString(), dt.Rows[0]["StepID"].ToString(), "1");
            }


            return string.Empty;
        }

 


        public override bool BeforeDelete(bool fromBPM)
        {
            ReturnCode rtn = new ReturnCode();
            DataTable dtable = new DataTable();

                string sql = string.Format (@"SELECT * FROM BPMInstTasks A with(nolock)
            Where A.TaskID={0} ",   TaskID);

                BPMDataSource.Query(sql, null, dtable);
                // Deletion is allowed by default, including when the task row is missing. Only a
                // State that equals "Approved" after trimming, with matching case, sets -100 and
                // returns false.
                rtn.Code = 100;
                if (dtable.Rows.Count > 0)
                {
                    string state = dtable.Rows[0]["State"].ToString();
                    if (state.Trim().Equals("Approved"))
                    {
                        rtn.Code = -100;
                        rtn.Summary = "已经走完的流程不能删除!";

                    }
                }



            
            if (rtn.Code > 0)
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

        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, System.Xml.XmlDocument doc, string isSaved)
        {
             
            
                // IsFinished is passed on as Status. There is no catch here, so an exception from
                // Business2BPM reaches the caller, and otherwise the method always returns an
                // empty string.
                Business2BPM( TaskID,  StepID,  IsFinished);


            return "";
        }

        public void Business2BPM(string TaskID, string StepID, string Status)
        { 
            string msg = "定编批量调整流程业务执行,TaskID：" + TaskID + ",StepID:" + StepID + ",IsFinished" + Status;

           // Every call writes an operation-log row with type "90104007" before any parameters are
           // built.
           ReturnCode rtn= new Ado.SystemOperationLog().add(msg, "90104007");
            
            ParameterList plist =new ParameterList();

            // A TaskID that converts to a positive number is used directly. Otherwise a positive
            // StepID is looked up through GetTaskID. If neither is positive, @TaskID is not added
            // at all.
            if (PublicFuction.CNullToInt(TaskID) > 0) plist.addParameter("@TaskID", SqlDbType.BigInt, 0, TaskID);
            else
            {
                if (PublicFuction.CNullToInt(StepID) > 0)
                {
                    TaskID = GetTaskID(StepID);
                    plist.addParameter("@TaskID", SqlDbType.BigInt, 0, TaskID);
                }
            }
            // @StepID is sent only when it is positive. @Status is limited to 8 characters.
            if (PublicFuction.CNullToInt(StepID) > 0) plist.addParameter("@StepID", SqlDbType.BigInt, 0, StepID);
            plist.addParameter("@Status", SqlDbType.VarChar, 8, Status);
            plist.addParameter("@UserID", SqlDbType.BigInt, 0, Ado.SystemUsers.UserID);
            
            DataTable dt = new DataTable();
            // The procedure's return code is not read, so its outcome does not come back to the
            // workflow.
            DataSource.RunProc("HR_BPM_FixPersonBatchAdjust", plist);
        }

        public override bool BeforeJump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            // Returning false refuses every jump, whatever the source steps or target.
            return false;
        }
        #endregion bpm2业务
        #endregion
}
}
