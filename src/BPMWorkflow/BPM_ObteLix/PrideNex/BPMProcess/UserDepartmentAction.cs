/*
 * Workflow callback handler that hands approved or saved tasks to the HR_BPM_UserDepartmentAction
 * procedure. Approved and DoCustomBusiness both build a Hashtable of @-prefixed parameters and
 * call GOBPM. GOBPM fills in the current user and task, runs the procedure and reads a
 * "code|message" reply. A false result makes either caller throw NSBPMException. BeforeDelete
 * refuses a task whose BPMInstTasks state is Approved, and the remaining hooks simply pass
 * through.
 */
using System;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;
using COSystemLib.Ado;
using System.Xml;
using System.Data;
using System.Collections;
using COSystemLib;

namespace PrideNex.Process
{
    public class UserDepartmentAction : CustomBPMHandler
    {

        public UserDepartmentAction()
        {
            this.processName = "";

        }
        public UserDepartmentAction(int taskid)
            : base(taskid)
        {
            base.TaskID = taskid;
            this.processName = "";
        }
        public UserDepartmentAction(int taskid, string processName)
            : base(taskid, processName)
        {

        }

        public override string Reject(bool fromBPM)
        {
            //UserDepartmentAction_Reject 结束流程后的相关业务处理

            return string.Empty;
        }

        public override string RecedeRestart(bool fromBPM)
        {
            //UserDepartmentAction_RecedeRestart 在实例退回到起草人时执行

            return string.Empty;

        }

        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            //UserDepartmentAction_RecedeBack在实例退回到工作步骤中的某一活动时执行

            return string.Empty;
        }

        public override string Abort(bool fromBPM)
        {
            //UserDepartmentAction_Abort 废弃实例时执行

            return string.Empty;
        }

        public override bool BeforeAbort(bool fromBPM)
        {
            //UserDepartmentAction_BeforeAbort 在执行废弃实例前，检查条件是否允许数据操作 返回bool，True往下执行，False阻截掉在ApplyCustomAction表中索引的Method的执行。

            return true;
        }

        public override string PickBackRestart(bool fromBPM)
        {
            //UserDepartmentAction_PickBackRestart 在执行实例从退回到执行人后调用ApplyCustomAction表中索引的Method的方法。

            return string.Empty;
        }

        public override string Continue(bool fromBPM)
        {
            //UserDepartmentAction_Continue 在执行实例继续执行后调用ApplyCustomAction表中索引的Method的方法。

            return string.Empty;
        }

        public override bool BeforeContinue(bool fromBPM)
        {
            //UserDepartmentAction_BeforeContinue 在执行实例继续执行前调用ApplyCustomAction表中索引的Method的方法。如果返回false则阻止调用方法。

            return true;
        }
        public bool GOBPM(Hashtable ht)
        {
            if (ht["@UserID"] == null)
            {
                if (SystemUsers.UserID > 0)
                {
                    ht.Add("@UserID", SystemUsers.UserID);
                }
                else
                {
                    throw new NSBPMException("读取不到当前操作员信息，可能登录时间过长，请刷新后重试！");
                }
            }
            if (ht["@TaskID"] == null)
            {
                ht.Add("@TaskID", TaskID);
            }

            ParameterList pl = PublicFunction.Hashtable2Pl(ht);
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                //提交调用处理处理完成后，再返回到当前界面打开pending进行处理
                rc = DataSource.RunProc("HR_BPM_UserDepartmentAction", pl, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string code = dt.Rows[0][0].ToString();
                    // A reply of "-5|bad" sets Code -5 and Summary "bad". IndexOf > 0 needs at
                    // least one character before the bar, so "|x" or text without a bar keeps the
                    // procedure's own ReturnCode. Only the text between the first and second bar
                    // becomes the Summary.
                    if (code.IndexOf(@"|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(code.Split('|')[0]);
                        rc.Summary = code.Split('|')[1];
                    }
                    // Data2Code runs after the bar parsing, on the same table and the same
                    // ReturnCode.
                    PublicFunction.Data2Code(dt, ref rc);
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            if (rc.Code < 0)
            {
                return false;
            }
            else
            {
                return true;
            }


        }
        public override string Approved()
        {
            //UserDepartmentAction_Approved   结束流程后的相关业务处理

            BPMUtility ut = new BPMUtility();
            // The lookup only gates the call. With no workflow rows for the task nothing is sent,
            // and none of the returned columns are used.
            DataTable dt = ut.GetBPMInfo(this.TaskID);
            if (dt.Rows.Count > 0)
            {

                Hashtable ht = new Hashtable();
                ht.Add("@TaskID", TaskID);
                // Status 1 is the same value XML2Business sends when a save arrives with
                // IsFinished "1".
                ht.Add("@Status", 1);
                if (!GOBPM(ht))
                {
                    throw new NSBPMException("业务数据处理失败！");
                }
            }
            return string.Empty;
        }

        public override bool BeforeDelete(bool fromBPM)
        {
            //UserDepartmentAction_BeforeDelete 在执行前调用 返回bool，True往下执行，False不删除。

            ReturnCode rc = new ReturnCode();
            DataTable dt = new DataTable();

            string sql = string.Format(@"SELECT * FROM BPMInstTasks A with(nolock)
            Where A.TaskID={0} ", TaskID);

            BPMDataSource.Query(sql, null, dt);
            // Starts at 100 (allowed), and only a State equal to Approved after trimming turns it
            // negative. A missing task row therefore allows the delete. The Summary text is set
            // but only the boolean leaves the method.
            rc.Code = 100;
            if (dt.Rows.Count > 0)
            {
                string state = dt.Rows[0]["State"].ToString();
                if (state.Trim().Equals("Approved"))
                {
                    rc.Code = -100;                   
                    rc.Summary = "已经走完的流程不能删除!";

                }
            }
            if (rc.Code > 0)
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
            //UserDepartmentAction_Delete 在执行了BeforeDelete过后调用此方法。

            return string.Empty;
        }
        //业务保存数据读取更新BPM实体
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            // XML2Business returns GOBPM's bool as text, so a match with bool.FalseString
            // ("False") means failure. The XmlDocument is passed along but never read.
            if (XML2Business(doc, TaskID, StepID, IsFinished) == bool.FalseString)
            {
                throw new NSBPMException("业务数据处理失败！");
            }
              return "";
        }

        //数据解析
        public string XML2Business(XmlDocument doc, string TaskID, string StepID, string IsFinished)
        {

            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", TaskID);
            // StepID is sent only when CNullToInt gives a positive value. @Status carries
            // IsFinished as given, so unfinished saves also reach the procedure, unlike in the
            // assessment handler.
            if (PublicFuction.CNullToInt(StepID) > 0) ht.Add("@StepID", StepID);          
            ht.Add("@Status", IsFinished);

            return GOBPM(ht).ToString();

        }

    }


}
