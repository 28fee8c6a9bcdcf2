/*
 * Forwards workflow actions on a punishment task to one stored procedure, HR_BPM_Punishments, and
 * names the action in an @ActionName parameter. Most overrides build a Hashtable and pass it to
 * GOBPM. GOBPM adds the current user and TaskID when they are missing, runs the procedure and
 * reduces its reply to true or false. The overrides differ only in how they use that answer: some
 * ignore it, some return it, and some throw NSBPMException or return a message. XML2Business sends
 * the step and finish status with no action name.
 */
using System;
using COSystemLib.BPMWorkFlow;
using System.Collections;
using System.Data.SqlClient;
using System.Data;
using COSystemLib.Ado;
using System.Xml;

namespace PrideNex.Process
{
    public class Punishments : CustomBPMHandler
    {
        public Punishments()
            : base()
        {
            processName = "";
        }


        public Punishments(int taskid)
            : base(taskid)
        {
            // TaskID is assigned here so that the hashtables built below carry this id.
            TaskID = taskid;
            processName = "";
        }

        /// <summary>
        /// Unlike the other two constructors, this one does not set processName itself and leaves
        /// it to the base.
        /// </summary>
        public Punishments(int taskid, string processName)
            : base(taskid, processName)
        {

        }

        /// <summary>
        /// Reject, RecedeRestart, Abort and PickBackRestart discard GOBPM's result, so a false
        /// reply does not stop the action. Only an exception thrown outside GOBPM's try block
        /// escapes, such as the one for a missing user.
        /// </summary>
        public override string Reject(bool fromBPM)
        {
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", TaskID);
            ht.Add("@ActionName", "Reject");
            GOBPM(ht);
            return string.Empty;
        }

        public override string RecedeRestart(bool fromBPM)
        {
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", TaskID);
            ht.Add("@ActionName", "RecedeRestart");
            GOBPM(ht);
            return string.Empty;
        }

        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            bool result = true;
            // toStepIDs must not be null, because its Length is read first. An empty array makes
            // no calls.
            int toCount = toStepIDs.Length;
            for (int i = 0; i < toCount; i++)
            {
                Hashtable ht = new Hashtable();
                ht.Add("@TaskID", TaskID);
                ht.Add("@FromStepID", fromStepID);
                ht.Add("@StepID", toStepIDs[i]);
                ht.Add("@ActionName", "RecedeBack");
                // After a call returns false, the ternary keeps result false without calling GOBPM
                // again. For targets {3, 5, 7}, if 5 fails then 7 is never sent. The method
                // returns an empty string in every case.
                result = (!result) ? result : GOBPM(ht);
            }
            return string.Empty;
        }

        public override string Abort(bool fromBPM)
        {
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", TaskID);
            ht.Add("@ActionName", "Abort");
            GOBPM(ht);
            return string.Empty;
        }

        public override string PickBackRestart(bool fromBPM)
        {
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", TaskID);
            ht.Add("@ActionName", "PickBackRestart");
            GOBPM(ht);
            return string.Empty;
        }

        public override string Continue(bool fromBPM)
        {
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", TaskID);
            ht.Add("@ActionName", "Continue");
            COSystemLib.Base.ReturnCode r = new COSystemLib.Base.ReturnCode();
            bool result = GOBPM(ht);
            // A false reply becomes code -99, and the check below then throws it as
            // NSBPMException.
            if (!result)
            {
                r.Code = -99;
                r.Summary = "不能进行恢复操作！";
            }
            if (r.Code < 0)
            {
                throw new NSBPMException(r.Summary.ToString());
            }
            return string.Empty;
        }


        public override bool BeforeContinue(bool fromBPM)
        {
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", TaskID);
            ht.Add("@ActionName", "BeforeContinue");
            return GOBPM(ht);
        }

        public bool GOBPM(Hashtable ht)
        {
            // Each default is added only when its key is absent, so values the caller already put
            // in ht take precedence.
            if (ht["@UserID"] == null)
            {
                // Without a positive current user id, this throws before the try block, so the
                // exception reaches the caller instead of becoming false.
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
            COSystemLib.Base.ParameterList pl = COSystemLib.Base.PublicFunction.Hashtable2Pl(ht);
            DataTable dt = new DataTable();
            COSystemLib.Base.ReturnCode rc = new COSystemLib.Base.ReturnCode();

            try
            {
                rc = COSystemLib.DataSource.RunProc("HR_BPM_Punishments", pl, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string returnInfo = dt.Rows[0][0].ToString();
                    // The first cell may hold "code|summary". A bar at index 0 is ignored because
                    // IndexOf must be above 0. For example, "-2|locked" gives Code -2, and GOBPM
                    // then returns false.
                    if (returnInfo.IndexOf("|") > 0)
                    {
                        rc.Code = COSystemLib.Base.PublicFuction.CNullToInt(returnInfo.Split('|')[0]);
                        rc.Summary = returnInfo.Split('|')[1];
                    }
                    COSystemLib.Base.PublicFunction.Data2Code(dt, ref rc);
                }

            }
            catch (Exception ex)
            {
                // Any exception from the procedure call or the parsing becomes code -999, so GOBPM
                // returns false instead of throwing.
                rc.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            if (rc.Code < 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 通过处理
        /// </summary>
        /// <returns></returns>
        public override string Approved()
        {
            BPMUtility bpmUtility = new BPMUtility();
            // The current StepID comes from the task's record. With no row, nothing is sent and an
            // empty string is returned.
            DataTable dtBPMInfo = bpmUtility.GetBPMInfo(TaskID);
            if (dtBPMInfo.Rows.Count > 0)
            {
                Hashtable ht = new Hashtable();
                ht.Add("@TaskID", TaskID);
                ht.Add("@StepID", dtBPMInfo.Rows[0]["StepID"].ToString());
                ht.Add("@ActionName", "Approved");
                ht.Add("@Status", "1");
                // Status "1" is sent with the approval. A false reply throws, which stops the
                // approval.
                if (!GOBPM(ht))
                {
                    throw new NSBPMException("不能进行审批操作！");
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// 删除前处理
        /// </summary>
        /// <returns></returns>
        public override bool BeforeDelete(bool fromBPM)
        {
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", TaskID);
            ht.Add("@ActionName", "BeforeDelete");
            return GOBPM(ht);
        }

        /// <summary>
        /// 任务删除
        /// </summary>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {
            Hashtable ht = new Hashtable();
            // No @TaskID is added here because GOBPM supplies the instance's TaskID. A false reply
            // is returned as a message instead of thrown.
            ht.Add("@ActionName", "Delete");
            if (!GOBPM(ht))
                return "业务已经执行不能进行本操作!";
            else
                return string.Empty;
        }

        public override string DoCustomBusiness(string TaskID, string StepID, string Method,
                string IsFinished, XmlDocument doc, string isSaved)
        {
            // XML2Business returns bool.ToString(), so a match with bool.FalseString means the
            // GOBPM call failed.
            if (XML2Business(doc, TaskID, StepID, IsFinished) == bool.FalseString)
                return "不能进行审批操作！";
            return "";
        }

        public string XML2Business(XmlDocument doc, string TaskID, string StepID, string IsFinished)
        {
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", TaskID);
            // StepID is sent only when it converts to a positive integer: "5" is sent, "0" is not.
            // IsFinished goes in as @Status.
            if (COSystemLib.Base.PublicFuction.CNullToInt(StepID) > 0)
                ht.Add("@StepID", StepID);
            ht.Add("@Status", IsFinished);
            return GOBPM(ht).ToString();
        }
    }
}
