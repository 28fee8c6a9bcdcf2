/*
 * Adds custom steps for the 工作联系单 flow that edit BPM engine tables directly over a connection
 * built from HandleMinoFenOA.BPMConnectionString. DoCustomBusiness reacts only to a save with
 * isSaved "1" and a step id, closing a pending 抄送部门处理 step and routing it from -1.
 * DoWorkContactSign, for a non-save with isSaved "0" on an unfinished flow and TaskID "-1", gives
 * a 签收回复 step its own copy of a target step that other steps also route into. Each returns an
 * empty string on success or the ReturnCode message on failure.
 */
using System;
using System.Linq;
using System.Xml;
using System.Data.SqlClient;
using System.Data;

using Obtelix.Interface;

using COSystemLib.Base;

using COSystemLib.BPMWorkFlow;
using COSystemLib.Ado;

namespace PrideNex.Process
{
    /// <summary>
    /// 联系单审批流程
    /// </summary>
    public class WorkContact : CustomBPMHandler
    {
        /// <summary>
        /// 自定义流程表单处理初始化
        /// </summary>
        public WorkContact()
            : base()
        {
            //自定义BPM项目名称
            this.processName = "工作联系单";
        }

        /// <summary>
        /// 自定义流程表单处理初始化
        /// </summary>
        /// <param name="taskid"></param>
        public WorkContact(int taskid)
            : base(taskid)
        {
            //自定义BPM项目名称
            this.processName = "工作联系单";
        }

        /// <summary>
        /// 自定义流程表单处理初始化
        /// </summary>
        /// <param name="taskid"></param>
        /// <param name="processName"></param>
        public WorkContact(int taskid, string processName)
            : base(taskid,  processName)
        {
            
        }

        #region 跨模块的处理自定义处理例子
        /// <summary>
        /// 处理自定义的各种业务。Send/Save,Back,Browser,Rejected,recedeBack,RecedeRestart都会执行
        /// </summary>
        /// <param name="TaskID">流程ID</param>
        /// <param name="StepID">任务ID（当前待办任务ID）</param>
        /// <param name="Method">Send/Save,Back,Browser,Rejected,recedeBack,RecedeRestart等操作</param>
        /// <param name="IsFinished">Send/Save操作后，流程是否己结束。1为结束，0为未结束</param>
        /// <param name="doc">表单提交的表单域信息</param>
        /// <param name="isSaved">是否需要在此执行保存（发送前，点击了临时保存，isSave=1,否则为0，isSaved总为1）</param>
        /// <returns></returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            ReturnCode rc = null;

            // Method is compared case-insensitively; any action other than a save returns an empty
            // string.
            if (Method.ToLower() == "save")
            {
                if (isSaved == "1" && StepID != "")
                {
                    // 抄送部门处理
                    rc = DoWorkContactCarbonCopy(StepID);

                    // Any code other than 100 counts as failure, and its message is returned as
                    // the result string.
                    if (rc.Code != 100)
                    {
                        return rc.Message;
                    }
                }
            }
            return "";
        }

        //抄送部门处理（结束抄送部门步骤）
        private ReturnCode DoWorkContactCarbonCopy(string stepid)
        {
            // Runs only while the step is still open and belongs to the 抄送部门处理 node of this
            // process, so a repeated save changes nothing; the step gets FinishAt set to now and a
            // routing row from -1 into it.
            string sql = @"
if (exists (select 1 from BPMInstProcSteps where StepID = @stepid and FinishAt is null and ProcessName ='工作联系单' and NodeName ='抄送部门处理'))
begin 
     update BPMInstProcSteps set FinishAt = getdate() where StepID = @stepid 
     insert into BPMInstRouting(TaskID,FromStepID,ToStepID) 
     select TaskID,-1,StepID from BPMInstProcSteps where StepID = @stepid 
end 
";

            ParameterList pl = new ParameterList();
            pl.addParameter("@stepid", SqlDbType.Int, 0, stepid);

            // The SQL names BPM tables without a database prefix, so it runs on a new connection
            // built from the BPM connection string.
            string BPMConstr = HandleMinoFenOA.BPMConnectionString;
            
            SqlConnection Constr = new SqlConnection(BPMConstr);

            ReturnCode rc = COSystemLib.DataSource.Execute(Constr, sql, pl);

            return rc;
        }

        /// <summary>
        /// Acts only when Method is not save, isSaved is "0", IsFinished is "0", StepID is
        /// non-empty and TaskID is exactly "-1"; every other combination returns an empty string.
        /// </summary>
        public string DoWorkContactSign(string TaskID, string StepID, string Method, string IsFinished, System.Xml.XmlDocument doc, string isSaved)
        {
            if ((Method.ToLower() != "save") && (isSaved == "0"))
            {
                if (IsFinished == "0")
                {
                    if ((StepID != ""))
                    {
                        if (TaskID == "-1")
                        {
                            // For a 签收回复 step whose next step also receives routes from other real
                            // steps (FromStepID neither -1 nor this step), one target chosen by
                            // TOP 1 is copied as a new step received now. SCOPE_IDENTITY gives the
                            // copy's id, and every route leaving this step is pointed at the copy.
                            string sql = @"
if (exists (select 1 from BPMInstProcSteps where StepID = @stepid and ProcessName = '工作联系单' and NodeName = '签收回复' ))
begin 
     if (exists (select * from BPMInstRouting where ToStepID in (select ToStepID from BPMInstRouting where FromStepID = @stepid ) and FromStepID <> @stepid and FromStepID <> -1  ))
     begin 
         declare @ReturnStepID int  
         insert into BPMInstProcSteps(TaskID,ProcessName,NodeName,OwnerPositionID,OwnerAccount,ReceiveAt,SelAction,Share,Memo,HumanStep,AgentAccount,HandlerAccount) 
         select TaskID,ProcessName,NodeName,OwnerPositionID,OwnerAccount,getdate(),SelAction,Share,Memo,HumanStep,AgentAccount,HandlerAccount from BPMInstProcSteps 
         where StepID in (select top 1 ToStepID from BPMInstRouting where FromStepID = @stepid) 
         set @ReturnStepID = SCOPE_IDENTITY() 
         update BPMInstRouting set ToStepID = @ReturnStepID where FromStepID = @stepid  
     end  
end 
";

                            ParameterList pl = new ParameterList();
                            pl.addParameter("@stepid", SqlDbType.Int, 0, StepID);

                            string BPMConstr = HandleMinoFenOA.BPMConnectionString;

                            SqlConnection Constr = new SqlConnection(BPMConstr);

                            ReturnCode rc = COSystemLib.DataSource.Execute(Constr, sql, pl);

                            // A code other than 100 returns the ReturnCode message; otherwise the
                            // empty string below is returned.
                            if (rc.Code != 100)
                            {
                                return rc.Message;
                            }
                        }
                    }
                }
            }

            return "";
        }

        #endregion
    }
}
