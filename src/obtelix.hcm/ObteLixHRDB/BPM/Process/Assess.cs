/*
 * Routes the assessment workflow's events through GOBPM, which sends an @ActionName together with
 * task, step and status values to the HR_BMP_Business2BPMForAssess procedure. Each override fills
 * a Hashtable, GOBPM adds the user and task IDs when they are missing, runs the procedure and
 * turns its code into a bool in which negative means failure. Reject and refill are refused
 * without any call, and the Before hooks return the procedure's verdict. Abort, PickBackRestart,
 * Approved, TaskDelete and DoCustomBusiness turn a false result into a message, and Continue turns
 * it into an exception.
 */
using System;
using System.Web;
using System.Collections;
using COSystemLib;
using COSystemLib.Ado;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;  
using System.Data;
using System.Data.SqlClient;

namespace PrideNex.Process
{
    public class Assess : CustomBPMHandler
    { 
        public Assess()
        {
            this.processName = "";
        }

        public Assess(int taskid)
            : base(taskid)
        {
            this.TaskID = taskid; 
            this.processName = "";
 
        }
        public Assess(int taskid, string processName)
            : base(taskid, processName)
        {
          
        }

        

        public override string Reject(bool fromBPM)
        {
            return "不允许拒绝";
        }
        
        /// <summary>
        /// Both BeforeReject and BeforeRecedeRestart answer false without calling the procedure,
        /// and the matching actions return a refusal message.
        /// </summary>
        public override bool BeforeReject(bool fromBPM)
        {
            return false;
        }

        public override bool BeforeRecedeRestart(bool fromBPM)
        {
            return false;
        }

        public override string RecedeRestart(bool fromBPM)
        {
            return "不允许退回重填！";
        }

        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            bool rt = true;
            // rt = !rt ? rt : GOBPM(ht) calls the procedure only while every earlier target
            // succeeded: for targets 5 and 8, a failure on 5 leaves 8 unsent and the result false.
            // An empty array returns true without any call.
            for (int i = 0, m = toStepIDs.Length; i < m; i++)
            {
                Hashtable ht = new Hashtable();
                ht.Add("@TaskID", this.TaskID);
                ht.Add("@StepID", toStepIDs[i]);
                ht.Add("@ActionName", "BeforeRecedeBack");
                rt = !rt ? rt : GOBPM(ht);
            }
            return rt;
        }

        public override string RecedeBack(bool fromBPM,int fromStepID, int[] toStepIDs)
        {
            bool rt = true;
            for (int i = 0, m = toStepIDs.Length; i < m; i++)
            {
                Hashtable ht = new Hashtable();
                ht.Add("@TaskID", this.TaskID);
                // RecedeBack also sends the source step as @FromStepID and uses the same loop that
                // stops at the first failure.
                ht.Add("@FromStepID", fromStepID);
                ht.Add("@StepID", toStepIDs[i]);
                ht.Add("@ActionName", "RecedeBack");
                rt = !rt ? rt : GOBPM(ht);
            }
            return string.Empty;
        }

        public override string Abort(bool fromBPM)
        {
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", this.TaskID);
            ht.Add("@ActionName", "Abort");
            if (!GOBPM(ht))
                return "业务处理失败，不能进行本操作！";
            return string.Empty;
        }

        public override bool BeforeAbort(bool fromBPM)
        {
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", this.TaskID);
            ht.Add("@ActionName", "BeforeAbort");
            return GOBPM(ht);
         
        }

        public override string PickBackRestart(bool fromBPM)
        {
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", this.TaskID);
            ht.Add("@ActionName", "PickBackRestart");
            if (!GOBPM(ht))
                return "业务处理失败，不能进行本操作！";
            return string.Empty;
        }


        public override string Continue(bool fromBPM)
        {
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", this.TaskID);
            ht.Add("@ActionName", "Continue");
            ReturnCode rc = new ReturnCode();
            bool rb = GOBPM(ht);
            if (!rb)
            {
                // A false result becomes code -99 so the shared check below throws NSBPMException,
                // whereas Abort returns text for the same case.
                rc.Code = -99;
                rc.Summary = "不能进行恢复操作！";
            }
            if (rc.Code < 0)
            {
                throw new NSBPMException(rc.Summary.ToString());
            }
            return string.Empty;
        }

