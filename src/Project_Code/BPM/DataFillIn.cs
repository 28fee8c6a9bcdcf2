/*
 * Keeps the ItemStatus of BPM_Decision_DataFillIn rows in step with a decision-data fill-in
 * workflow, matched by TaskID. Each hook writes a fixed status: 1 by default, 2 when a step is
 * finished, 3 on reject, 4 on delete, and 9 when the fill-in step recedes to the start node. Hooks
 * return "" when the update reports code 100 and the summary otherwise.
 */
using System;
using System.Web;
using System.Data.SqlClient;
using COSystemLib;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;
using System.Xml;

namespace PrideNex.Process
{
    public class DataFillIn : CustomBPMHandler
    {
        /// <summary>
        /// 首节点名称
        /// </summary>
        private const string FIRST_NODENAME = "开始";

        /// <summary>
        /// 首节点下面节点名称
        /// </summary>
        private const string SECOND_NODENAME = "填报";

        public DataFillIn()
        {
            processName = "决策数据填报审批流程";
        }

        public DataFillIn(int taskid)
            : base(taskid)
        {
            processName = "决策数据填报审批流程";
        }

        public DataFillIn(int taskid, string processName)
            :base(taskid, processName)
        {
            processName = "决策数据填报审批流程";
        }

        /// <summary>
        /// Status 2 needs both a non-empty StepID and IsFinished "1"; otherwise 1 is written.
        /// TaskID here is the method parameter, and a non-numeric value throws in Convert.ToInt32,
        /// which is reported as code -999.
        /// </summary>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            ReturnCode returnCode = new ReturnCode();
            try
            {
                int intItemStatus = 1;
                if (StepID != "" && IsFinished == "1")
                {
                    intItemStatus = 2;
                }
                string strSql = @"update BPM_Decision_DataFillIn set ItemStatus=" + intItemStatus + " where TaskID = " + Convert.ToInt32(TaskID) + "";                
                returnCode = DataSource.Execute(strSql, null);
            }
            catch (Exception ex)
            {
                returnCode.Summary = (new PublicFrame()).GetReplacedMessage(ex.Message);
                returnCode.Code = -999;
            }

            return returnCode.Code == 100 ? "" : returnCode.Summary;
        }

        /// <summary>
        /// 退文
        /// </summary>
        public override string Reject(bool fromBPM)
        {
            ReturnCode returnCode = new ReturnCode();
            try
            {
                // Reject writes status 3 to every row of this task.
                string strSql = @"update BPM_Decision_DataFillIn set ItemStatus=3 where TaskID = " + Convert.ToInt32(TaskID) + "";                
                returnCode = DataSource.Execute(strSql, null);
            }
            catch (Exception ex)
            {
                returnCode.Summary = (new PublicFrame()).GetReplacedMessage(ex.Message);
                returnCode.Code = -999;
            }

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
            ReturnCode returnCode = new ReturnCode();
            try
            {
                // Deletion marks the rows with status 4 instead of removing them.
                string strSql = @"update BPM_Decision_DataFillIn set ItemStatus=4 where TaskID = " + Convert.ToInt32(TaskID) + "";                
                returnCode = DataSource.Execute(strSql, null);
            }
            catch (Exception ex)
            {
                returnCode.Summary = (new PublicFrame()).GetReplacedMessage(ex.Message);
                returnCode.Code = -999;
            }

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
        /// 回文处理
        /// </summary>
        /// <param name="fromStepID"></param>
        /// <param name="toStepIDs"></param>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            // Only a recede from the fill-in step to targets that include the start node writes
            // status 9; every other recede returns "" with no update. Exceptions from this update
            // reach the engine, since it runs outside any try.
            ReturnCode returnCode = new ReturnCode();
            string[] toStepNames = GetStepNames(toStepIDs);
            string message = "";
            string fromStepName = GetStepName(fromStepID);
            if (SECOND_NODENAME.Equals(fromStepName))
            {
                if (Array.IndexOf(toStepNames, FIRST_NODENAME) > -1)
                {
                    string strSql = @"update BPM_Decision_DataFillIn set ItemStatus=9 where TaskID = " + Convert.ToInt32(TaskID) + "";                    
                    returnCode = DataSource.Execute(strSql, null);
                    message = returnCode.Code == 100 ? "" : returnCode.Summary;
                }
            }
            return message;
        }
    }
}
