/*
 * Hands the external document review workflow to the Office_BPM_ArchivesRoll stored procedure when
 * an approval on a step is completed, either through DoCustomBusiness or through one-click
 * approval, with both paths going through Business2BPM.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml; 
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.OleDb;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using WyglClass;


using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado;
using System.Diagnostics;
using COSystemLib.BPMWorkFlow;

namespace PrideNex.Process
{
    public class ArchivesRoll : CustomBPMHandler
    {

        public ArchivesRoll()
        {
            this.processName = "外部公文书面评审表";
        }

        public ArchivesRoll(int taskid)
            : base(taskid)
        {

            this.processName = "外部公文书面评审表";

        }

        public ArchivesRoll(int taskid, string processName)
            : base(taskid, processName)
        {
            this.processName = "外部公文书面评审表";
        }



        /// <summary>
        /// 审批业务逻辑接口
        /// </summary>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            ReturnCode RC = new ReturnCode();
            try
            {
                // Saves where IsFinished is not "1", and calls with an empty StepID, do nothing;
                // only a completed action on a real step calls the procedure.
                if (StepID != "" && IsFinished == "1")        //如果是审核
                {
                    RC = Business2BPM(TaskID, StepID);
                    // A negative code stops the call with its summary; zero and positive codes
                    // count as success.
                    if (RC.Code < 0) return RC.Summary;
                }
            }
            catch (Exception e)
            {
                RC.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                RC.Code = -999;
                return RC.Summary;
            }
            return string.Empty;
        }

        public override string Approved()//一键批准
        {

            // GetBPMInfo supplies the task's current step; when it returns no row, the procedure
            // is not called.
            DataTable dt = new BPMUtility().GetBPMInfo(this.TaskID);
            if (dt.Rows.Count > 0)
            {
                Business2BPM(PublicFuction.CNullToStr(this.TaskID), PublicFuction.CNullToStr(dt.Rows[0]["StepID"]));
            }
            return string.Empty;
        }

        /// <summary>
        /// Sends only the task ID and the logged-in user, and returns the ReturnCode from RunProc
        /// as it is, without reading a result table.
        /// </summary>
        public ReturnCode Business2BPM(string TaskID, string StepID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@TaskID", SqlDbType.VarChar, 20, TaskID);
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            return DataSource.RunProc("Office_BPM_ArchivesRoll", pl);
        }
    }
}
