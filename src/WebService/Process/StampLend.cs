/*
 * Drives seal lending through the workflow task. On first submission it verifies the requested
 * seals, records the lending application and sets the seals' status to 2. At later steps it lends
 * or returns the seals, depending on the seal category and the current step name. GetBPMTable
 * reads the task's main and child rows from the workflow database named in System_ParamValue.
 * Reject, delete and abort all call Stamp_LendTask().Reject, and resume, jump, send-back and
 * take-back are refused by throwing.
 */
using System.Linq;
using System.Data;
using COSystemLib;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;
using COSystemLib.Ado;
using System.Xml;
using System.Data.SqlClient;
using AdministrationLib.Stamp;
using System.Collections;
namespace PrideNex.Process
{
    public class StampLend : CustomBPMHandler
    {
        public StampLend()
        {
            this.processName = "";
        }
        public StampLend(int taskid)
            : base(taskid)
        {
            this.TaskID = taskid;
            this.processName = "";


        }
        public StampLend(int taskid, string processName)
            : base(taskid, processName)
        {
        }


        /// <summary>
        /// Refuses to run when SystemUsers.UserID is not positive, and the message ties that to an
        /// expired login. Otherwise all the work is in Process; Method and isSaved are not used.
        /// </summary>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            if (SystemUsers.UserID <= 0)
            {
                throw new COSystemLib.BPMWorkFlow.NSBPMException("读取不到当前操作员信息，可能登录时间过长，请刷新后重试！");
            }
            return Process(TaskID, StepID, doc);
        }
        private string Process(string TaskID, string StepID, XmlDocument doc)
        {
            // An empty StepID with a TaskID other than "-1" is treated as the first submission.
            // The later block needs a non-empty StepID, so at most one of the two blocks runs per
            // call.
            if (StepID == "" && TaskID!="-1")
            {
                DataTable dtBPIF = GetBPMTable("BPM_印章外借审批流程", int.Parse(TaskID));
                long UserID = 0;
                string Account = "";
                // Expects at least one main-table row for the task, since Rows[0] throws
                // otherwise. The drafter's account is mapped to the user ID recorded with the
                // application.
                Account = dtBPIF.Rows[0]["DraftAccount"].ToString();                
                UserID = new SystemUsers().GetUserIDByAccount(Account);

                string SerialNum = dtBPIF.Rows[0]["SerialNum"].ToString();                //印章外借流水id

                DataTable dtlist = GetBPMTable("BPM_印章外借审批流程_子表", int.Parse(TaskID));
                ArrayList ChecklistID=new ArrayList();
                foreach(DataRow dr in dtlist.Rows)
                {
                    ChecklistID.Add(dr["印章ID"]);
                }
                // Seal IDs from every child row are joined with commas, so rows with seal IDs 3
                // and 7 give "3,7"; with no rows the list is an empty string.
                string ChecklistIDs = string.Join(",", ChecklistID.ToArray());

                // If VerifyApply reports a negative code, its summary is returned before Apply or
                // SetStatus runs.
                ReturnCode result = new Stamp_LendTask().VerifyApply(ChecklistIDs);//提前申请前的所有印章
                if (result.Code < 0)
                {
                    return result.Summary;
                }

                new Stamp_LendTask().Apply(int.Parse(TaskID), SerialNum, UserID, ChecklistIDs);
                //修改印章状态为预约中
                new StampManage().SetStatus(ChecklistIDs, 2);
            }
            //突破口：集团办公室落实【领用】
            if (StepID != "" && TaskID != "-1")
            {
                // At the step named "开始", the seals are verified again with the same VerifyApply
                // rule used on first submission.
                string ThisStepName = GetStepName(PublicFuction.CNullToInt(StepID));
                if (ThisStepName == "开始")
                {
                    DataTable dtlist = GetBPMTable("BPM_印章外借审批流程_子表", int.Parse(TaskID));
                    ArrayList ChecklistID = new ArrayList();
                    foreach (DataRow dr in dtlist.Rows)
                    {
                        ChecklistID.Add(dr["印章ID"]);
                    }
                    string ChecklistIDs = string.Join(",", ChecklistID.ToArray());
                    ReturnCode result = new Stamp_LendTask().VerifyApply(ChecklistIDs);//提前申请前的所有印章
                    if (result.Code < 0)
                    {
                        return result.Summary;
                    }

                }
                DataTable dstBPIF = GetBPMTable("BPM_印章外借审批流程", int.Parse(TaskID));
                // The seal category in the main table decides which step names lend the seals and
                // which return them; a category not listed matches no case and nothing is done.
                string condition = dstBPIF.Rows[0]["印章类别"].ToString();
                switch (condition)
                {
                    case "集团印章":
                    case "分公司印章":
                        if (ThisStepName == "集团办公室落实" && TaskID != "-1")
                        {
                            // A negative lend code returns its summary at once, so the return
                            // check below is skipped for that call.
                            ReturnCode result = new Stamp_LendTask().Lend(TaskID);//领用
                            if (result.Code < 0)
                            {
                                return result.Summary;
                            }
                        }
                        //突破口：印章管理员收件落实【归还】
                        if (ThisStepName == "印章管理员收件落实" && TaskID != "-1")
                        {
                            new Stamp_LendTask().Return(TaskID);//归还
                        }
                        break;
                    case "子公司印章":
                        if (ThisStepName == "城市公司总经理" && TaskID != "-1")
                        {
                            ReturnCode result = new Stamp_LendTask().Lend(TaskID);//领用
                            if (result.Code < 0)
                            {
                                return result.Summary;
                            }
                        }
                        //突破口：行政人事部专员归档【归还】
                        if (ThisStepName == "行政人事部专员归档" && TaskID != "-1")
                        {
                            new Stamp_LendTask().Return(TaskID);//归还
                        }
                        break;
                    case "专业子公司印章":
                        if (ThisStepName == "专业子公司总经理" && TaskID != "-1")
                        {
                            ReturnCode result = new Stamp_LendTask().Lend(TaskID);//领用
                            if (result.Code < 0)
                            {
                                return result.Summary;
                            }
                        }
                        //突破口：行政人事部专员归档【归还】
                        if (ThisStepName == "行政人事部专员归档" && TaskID != "-1")
                        {
                            new Stamp_LendTask().Return(TaskID);//归还
                        }
                        break;
                }
            }
            return "";
        }

