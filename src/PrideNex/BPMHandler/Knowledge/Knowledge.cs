/*
 * Runs the stored procedure Office_BPM_Knowledge for a workflow task, passing the task ID and the
 * current user ID. DoCustomBusiness calls it only when a step ID is given and the task is
 * finished. Approved calls it after reading the step from the task's BPM info. Each public entry
 * point returns an empty string when it has nothing to report, or an error message.
 */
using System;
using COSystemLib.BPMWorkFlow;
using System.Xml;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado;
using System.Data;
using System.Net.Mail;
using System.Web;
using System.Data.SqlClient;
using Obtelix.Interface;

namespace PrideNex.Process
{
    public class Knowledge : CustomBPMHandler
    {
        public Knowledge()
        {
            processName = "内部公文书面评审表";
        }

        public Knowledge(int taskid)
            : base(taskid)
        {
            processName = "内部公文书面评审表";
        }

        public Knowledge(int taskid, string processName)
            : base(taskid, processName)
        {
            processName = "内部公文书面评审表";
        }

        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            ReturnCode rc = new ReturnCode();

            try
            {
                // Only a non-empty step with IsFinished "1" reaches the database. Any other
                // combination returns "" without running the procedure.
                if (StepID != "" && IsFinished == "1")
                {
                    rc = Business2BPM(TaskID, StepID);
                    // Only a negative procedure code is reported. Zero or positive codes fall
                    // through to the empty-string result.
                    if (rc.Code < 0) return rc.Summary;
                }
                
            }
            catch (Exception e)
            {
                // An exception is turned into a message string for the workflow caller instead of
                // being rethrown.
                rc.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rc.Code = (int)PubEnumBOFramework.CodeValue.Exception;
                return rc.Summary;
            }

            return "";
        }

        public override string Approved()
        {
            // If GetBPMInfo returns no rows for this task, nothing is run. Otherwise the StepID
            // column of the first row is used.
            DataTable table = new BPMUtility().GetBPMInfo(TaskID);
            if (table.Rows.Count > 0)
            {
                Business2BPM(PublicFuction.CNullToStr(TaskID), PublicFuction.CNullToStr(table.Rows[0]["StepID"]));
            }

            return string.Empty;
        }

        /// <summary>
        /// The task ID is sent as VarChar(20) and the user ID comes from SystemUsers. The
        /// procedure's ReturnCode is returned unchanged.
        /// </summary>
        public ReturnCode Business2BPM(string TaskID, string StepID)
        {
            ParameterList paramList = new ParameterList();
            paramList.addParameter("@TaskID", SqlDbType.VarChar, 20, TaskID);
           
            paramList.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            return DataSource.RunProc("Office_BPM_Knowledge", paramList);
        }
    }
}
