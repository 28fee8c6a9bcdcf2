/*
 * Reports workflow events for this process by sending a flowState value through
 * Tb_SendBPMStepInfo.SendBPMStep. The value is "2" when the task finishes or is approved, "1" on
 * reject, and "3" on task delete. Each hook wraps the send in try/catch and returns "" when rc's
 * code is SUCCESS, otherwise rc's summary. rc is assigned only in the catch block, so a send that
 * completes without throwing leaves rc as it was constructed.
 */
using System;
using COSystemLib.BPMWorkFlow;
using System.Xml;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado;
using System.Net.Mail;
using System.Web;
using Obtelix.Interface;

namespace PrideNex.Process
{
    public class LCBid:CustomBPMHandler
    {
         #region StepBPM代码开始
         public LCBid()
        {
        }

         public LCBid(int taskid)
             : base(taskid)
         {
         }

         public LCBid(int taskid, string processName)
             : base(taskid, processName)
         {
         }

         /// <summary>
         /// Sends only when a step ID is given and IsFinished is "1". The step ID string is
         /// forwarded as received.
         /// </summary>
         public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
         {
             ReturnCode rc = new ReturnCode();

             try
             {
                 string stepName = GetStepName(PublicFuction.CNullToInt(StepID));

                         if (StepID != "")
                         {
                             Tb_BPMStepInfoEntity bpmStepInfoEntity = new Tb_BPMStepInfoEntity();
                             if (IsFinished == "1")
                             {//流程结束
                                 ///模拟代码，更新为同步成功
                                 bpmStepInfoEntity.flowState = "2";
                                 // The task ID is converted to Int64 for the send. 0 is always
                                 // passed as the final argument.
                                 Tb_SendBPMStepInfo.SendBPMStep(bpmStepInfoEntity, PublicFuction.CNullToInt64(TaskID), StepID, 0);
                             }
                         }
             }
             catch (Exception e)
             {
                 rc.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                 rc.Code = (int)PubEnumBOFramework.CodeValue.Exception;
             }

             // Collapses the outcome into the workflow's string convention: "" for a SUCCESS code,
             // the replaced exception message otherwise.
             return rc.Code.Equals((int)PubEnumBOFramework.CodeValue.SUCCESS) ? "" : rc.Summary;
         }


        /// <summary>
        /// On approval, flowState "2" is sent with an empty step ID string rather than the current
        /// step.
        /// </summary>
        public override string Approved()
        {
            ReturnCode rc = new ReturnCode();
            
            string stepName = BPMUtility.GetStepName(StepID); //得到当前步骤名称
            try
            {
                string stepName2 = GetStepName(PublicFuction.CNullToInt(StepID));
                if (StepID.ToString() != "")
                {
                   
                    Tb_BPMStepInfoEntity bpmStepInfoEntity = new Tb_BPMStepInfoEntity();
                    bpmStepInfoEntity.flowState = "2";
                    // The step argument is "" here, unlike DoCustomBusiness, which forwards the
                    // step ID it was given.
                    Tb_SendBPMStepInfo.SendBPMStep(bpmStepInfoEntity, PublicFuction.CNullToInt64(TaskID), "", 0);
                  
                }
            }
            catch (Exception e)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rc.Code = (int)PubEnumBOFramework.CodeValue.Exception;
            } 
            
            return rc.Code.Equals((int)PubEnumBOFramework.CodeValue.SUCCESS) ? "" : rc.Summary;
        }

        /// <summary>
        /// A reject is reported as flowState "1" for the current step. It is sent only when the
        /// handler's StepID is non-zero.
        /// </summary>
        public override string Reject(bool fromBPM)
        {
            ReturnCode rc = new ReturnCode();
            try
            {
                if (this.StepID != 0)
                {
                    Tb_BPMStepInfoEntity bpmStepInfoEntity = new Tb_BPMStepInfoEntity();
                    bpmStepInfoEntity.flowState = "1";
                    Tb_SendBPMStepInfo.SendBPMStep(bpmStepInfoEntity, PublicFuction.CNullToInt64(TaskID), StepID.ToString(), 0);
                }
            }
            catch (Exception e)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rc.Code = (int)PubEnumBOFramework.CodeValue.Exception;
            }
            
            return rc.Code.Equals((int)PubEnumBOFramework.CodeValue.SUCCESS) ? "" : rc.Summary;
        }

        /// <summary>
        /// A task delete is reported as flowState "3" for the current step. As with Reject, a zero
        /// StepID sends nothing.
        /// </summary>
        public override string TaskDelete(bool fromBPM)
        {
            ReturnCode rc = new ReturnCode();
            try
            {
                if (this.StepID != 0)
                {
                    Tb_BPMStepInfoEntity bpmStepInfoEntity = new Tb_BPMStepInfoEntity();
                    bpmStepInfoEntity.flowState = "3";
                    Tb_SendBPMStepInfo.SendBPMStep(bpmStepInfoEntity, PublicFuction.CNullToInt64(TaskID), StepID.ToString(), 0);
                }
            }
            catch (Exception e)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                rc.Code = (int)PubEnumBOFramework.CodeValue.Exception;
            }

            return rc.Code.Equals((int)PubEnumBOFramework.CodeValue.SUCCESS) ? "" : rc.Summary;
        }
        #endregion
    }
}
