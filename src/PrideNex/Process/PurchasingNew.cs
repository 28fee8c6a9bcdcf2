/*
 * Sends step results for a purchasing approval process to SendBPMStepInfo.SendBPMStep.
 * DoCustomBusiness forwards IsFinished as the status of the given step, and Reject sends status
 * "2" for the instance's current step. Exceptions in either method are caught and returned as
 * translated message text. A fixed process name is set by the first two constructors.
 */
using System;
using COSystemLib.BPMWorkFlow;
using System.Data.SqlClient;
using COSystemLib.Ado;
using BudgetManageLib;

namespace PrideNex.Process
{
    public class PurchasingNew : CustomBPMHandler
    {
        public PurchasingNew()
            : base()
        {
            processName = "02.03.09 采购审批流程";
        }


        public PurchasingNew(int taskid)
            : base(taskid)
        {
            processName = "02.03.09 采购审批流程";
        }

        /// <summary>
        /// The parameter processName hides the member of the same name, so the assignment below
        /// touches only the argument. The caller's value has already been passed to the base.
        /// </summary>
        public PurchasingNew(int taskid, string processName)
            : base(taskid, processName)
        {
            processName = "02.03.09 采购审批流程";
        }

        /// <summary>
        /// 流程每步执行的业务
        /// </summary>
        /// <param name="TaskID"></param>
        /// <param name="StepID"></param>
        /// <param name="Method"></param>
        /// <param name="IsFinished"></param>
        /// <param name="doc"></param>
        /// <param name="isSaved"></param>
        /// <returns></returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, System.Xml.XmlDocument doc, string isSaved)
        {
            COSystemLib.Base.ReturnCode rc = new COSystemLib.Base.ReturnCode();
            try
            {
                string StepName = GetStepName(COSystemLib.Base.PublicFuction.CNullToInt(StepID));

                // The send is skipped when StepID is an empty string. TaskID is converted to Int64
                // before it is passed.
                if (StepID != "")
                {
                    BPMStepInfoEntity bpmStepInfo = new BPMStepInfoEntity();
                    bpmStepInfo.sucStatus = IsFinished;
                    SendBPMStepInfo.SendBPMStep(bpmStepInfo, COSystemLib.Base.PublicFuction.CNullToInt64(TaskID), StepID, 0);
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
                return rc.Summary;
            }
            return string.Empty;
        }

        public override string Reject(bool fromBPM)
        {
            COSystemLib.Base.ReturnCode rc = new COSystemLib.Base.ReturnCode();
            try
            {
                // A zero StepID property skips the send. Status "2" is the value sent on
                // rejection.
                if (StepID != 0)
                {
                    BPMStepInfoEntity bpmStepInfo = new BPMStepInfoEntity();
                    bpmStepInfo.sucStatus = "2";
                    SendBPMStepInfo.SendBPMStep(bpmStepInfo, COSystemLib.Base.PublicFuction.CNullToInt64(TaskID), StepID.ToString(), 0);
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            // Only the catch sets rc. Without an exception, the answer comes from a freshly built
            // ReturnCode: "" when its Code is 100, otherwise its Summary.
            if (rc.Code == 100)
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
