/*
 * Workflow callback handler whose lifecycle hooks mostly do nothing. Each Before* check returns
 * true, so the step goes ahead, and the other action hooks return an empty string. Real work
 * happens only on completion. Approved looks up the task's workflow info, and DoCustomBusiness
 * reacts to a finished save. Both route into Business2BPM with status "1", which runs the
 * HR_BPM_UserAssess procedure with the task, step and current user IDs.
 */
using COSystemLib;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;
using COSystemLib.Ado;
using System.Data;
using System.Xml;

namespace PrideNex.Process
{
    public class UserAssess : CustomBPMHandler
    {

        public UserAssess()
        {
            this.processName = "";

        }
        /// <summary>
        /// Sets TaskID again after the base constructor has received it, and clears processName.
        /// The two-argument form leaves both to the base class.
        /// </summary>
        public UserAssess(int taskid)
            : base(taskid)
        {
            base.TaskID = taskid;
            this.processName = "";

        }
        public UserAssess(int taskid,string processName)
            : base(taskid, processName)
        {

        }

        public override string Reject(bool fromBPM)
        {
            //UserAssess_Reject 结束流程后的相关业务处理

            return string.Empty;
        }

        public override bool BeforeRecedeRestart(bool fromBPM)
        {
           // UserAssess_BeforeRecedeRestart 在执行实例退回到起草人前 检查条件是否允许数据操作 返回bool，True往下执行，False阻截掉在ApplyCustomAction表中索引的Method的执行。

            return true;
        }

        public override string RecedeRestart(bool fromBPM)
        {
            //UserAssess_RecedeRestart 在实例退回到起草人时执行

            return string.Empty;

        }

        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            //UserAssess_BeforeRecedeBack 在执行实例退回到工作步骤中的某一活动前，检查条件是否允许数据操作 返回bool，True往下执行，False阻截掉在ApplyCustomAction表中索引的Method的执行。

            return true;
        }

        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            //UserAssess_RecedeBack在实例退回到工作步骤中的某一活动时执行

            return string.Empty;
        }

        public override string Abort(bool fromBPM)
        {
            //UserAssess_Abort 废弃实例时执行

            return string.Empty;
        }

        public override bool BeforeAbort(bool fromBPM)
        {
            //UserAssess_BeforeAbort 在执行废弃实例前，检查条件是否允许数据操作 返回bool，True往下执行，False阻截掉在ApplyCustomAction表中索引的Method的执行。

            return true;
        }

        public override string PickBackRestart(bool fromBPM)
        {
            //UserAssess_PickBackRestart 在执行实例从退回到执行人后调用ApplyCustomAction表中索引的Method的方法。

            return string.Empty;
        }

        public override string Continue(bool fromBPM)
        {
            //UserAssess_Continue 在执行实例继续执行后调用ApplyCustomAction表中索引的Method的方法。

            return string.Empty;
        }

        public override bool BeforeContinue(bool fromBPM)
        {
            //UserAssess_BeforeContinue 在执行实例继续执行前调用ApplyCustomAction表中索引的Method的方法。如果返回false则阻止调用方法。

            return true;
        }

        public override bool BeforeDelete(bool fromBPM)
        {
            //UserAssess_BeforeDelete 在执行前调用 返回bool，True往下执行，False阻截掉在ApplyCustomAction表中索引的Method的执行。

            return true;
        }

        public override string TaskDelete(bool fromBPM)
        {
            //UserAssess_Delete 在执行了BeforeDelete过后调用此方法。

            return string.Empty;
        }

        public override string Approved()
        {
            //UserAssess_Approved   结束流程后的相关业务处理

             BPMUtility ut = new BPMUtility();
            // The lookup only gates and feeds the write. With no rows nothing is written;
            // otherwise only the StepID of the first row is used.
            DataTable bpmdt = ut.GetBPMInfo(this.TaskID);

            if (bpmdt.Rows.Count > 0)
            {
                // Passing "1" is what makes Business2BPM take its only working branch.
                Business2BPM(this.TaskID.ToString(), bpmdt.Rows[0]["StepID"].ToString(),"1");
            }
            
            return string.Empty;
        }

        /// <summary>
        /// IsFinished must be exactly "1" for anything to be written. Any other value, including
        /// null, makes the save a no-op that still returns an empty string, and doc is not read.
        /// </summary>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            //业务数据保存
            if (IsFinished == "1")
            {
                Business2BPM(TaskID, StepID, IsFinished);
            }
            return "";
        }

        public void Business2BPM(string TaskID, string StepID, string Status)
        {
            // Any status other than "1" does nothing and no procedure is called.
            if (Status=="1")//结束
            {
                ParameterList pl = new ParameterList();
                // TaskID and StepID are added only when CNullToInt gives a value above zero.
                // Otherwise the parameter is left out of the call rather than sent as zero or
                // blank.
                if (PublicFuction.CNullToInt(TaskID) > 0) pl.addParameter("@TaskID", SqlDbType.BigInt, 0, TaskID);
                if (PublicFuction.CNullToInt(StepID) > 0) pl.addParameter("@StepID", SqlDbType.BigInt, 0, StepID);
                // The user comes from the static SystemUsers.UserID, not from a parameter, so the
                // caller cannot choose who is recorded.
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
                DataSource.RunProc("HR_BPM_UserAssess", pl);
            }

        }


    }



}
