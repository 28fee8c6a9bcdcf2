/*
 * Routes each workflow action on a task to the stored procedure HR_BMP_Business2BPMForTR by
 * overriding the CustomBPMHandler hooks. Each override builds a Hashtable of "@"-prefixed
 * parameters, usually @TaskID plus an @ActionName that names the hook, and hands it to GOBPM.
 * GOBPM fills in the operator's @UserID, runs the procedure and turns a negative result code into
 * an NSBPMException. Because GOBPM either returns true or throws, the Before* hooks veto an action
 * by exception rather than by returning false. Approved also looks up the current step through
 * BPMUtility, and DoCustomBusiness forwards form saves through XML2Business.
 */
using COSystemLib;
using COSystemLib.Ado;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using System;
using System.Collections;
using System.Data;
using System.Web;
using System.Xml;

namespace PrideNex.Process
{
    public class TR : CustomBPMHandler
    {
        /// <summary>
        /// Parameterless form: only processName is set, to an empty string.
        /// </summary>
        public TR()
        {
            processName = "";
        }
        public TR(int taskid)
            : base(taskid)
        {
            this.TaskID = taskid;
            processName = "";
        }
        /// <summary>
        /// Unlike the other two constructors, this one leaves processName to the base constructor
        /// instead of clearing it.
        /// </summary>
        public TR(int taskid, string processName)
            : base(taskid, processName)
        { }
        /// <summary>
        /// Sends ActionName "Reject"; the bool from GOBPM is discarded, and failures surface only
        /// as the NSBPMException it throws.
        /// </summary>
        public override string Reject(bool fromBPM)
        {
            Hashtable htaParameters = new Hashtable();
            htaParameters.Add("@TaskID", this.TaskID);
            htaParameters.Add("@ActionName", "Reject");
            GOBPM(htaParameters);
            return string.Empty;
        }
        /// <summary>
        /// Veto hook: a negative code from the procedure throws NSBPMException instead of returning
        /// false.
        /// </summary>
        public override bool BeforeReject(bool fromBPM)
        {
            Hashtable htaParameters = new Hashtable();
            htaParameters.Add("@TaskID", this.TaskID);
            htaParameters.Add("@ActionName", "BeforeReject");
            return GOBPM(htaParameters);
        }
        public override bool BeforeRecedeRestart(bool fromBPM)
        {
            Hashtable htaParameters = new Hashtable();
            htaParameters.Add("@TaskID", this.TaskID);
            htaParameters.Add("@ActionName", "BeforeRecedeRestart");
            return GOBPM(htaParameters);
        }
        public override string RecedeRestart(bool fromBPM)
        {
            Hashtable htaParameters = new Hashtable();
            htaParameters.Add("@TaskID", this.TaskID);
            htaParameters.Add("@ActionName", "RecedeRestart");
            GOBPM(htaParameters);
            return string.Empty;
        }

        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            bool rtValue = true;
            for (int i = 0, count = toStepIDs.Length; i < count; i++)
            {
                Hashtable htaParameters = new Hashtable();
                htaParameters.Add("@TaskID", this.TaskID);
                htaParameters.Add("@StepID", toStepIDs[i]);
                htaParameters.Add("@ActionName", "BeforeRecedeBack");
                rtValue = rtValue && GOBPM(htaParameters);
            }

            return rtValue;
        }

        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            bool rtValue = true;
            for (int i = 0, count = toStepIDs.Length; i < count; i++)
            {
                Hashtable htaParameters = new Hashtable();
                htaParameters.Add("@TaskID", this.TaskID);
                htaParameters.Add("@FromStepID", fromStepID);
                htaParameters.Add("@StepID", toStepIDs[i]);
                htaParameters.Add("@ActionName", "RecedeBack");
                rtValue = rtValue && GOBPM(htaParameters);
            }