        public override bool BeforeContinue(bool fromBPM)
        {
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", this.TaskID);
            ht.Add("@ActionName", "BeforeContinue");
            return GOBPM(ht);
        }


        public bool GOBPM(Hashtable ht)
        {
            // Hashtable.Add throws on a duplicate key, so @UserID and @TaskID are added only after
            // checking that the caller left them out.
            if (ht["@UserID"] == null)
            {
                // A UserID of zero or less stops the call with an exception, so the procedure
                // never runs without an operator.
                if (SystemUsers.UserID <= 0)
                {
                    throw new NSBPMException("读取不到当前操作员信息，可能登录时间过长，请刷新后重试！");
                }
                ht.Add("@UserID", SystemUsers.UserID);
            }
            if (ht["@TaskID"] == null)
            {
                ht.Add("@TaskID", this.TaskID);
            }
            ParameterList pl = COSystemLib.Base.PublicFunction.Hashtable2Pl(ht);
            DataTable dtResult = new DataTable();
            ReturnCode RC = new ReturnCode();
            try
            {
                RC = DataSource.RunProc("HR_BMP_Business2BPMForAssess", pl, dtResult);
                if (dtResult != null && dtResult.Rows.Count > 0)
                {
                    string Result = dtResult.Rows[0][0].ToString();
                    if (Result.IndexOf("|") > 0)
                    {
                        RC.Code = COSystemLib.Base.PublicFuction.CNullToInt(Result.Split('|')[0]);
                        RC.Summary = Result.Split('|')[1];
                    }
                    // Data2Code runs after the pipe parse, on the same table and with RC passed by
                    // reference.
                    COSystemLib.Base.PublicFunction.Data2Code(dtResult, ref RC);
                }
            }
            catch (Exception e)
            {
                RC.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(e.Message);
                RC.Code = -999;
            }
            // Only negative codes fail; 0 and 100 both count as success, a looser rule than the
            // code-100 test in the agency commission handler.
            if (RC.Code < 0)
            {
                return false;
            }
            return true;
        }

        public override string Approved()//一键批准
        {
            DataTable dt = new BPMUtility().GetBPMInfo(this.TaskID);//获得流程
            if (dt.Rows.Count > 0)
            {
                Hashtable ht = new Hashtable();
                ht.Add("@TaskID", this.TaskID);
                // The current step from GetBPMInfo is sent as text; when there is no row for the
                // task, nothing is sent and approval returns empty.
                ht.Add("@StepID", dt.Rows[0]["StepID"].ToString());
                ht.Add("@ActionName", "Approved");
                ht.Add("@Status", "1");//默认通过审批
                if (!GOBPM(ht))
                    return "业务处理失败，不能进行批准！";
            }
            return string.Empty;
        }

        public override bool BeforeDelete(bool fromBPM)
        {
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", this.TaskID);
            ht.Add("@ActionName", "BeforeDelete");
            return GOBPM(ht);
        }
        public override string TaskDelete(bool fromBPM)
        {
            Hashtable ht = new Hashtable();
            // No @TaskID is added here; GOBPM fills it in from this.TaskID.
            ht.Add("@ActionName", "Delete");
            if (!GOBPM(ht))
                return "业务已经执行不能进行本操作!";
            else
                return string.Empty;
        }



        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, System.Xml.XmlDocument doc, string isSaved)
        {
            // GOBPM's bool comes back as text, so success is the string "True" produced by
            // bool.ToString.
            if (XML2Business(doc, TaskID, StepID, IsFinished) != true.ToString())
                return "业务处理失败，不能进行本操作！";
            return "";
        }

        public string XML2Business(System.Xml.XmlDocument doc, string TaskID, string StepID, string IsFinished)
        {
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", TaskID);
            // @StepID is sent only for a positive step number, so "" or "0" leaves it out; @Status
            // carries IsFinished unchanged.
            if (PublicFuction.CNullToInt(StepID) > 0)
                ht.Add("@StepID", StepID);
            ht.Add("@Status", IsFinished);
            return GOBPM(ht).ToString();
        }
    }
}
