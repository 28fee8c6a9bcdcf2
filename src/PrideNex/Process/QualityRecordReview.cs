/*
 * Records the progress of a rectification-result review process on Quality_QualityRecord. It uses
 * the review columns (ReviewState, ReviewTaskID, ResultIsPass), not the submit columns used by the
 * other quality handlers. DoCustomBusiness reads the record id and a pass flag from the form XML
 * and writes them with the task id. TaskDelete sets ReviewState back to 0 for rows linked to the
 * task. Both methods return "" only for code 100.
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
    /// 整改结果及结果复查申报流程处理
    /// </summary>
    public class QualityRecordReview : CustomBPMHandler
    {
        public QualityRecordReview()
            : base()
        {
            processName = "整改结果及结果复查申报流程";
        }


        public QualityRecordReview(int taskid)
            : base(taskid)
        {
            processName = "整改结果及结果复查申报流程";
        }

        public QualityRecordReview(int taskid, string processName)
            : base(taskid, processName)
        {
            processName = "整改结果及结果复查申报流程";
        }

        public override string DoCustomBusiness(string TaskID, string StepID, string Method,
            string IsFinished, XmlDocument doc, string isSaved)
        {
            ReturnCode rc = new ReturnCode();

            try
            {
                int state = 1;
                int recordID = 0;
                int isPass = 0;//检查结果是否通过
                // Both values come from the same form section. A missing node leaves its value at
                // 0.
                XmlNode stepRecordIDNode = doc.SelectSingleNode("XForm/FormData/BPM_整改结果及结果复查流程/RecordID");
                if (stepRecordIDNode != null)
                {
                    recordID = PublicFuction.CNullToInt(stepRecordIDNode.InnerText);
                }
                XmlNode stepIsPassNode = doc.SelectSingleNode("XForm/FormData/BPM_整改结果及结果复查流程/IsPass");
                if (stepIsPassNode != null)
                {
                    // IsPass is converted to an integer and stored as is, so a missing or
                    // non-numeric value is written as 0.
                    isPass = PublicFuction.CNullToInt(stepIsPassNode.InnerText);
                }

                // A non-empty StepID with IsFinished "1" sets ReviewState to 2. Otherwise it stays
                // 1.
                if (StepID != "" && IsFinished == "1")
                {
                    state = 2;
                }

                //更新品质检查记录表
                System.Text.StringBuilder sql = new StringBuilder();
                // For TaskID "90", RecordID 7 and IsPass 1 on a finished step, the statement sets
                // ReviewState=2,ReviewTaskID=90,ResultIsPass=1 where ID=7.
                sql.AppendFormat(" update Quality_QualityRecord set ReviewState={0},ReviewTaskID={1},ResultIsPass={2} ", state, Convert.ToInt32(TaskID), isPass);
                sql.AppendFormat(" where ID={0}", recordID);
                rc = DataSource.Execute(sql.ToString(), null);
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

        public override string TaskDelete(bool fromBPM)
        {
            ReturnCode rc = new ReturnCode();
            try
            {
                // Only rows whose ReviewTaskID matches are reset. ResultIsPass is left unchanged.
                string sql = "update Quality_QualityRecord set ReviewState=0 where ReviewTaskID = " + Convert.ToInt32(TaskID);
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
