/*
 * Registers teaching progress with an external data interface while a mentoring form's task is
 * running. DoCustomBusiness reads the teaching cycle ID and applicant account from the form XML
 * and resolves the account to a user ID. It then sends HR_addTeachingProgress with the task ID,
 * cycle ID and user ID. GetDetail reads the form row from the BPM database by task ID.
 */
using System;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;
using System.Xml;
using System.Data;
using COSystemLib;
using Obtelix.Interface;
using System.Data.SqlClient;
using System.Collections;
using COSystemLib.Ado;

namespace PrideNex.Process.绿城物业
{
    public class TeachingProgress : CustomBPMHandler
    {
        public TeachingProgress() { this.processName = "新员工369实践课程计划和总结"; }
        public TeachingProgress(int taskid) : base(taskid) { this.processName = "新员工369实践课程计划和总结"; }
        /// <summary>
        /// This constructor keeps the process name the base sets.
        /// </summary>
        public TeachingProgress(int taskid, string processName) : base(taskid, processName) { }
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            //自定义业务处理,对于特殊逻辑的流程节点可以写在此处,同时也可以作为事件处理程序
            XmlNode teachingCycleIdNode = doc.SelectSingleNode("XForm/FormData/BPM_带教辅导填报表单/带教周期ID");
            XmlNode applyAccNode = doc.SelectSingleNode("XForm/FormData/BPM_带教辅导填报表单/申请人账号");
            // Runs on each unfinished action of a real task (not empty, not "-1") that carries a
            // cycle ID.
            if (IsFinished.Equals("0") && teachingCycleIdNode != null && !teachingCycleIdNode.InnerText.Equals("") && !TaskID.Equals("") && !TaskID.Equals("-1"))
            {//流程开始添加进度

                XmlNode typeNode = doc.SelectSingleNode("XForm/FormData/BPM_带教辅导填报表单/IsHuman");
                // Only forms whose IsHuman is "1" are sent.
                if (typeNode != null && typeNode.InnerText.Equals("1"))
                {
                    // A missing or empty account becomes "0", and quotes are doubled before the
                    // account goes into the filter. No match leaves userId at 0, which is still
                    // sent.
                    string applyAccount = applyAccNode != null && !applyAccNode.InnerText.Equals("") ? applyAccNode.InnerText : "0";
                    var user = new SystemUsers();
                    DataTable dt = user.findCondition(" and a.Account = '" + applyAccount.Replace("'", "''") + "'", null);
                    long userId = 0;
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        userId = PublicFuction.CNullToInt64(dt.Rows[0]["UserID"]);
                    }
                    V9DataInterface interfaceObj = new V9DataInterface();
                    Hashtable parameters = new Hashtable();
                    parameters.Add("taskId", base.TaskID);
                    parameters.Add("teachingCycleId", teachingCycleIdNode.InnerText);
                    parameters.Add("userId", userId);
                    // The reply is not inspected; the handler returns an empty string either way.
                    string returnStr = interfaceObj.SendRequest("HR_addTeachingProgress", parameters);
                }
            }

            return "";
        }
        private DataTable GetDetail()
        {
            // Reads the form row through its own connection to the BPM database, filtered by the
            // base's taskID.
            string sql = "select * from BPM_带教辅导填报表单 where taskID=" + taskID;

            DataTable dt = new DataTable();
            DataSource.Query(new SqlConnection(HandleMinoFenOA.BPMConnectionString), sql, null, dt);
            return dt;
        }
    }
}
