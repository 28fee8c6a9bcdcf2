/*
 * Connects a renovation application workflow to FitmentInfo. Reject and delete pass the task ID to
 * FitmentInfo updates, and approval does nothing. DoCustomBusiness reads the submitted XForm to
 * link the master record to the task and to update the related house. Each hook returns "" on
 * success, or otherwise the ReturnCode's Summary or Message.
 */
using System;
using System.Xml;
using WyglClass.Tenement;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;
using COSystemLib;

namespace PrideNex.Process
{
    public class DecorateApply : CustomBPMHandler
    {
        public DecorateApply()
        {
            processName = "装修申请审批流程";
        }

        public DecorateApply(int taskid)
            : base(taskid)
        {
            processName = "装修申请审批流程";
        }

        public DecorateApply(int taskid, string processName)
            :base(taskid, processName)
        {
        }

        /// <summary>
        /// 退文
        /// </summary>
        public override string Reject(bool fromBPM)
        {
            FitmentInfo fitInfo = new FitmentInfo();
            // Rejection passes status 4 for this task to FitmentInfo.Update.
            ReturnCode returnCode = fitInfo.Update(Convert.ToInt32(TaskID), 4);
            if (returnCode.Code == 100)
            {
                return "";
            }
            else
            {
                return returnCode.Summary;
            }
        }

        /// <summary>
        /// 删除
        /// </summary>
        public override string TaskDelete(bool fromBPM)
        {
            FitmentInfo fitInfo = new FitmentInfo();
            // FlowDelete receives the task ID and 0; its failure summary goes back to the engine.
            ReturnCode returnCode = fitInfo.FlowDelete(Convert.ToInt32(TaskID), 0);
            if (returnCode.Code == 100)
            {
                return "";
            }
            else
            {
                return returnCode.Summary;
            }
        }

        /// <summary>
        /// 操作完成调用方法
        /// </summary>
        public override string Approved()
        {
            // Final approval needs no work for this process.
            return "";
        }

        /// <summary>
        /// 操作完成，全部通过事后执行
        ///     流程实例化后通过此步骤将taskid更新到对应流程关联业务数据；
        ///     更新后再同步更新入住数据的审批状态；
        /// </summary>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {         
            // The master record is linked only when the form carries a non-empty ID and TaskID is
            // neither empty nor "-1". A non-numeric ID or TaskID throws, since nothing here
            // catches.
            XmlNode master = doc.SelectSingleNode("XForm/FormData/Wygl_Tenement_FitmentMaster/ID");
            if (((master != null) && !(master.InnerText.Equals(""))) && !TaskID.Equals("") && !"-1".Equals(TaskID))
            {
                int masterID = Convert.ToInt32(master.InnerText);
                FitmentInfo fitInfo = new FitmentInfo();
                ReturnCode returnCode = fitInfo.UpdateTaskID(masterID, Convert.ToInt32(TaskID), "");
                if (returnCode.Code != 100)
                {
                    return returnCode.Message;
                }
            }

            #region 更新入住表中出入状态、签订状态
            XmlNode houseID = doc.SelectSingleNode("XForm/FormData/Wygl_Tenement_FitmentMaster/HouseID");
            XmlNode processState = doc.SelectSingleNode("XForm/FormData/Wygl_Tenement_FitmentMaster/ProcessState");
            // The house update runs only when ProcessState is exactly "1" and HouseID is
            // non-empty, so state is always "1" when passed, with 1 as the third argument.
            if (((processState != null) && processState.InnerText.Equals("1")) && ((houseID != null) && !(houseID.InnerText.Equals(""))))
            {
                long intHouseID = Convert.ToInt32(houseID.InnerText);
                string state = processState.InnerText.ToString();
                FitmentInfo fitInfo = new FitmentInfo();
                ReturnCode returnCode = fitInfo.UpdateCheckedByFlow(state, (long)intHouseID, (long)1, "");

                if (returnCode.Code != 100)
                {
                    return returnCode.Message;
                }
            }
            #endregion

            return "";
        }
    }
}
