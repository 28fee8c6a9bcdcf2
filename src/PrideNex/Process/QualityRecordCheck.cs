/*
 * Stores the progress of a quality supervision process in Quality_QualityRecord. DoCustomBusiness
 * takes the record id from the form XML and writes SubmitState and CheckTaskID on that row.
 * TaskDelete sets SubmitState back to 0 for all rows whose CheckTaskID is the task. An empty
 * string is returned only when the database call reports code 100.
 */
using System;
using System.Text;
using COSystemLib.BPMWorkFlow;
using COSystemLib;
using COSystemLib.Ado;
using System.Xml;
using COSystemLib.Base;

namespace PrideNex.Process
{
    /// <summary>
    /// 品质督导流程处理
    /// </summary>
    public class QualityRecordCheck : CustomBPMHandler
    {
        public QualityRecordCheck()
            : base()
        {
            processName = "品质督导流程";
        }


        public QualityRecordCheck(int taskid)
            : base(taskid)
        {
            processName = "品质督导流程";
        }

        public QualityRecordCheck(int taskid, string processName)
            : base(taskid, processName)
        {
            processName = "品质督导流程";
        }

        public override string DoCustomBusiness(string TaskID, string StepID, string Method,
            string IsFinished, XmlDocument doc, string isSaved)
        {
            ReturnCode rc = new ReturnCode();

            try
            {
                int state = 1;
                int recordID = 0;
                // The record id is read from a different form node than in the subsidiary
                // supervision handler. If the node is missing, recordID stays 0.
                XmlNode stepRecordIDNode = doc.SelectSingleNode("XForm/FormData/BPM_检查记录及整改要求流程/RecordID");
                if (stepRecordIDNode != null)
                {
                    recordID = PublicFuction.CNullToInt(stepRecordIDNode.InnerText);
                }

                // Only a non-empty StepID together with IsFinished "1" moves the state to 2.
                if (StepID != "" && IsFinished == "1")
                {
                    state = 2;
                }

                //更新品质检查记录表
                System.Text.StringBuilder sql = new StringBuilder();
                // For TaskID "57", a finished step and RecordID 12, the statement sets
                // SubmitState=2,CheckTaskID=57 where ID=12. A non-numeric TaskID throws here and
                // is turned into code -999.
                sql.AppendFormat(" update Quality_QualityRecord set SubmitState={0},CheckTaskID={1} ", state, Convert.ToInt32(TaskID));
                sql.AppendFormat(" where ID={0}", recordID);
                rc = DataSource.Execute(sql.ToString(), null);
            }
            catch (Exception ex)
            {
                rc.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
            // Code 100 is treated as success. Any other code, including -999 from the catch,
            // returns the summary text.
            return rc.Code == 100 ? "" : rc.Summary;
        }

        public override string TaskDelete(bool fromBPM)
        {
            ReturnCode rc = new ReturnCode();
            try
            {
                // The reset uses the instance's TaskID to find the rows, not the form data.
                string sql = "update Quality_QualityRecord set SubmitState=0 where CheckTaskID = " + Convert.ToInt32(TaskID);
                rc = DataSource.Execute(sql, null);
            }
            catch (Exception ex)
            {
                rc.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                rc.Code = -999;
            }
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
