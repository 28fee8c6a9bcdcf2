/*
 * Handles workflow callbacks for the form kept in BPM_SalaryPartnershipIncome. Every lifecycle
 * hook accepts and does nothing, and DoCustomBusiness ties the form's HR_SalaryPartnershipIncome
 * rows to the task and sets their months.
 */
using System.Data;
using System.Xml;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Ado;

namespace PrideNex.Process
{
    /// <summary>
    /// 薪酬合伙人业绩提成流程
    /// </summary>
    public class SalaryPartnershipIncomeBPM : CustomBPMHandler
    {
        public SalaryPartnershipIncomeBPM()
        {
            processName = "";
        }

        public SalaryPartnershipIncomeBPM(int taskid)
            : base(taskid)
        {
            // TaskID is assigned explicitly after the base constructor receives the same taskid.
            this.TaskID = taskid;
            processName = "";
        }

        public SalaryPartnershipIncomeBPM(int taskid, string processName)
            : base(taskid, processName)
        {
        }

        /// <summary>
        ///  驳回处理
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string Reject(bool fromBPM)
        {
            return string.Empty;
        }

        public override bool BeforeReject(bool fromBPM)
        {
            return true;
        }
        public override bool BeforeRecedeRestart(bool fromBPM)
        {
            return true;
        }
        public override string RecedeRestart(bool fromBPM)
        {
            return string.Empty;
        }
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            return true;
        }
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            return string.Empty;
        }
        public override string Abort(bool fromBPM)
        {
            return string.Empty;
        }
        public override bool BeforeAbort(bool fromBPM)
        {
            return true;
        }
        public override string PickBackRestart(bool fromBPM)
        {
            return string.Empty;
        }
        public override string Continue(bool fromBPM)
        {
            return string.Empty;
        }
        public override bool BeforeContinue(bool fromBPM)
        {
            return true;
        }

        public override string Approved()
        {
            return string.Empty;
        }

        public override bool BeforeDelete(bool fromBPM)
        {

            return true;
        }

        public override string TaskDelete(bool fromBPM)
        {
            return string.Empty;
        }

        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            // The batch fetches the GUID and 发放年月 stored for @TaskID, then sets TaskID,
            // SalaryMonth and PayMonth on each HR_SalaryPartnershipIncome row sharing that GUID.
            // Appending "-01" to the yyyy-MM text yields the first day of that month, and PayMonth
            // is the month before, so month N gives day 1 of N and of N-1. Without a form row,
            // @GUID stays NULL and no row is updated.
            string strSql = "Declare @GUID  VARCHAR(50)  \n Declare @SalaryMonth  VARCHAR(20)  \n SELECT @GUID=[GUID],@SalaryMonth=发放年月 FROM BPM_SalaryPartnershipIncome WITH(NOLOCK) WHERE TaskID=@TaskID  \n Update HR_SalaryPartnershipIncome Set TaskID=@TaskID,SalaryMonth=CONVERT(DATETIME,@SalaryMonth+'-01'), \n PayMonth=DATEADD(M,-1,CONVERT(DATETIME,@SalaryMonth+'-01')) \n Where GUID=@GUID \n";

            ParameterList ht = new ParameterList();
            // TaskID arrives as a string and is sent as BigInt.
            ht.addParameter("@TaskID", (SqlDbType)System.Data.SqlDbType.BigInt, 0, TaskID);
            DataSource.Execute(strSql, ht);
            // An empty string is returned whenever Execute does not throw; its errors are not
            // caught here.
            return "";
        }

    }
}
