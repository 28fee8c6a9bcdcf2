/*
 * Handles a task whose only database work is the changePhone_BPM procedure. Most lifecycle hooks
 * return true or an empty string without side effects, while Approved and DoCustomBusiness both
 * reach GOBPM. GOBPM fills in missing @UserID and @TaskID entries, converts the hashtable to
 * parameters, and throws NSBPMException when the procedure reports a negative code.
 */
using System;
using System.Collections;
using System.Xml;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;
using COSystemLib.Ado;
using COSystemLib;

namespace PrideNex.Process
{
	public class changePhone : CustomBPMHandler
	{
		public changePhone() { processName = ""; }
		/// <summary>
		/// Assigns TaskID directly as well as passing it to the base constructor.
		/// </summary>
		public changePhone(int taskid) : base(taskid) { TaskID = taskid;processName = ""; }
		public changePhone(int taskid, string processName) : base(taskid, processName) {}

		public override bool BeforeReject(bool fromBPM) { return true; }
		public override string Reject(bool fromBPM){return string.Empty;}

		public override bool BeforeRecedeRestart(bool fromBPM) { return true; }
		public override string RecedeRestart(bool fromBPM) { return string.Empty; }
		public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs) { return true; }
		public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs) { return string.Empty; }
		public override string Abort(bool fromBPM) {return string.Empty;}
		public override bool BeforeAbort(bool fromBPM) { return true; }

		public override string PickBackRestart(bool fromBPM) { return string.Empty; }
		public override string Continue(bool fromBPM) { return string.Empty; }
		public override bool BeforeContinue(bool fromBPM) { return true; }
		public override string Approved() 
		{
			Hashtable ht = new Hashtable();
			ht.Add("@TaskID",TaskID);
			// GOBPM's result is ignored here; a failure reaches the caller only as the exception
			// it throws.
			GOBPM(ht); 
			return string.Empty;
		}
        public override bool BeforeDelete(bool fromBPM) { return true; }
        public override string TaskDelete(bool fromBPM) { return string.Empty; }


		public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, System.Xml.XmlDocument doc,string isSaved)
		{
			// The returned string is discarded, so this method returns "" unless GOBPM throws.
			XML2Business(doc, TaskID, StepID,IsFinished);
			return "";
		}

		public string XML2Business(XmlDocument doc, string TaskID, string StepID,string IsFinished)
		{
            // An IsFinished of "0" skips the procedure, and any other value runs it. On success
            // the method returns "True", the string form of GOBPM's bool result.
            if (IsFinished.Equals("0")) return "";
			Hashtable ht= new Hashtable();
			ht.Add("@TaskID",TaskID);
			return GOBPM(ht).ToString();
		}

		public bool GOBPM(Hashtable ht)
		{
			if(ht["@UserID"]==null)
			{
				// A user id below 1 stops the call with a fixed message before any database work
				// is done.
				if(SystemUsers.UserID < 1){throw new NSBPMException("读取不到当前操作员信息，可能登录时间过长，请刷新后重试！");}
				ht.Add("@UserID",SystemUsers.UserID);
			}
			if(ht["@TaskID"]==null)
			{
				ht.Add("@TaskID",TaskID);
			}
			ParameterList pl = PublicFunction.Hashtable2Pl(ht);

			ReturnCode rc = new ReturnCode();
			try
			{
				rc = DataSource.RunProc("changePhone_BPM", pl);
			}
			catch(Exception ex)
			{
				rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
      			rc.Code = -999;			
			}
			// Any non-negative code passes here, unlike the checks against 100 in the other
			// handlers. Caught exceptions become -999 and are rethrown as NSBPMException.
			if(rc.Code < 0)
			{
				throw new NSBPMException(rc.Summary.ToString());
			}
			return true;
		}

	}
}