        //退回
        public override string Reject(bool fromBPM)
        {
           
            // Reject, TaskDelete and Abort all pass the task ID as text to the same
            // Stamp_LendTask().Reject.
            new Stamp_LendTask().Reject(this.TaskID.ToString());
            return "";
        }

        //退回再编辑
        public override string RecedeRestart(bool fromBPM)
        {
       
            // A restart after a send-back goes to Stamp_LendTask().RecedeRestart.
            new Stamp_LendTask().RecedeRestart(this.TaskID.ToString());
            return "";
        }

        //删除
        public override string TaskDelete(bool fromBPM)
        {
            new Stamp_LendTask().Reject(this.TaskID.ToString());
            return "";
        }
        //撤下
        public override string Abort(bool fromBPM)
        {
            new Stamp_LendTask().Reject(this.TaskID.ToString());
            return "";
        }
        //恢复
        public override bool BeforeContinue(bool fromBPM)
        {
            // Resume, jump, send-back and take-back are each refused by throwing, and the messages
            // ask the user to start a new process.
            throw new COSystemLib.BPMWorkFlow.NSBPMException("流程设置不允许恢复，请重新发起流程!");
  
        }
        //跳转
        public override bool BeforeJump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            throw new COSystemLib.BPMWorkFlow.NSBPMException("流程设置不允许调度，请重新发起流程!");
        }
        //退回
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            throw new COSystemLib.BPMWorkFlow.NSBPMException("流程设置不允许退回，请重新发起流程!");

        }
        //取回
        public override bool BeforePickBackRestart(bool fromBPM)
        {
            throw new COSystemLib.BPMWorkFlow.NSBPMException("流程设置不允许取回，请重新发起流程!");
        }

        private DataTable GetBPMTable(string TableName, int TaskID)
        {
            DataTable dt = new DataTable();
            // The database name has to fit in VARCHAR(20) and the built statement in
            // VARCHAR(4000); SQL Server cuts longer values when assigning them.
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

        /// <summary>
        /// Does the same lookup as GetBPMTable but returns only the BPMInstTasks rows for the task.
        /// </summary>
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
