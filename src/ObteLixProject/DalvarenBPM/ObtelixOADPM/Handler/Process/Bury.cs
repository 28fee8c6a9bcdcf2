/*
 * Maps workflow events for one task to stored procedures: rejection, recede-restart, custom step
 * business, deletion and recede-back to an earlier step. Each method sends the task id and, except
 * for recede-back, the session user id, falling back to "1". It runs the procedure via
 * DataSource.RunProc and lets a "code|message" string in the first result cell replace the
 * returned code. Exceptions become code -999 with a replaced message. Code 100 yields an empty
 * string and any other code yields the summary, so callers see failure only as a non-empty string.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;
using COSystemLib;

namespace PrideNex.Process
{
	/// <summary>
	/// Overrides no Before* hook; those keep the behaviour of CustomBPMHandler.
	/// </summary>
	public class Bury : CustomBPMHandler
	{
		public Bury() { processName = "落葬流程"; } 
		public Bury(int taskid) : base(taskid) { processName = "落葬流程";} 
		public Bury(int taskid, string processName) : base(taskid, processName) { processName = "落葬流程";} 
		
		public override string Reject(bool fromBPM)
		{	
			DataTable dt = new DataTable();
			ReturnCode rc = new ReturnCode();
			
			try
			{ 
				ParameterList pl = new ParameterList();
				// The value is converted to int to match the Int parameter; a conversion failure
				// is caught below and reported as -999.
				pl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID)); 
				pl.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"]!=null?HttpContext.Current.Session["UserID"].ToString():"1");
								
				String sPname = "EngineeringManagement_Bury_BPM_Reject";				
				rc = DataSource.RunProc(sPname, pl, dt);
				
				if(dt!=null&&dt.Rows.Count>0)
				{
	    			String str = dt.Rows[0][0].ToString();					
					// With "100|done" the code becomes 100 and the method returns "", while
					// "3|busy" returns "busy". A pipe at position 0, or no pipe at all, leaves
					// RunProc's code in place.
					if (str.IndexOf("|") > 0)
			      	{
				        rc.Code = PublicFuction.CNullToInt(str.Split('|')[0]);
				        rc.Summary = str.Split('|')[1];
			      	}
				}								
			}
			catch(Exception ex)
			{
				// GetReplacedMessage is applied to the raw exception text before it becomes the
				// returned message.
				rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
      			rc.Code = -999;			
			}
			if(rc.Code == 100)
			{
				return "";
			}
			else
			{
				return rc.Summary;
			}
		}
		public override string RecedeRestart(bool fromBPM)
		{
			DataTable dt = new DataTable();
			ReturnCode rc = new ReturnCode();
			
			try
			{
								
				ParameterList pl = new ParameterList();
				pl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID)); 
				pl.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"]!=null?HttpContext.Current.Session["UserID"].ToString():"1");
								
				String sPname = "EngineeringManagement_Bury_BPM_RecedeRestart";				
				rc = DataSource.RunProc(sPname, pl, dt);
				
				if(dt!=null&&dt.Rows.Count>0)
				{
	    			String str = dt.Rows[0][0].ToString();					
					if (str.IndexOf("|") > 0)
			      	{
				        rc.Code = PublicFuction.CNullToInt(str.Split('|')[0]);
				        rc.Summary = str.Split('|')[1];
			      	}
				}								
			}
			catch(Exception ex)
			{
				rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
      			rc.Code = -999;			
			}
			// Code 0 or any positive code other than 100 is still treated as failure and returns
			// the summary.
			if(rc.Code == 100)
			{
				return "";
			}
			else
			{
				return rc.Summary;
			}
		}
		
		public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, System.Xml.XmlDocument doc, string isSaved)
		{
			DataTable dt = new DataTable();
			ReturnCode rc = new ReturnCode();
			
			try
			{
								
				ParameterList pl = new ParameterList();
				
				// Uses the string TaskID argument rather than the inherited member, sent as
				// VarChar(50) together with the step id and the saved and finished flags.
				pl.addParameter("@TaskID", SqlDbType.VarChar, 50,TaskID); 
				pl.addParameter("@StepID", SqlDbType.VarChar, 50,StepID);
				pl.addParameter("@IsSaved", SqlDbType.VarChar, 50,isSaved);
				pl.addParameter("@IsFinished", SqlDbType.VarChar, 50,IsFinished);
				pl.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"]!=null?HttpContext.Current.Session["UserID"].ToString():"1");
				
				String sPname = "EngineeringManagement_Bury_BPM_CustomBusiness";
				
				rc = DataSource.RunProc(sPname, pl, dt);
				
				if(dt!=null&&dt.Rows.Count>0)
				{
	    			String str = dt.Rows[0][0].ToString();					
					if (str.IndexOf("|") > 0)
			      	{
				        rc.Code = PublicFuction.CNullToInt(str.Split('|')[0]);
				        rc.Summary = str.Split('|')[1];
			      	}
				}								
			}
			catch(Exception ex)
			{
				rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
      			rc.Code = -999;			
			}
			// The same single success code of 100 applies here as in the event hooks.
			if(rc.Code == 100)
			{
				return "";
			}
			else
			{
				return rc.Summary;
			}
		}
		public override string TaskDelete(bool fromBPM)
		{
			DataTable dt = new DataTable();
			ReturnCode rc = new ReturnCode();
			
			try
			{
								
				ParameterList pl = new ParameterList();
				pl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID)); 
				pl.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"]!=null?HttpContext.Current.Session["UserID"].ToString():"1");
								
				String sPname = "EngineeringManagement_Bury_BPM_Delete";				
				rc = DataSource.RunProc(sPname, pl, dt);
				
				if(dt!=null&&dt.Rows.Count>0)
				{
	    			String str = dt.Rows[0][0].ToString();					
					if (str.IndexOf("|") > 0)
			      	{
				        rc.Code = PublicFuction.CNullToInt(str.Split('|')[0]);
				        rc.Summary = str.Split('|')[1];
			      	}
				}								
			}
			catch(Exception ex)
			{
				rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
      			rc.Code = -999;			
			}
			if(rc.Code == 100)
			{
				return "";
			}
			else
			{
				return rc.Summary;
			}
		}
		public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
		{
			DataTable dt = new DataTable();
			ReturnCode rc = new ReturnCode();
			
			try
			{								
				ParameterList pl = new ParameterList();
				pl.addParameter("@TaskID", SqlDbType.Int, 0, Convert.ToInt32(TaskID)); 
				// Only the first entry of toStepIDs is sent, and fromStepID is not passed on. An
				// empty or null array throws inside the try and is reported as -999.
				pl.addParameter("@StepID", SqlDbType.Int, 0, toStepIDs[0]);
				
				String sPname = "EngineeringManagement_Bury_BPM_RecedeBack";				
				rc = DataSource.RunProc(sPname, pl, dt);
				
				if(dt!=null&&dt.Rows.Count>0)
				{
	    			String str = dt.Rows[0][0].ToString();					
					if (str.IndexOf("|") > 0)
			      	{
				        rc.Code = PublicFuction.CNullToInt(str.Split('|')[0]);
				        rc.Summary = str.Split('|')[1];
			      	}
				}								
			}
			catch(Exception ex)
			{
				rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
      			rc.Code = -999;			
			}
			// A failed step change comes back as the summary text; only code 100 returns an empty
			// string.
			if(rc.Code == 100)
			{
				return "";
			}
			else
			{
				return rc.Summary;
			}
		}
	}
}