            return string.Empty;
        }
        public override string Abort(bool fromBPM)
        {
            Hashtable htaParameters = new Hashtable();
            htaParameters.Add("@TaskID", this.TaskID);
            htaParameters.Add("@ActionName", "Abort");
            GOBPM(htaParameters);
            return string.Empty;
        }
        public override bool BeforeAbort(bool fromBPM)
        {
            Hashtable htaParameters = new Hashtable();
            htaParameters.Add("@TaskID", this.TaskID);
            htaParameters.Add("@ActionName", "BeforeAbort");
            return GOBPM(htaParameters);
        }
        public override string PickBackRestart(bool fromBPM)
        {
            Hashtable htaParameters = new Hashtable();
            htaParameters.Add("@TaskID", this.TaskID);
            htaParameters.Add("@ActionName", "PickBackRestart");
            GOBPM(htaParameters);
            return string.Empty;
        }
        /// <summary>
        /// An NSBPMException from GOBPM propagates unchanged; the -99 path below applies only to a
        /// false return.
        /// </summary>
        public override string Continue(bool fromBPM)
        {
            Hashtable htaParameters = new Hashtable();
            htaParameters.Add("@TaskID", this.TaskID);
            htaParameters.Add("@ActionName", "Continue");
            ReturnCode enmCheckResult = new ReturnCode();
            bool rtValue = GOBPM(htaParameters);
            if (!rtValue)
            {
                enmCheckResult.Code = -99;
                enmCheckResult.Summary = "不能进行恢复操作！";
            }
            if (enmCheckResult.Code < 0)
            {
                throw new NSBPMException(enmCheckResult.Summary.ToString());
            }
            return string.Empty;
        }
        public override bool BeforeContinue(bool fromBPM)
        {

            Hashtable htaParameters = new Hashtable();
            htaParameters.Add("@TaskID", this.TaskID);
            htaParameters.Add("@ActionName", "BeforeContinue");

            return GOBPM(htaParameters);
        }

        public bool GOBPM(Hashtable ht)
        {
            // A non-positive SystemUsers.UserID is treated as a lost login and aborts before the
            // database is touched.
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
            // TaskDelete relies on this default, since it sends no @TaskID of its own.
            if (ht["@TaskID"] == null)
            {
                ht.Add("@TaskID", this.TaskID);
            }
            ParameterList pl = PublicFunction.Hashtable2Pl(ht);
            DataTable tblReturn = new DataTable();

            ReturnCode enmCheckResult = new ReturnCode();
            try
            {
                // The procedure may report its outcome in the first cell of its first row as
                // "code|message". For example, "-5|Not allowed" yields Code -5 and Summary "Not
                // allowed". A "|" at position 0 is not parsed, because IndexOf must be greater
                // than 0.
                enmCheckResult = DataSource.RunProc("HR_BMP_Business2BPMForTR", pl, tblReturn);
                if (tblReturn != null && tblReturn.Rows.Count > 0)
                {
                    string ErrMessage = tblReturn.Rows[0][0].ToString();
                    if (ErrMessage.IndexOf("|") > 0)
                    {
                        enmCheckResult.Code = COSystemLib.Base.PublicFuction.CNullToInt(ErrMessage.Split('|')[0]);
                        enmCheckResult.Summary = ErrMessage.Split('|')[1];
                    }
                    // Data2Code is then given the same table, with the result passed by reference.
                    PublicFunction.Data2Code(tblReturn, ref enmCheckResult);
                }
            }
            catch (Exception exErr)
            {
                // Any exception from the call becomes Code -999, with its message passed through
                // GetReplacedMessage, so it is thrown again below as NSBPMException.
                enmCheckResult.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(exErr.Message);
                enmCheckResult.Code = -999;
            }
            // The throw sits outside the try, so the catch above does not swallow it.
            if (enmCheckResult.Code < 0)
            {
                throw new NSBPMException(enmCheckResult.Summary.ToString());
            }
            return true;
        }

        /// <summary>
        /// Reads the task's current BPM info. If a row exists, sends ActionName "Approved" with
        /// that row's StepID and Status "1"; with no row nothing is sent, and an empty string is
        /// still returned.
        /// </summary>
        public override string Approved()
        {

            DataTable dt = new BPMUtility().GetBPMInfo(this.TaskID);
            if (dt.Rows.Count > 0)
            {
                Hashtable htaParameters = new Hashtable();
                htaParameters.Add("@TaskID", this.TaskID);
                htaParameters.Add("@StepID", dt.Rows[0]["StepID"].ToString());
                htaParameters.Add("@ActionName", "Approved");
                htaParameters.Add("@Status", "1");
                GOBPM(htaParameters);
            }

            return string.Empty;
        }

        public override bool BeforeDelete(bool fromBPM)
        {
            Hashtable htaParameters = new Hashtable();
            htaParameters.Add("@TaskID", this.TaskID);
            htaParameters.Add("@ActionName", "BeforeDelete");

            return GOBPM(htaParameters);
        }

        public override string TaskDelete(bool fromBPM)
        {
            Hashtable htaParameters = new Hashtable();
            htaParameters.Add("@ActionName", "Delete");
            GOBPM(htaParameters);
            return "";
        }

        /// <summary>
        /// Delegates to XML2Business with the task, step and finished flag, and returns an empty
        /// string.
        /// </summary>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            this.XML2Business(doc, TaskID, StepID, IsFinished);

            return "";
        }

        public string XML2Business(XmlDocument doc, string TaskID, string StepID, string IsFinished)
        {
            Hashtable htaParameters = new Hashtable();
            htaParameters.Add("@TaskID", TaskID);
            if (PublicFuction.CNullToInt(StepID) > 0)
                htaParameters.Add("@StepID", StepID);
            htaParameters.Add("@Status", IsFinished);

            return GOBPM(htaParameters).ToString();
        }
    }
}
