/*
 * When the workflow reports IsFinished as "1", runs Proc_EmployeeSelfService with Action 0 for
 * this task and the current user. A negative return code is raised as NSBPMException, and every
 * other step does nothing and returns an empty string.
 */
using System;
using COSystemLib;
using COSystemLib.Ado;
using System.Data;
using System.Data.SqlClient;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using System.Xml;

namespace PrideNex.Process
{
    /// <summary>
    /// 员工自助授权新增流程
    /// </summary>
    public class EmployeeSelfSerivceAdd : CustomBPMHandler
    {
        public EmployeeSelfSerivceAdd()
            : base()
        {
            // Every constructor sets the same fixed name, even when one is passed in.
            this.processName = "自助授权新增流程";
        }

        public EmployeeSelfSerivceAdd(int taskid)
            : base(taskid)
        {
            this.processName = "自助授权新增流程";
        }

        public EmployeeSelfSerivceAdd(int taskid, string processName)
            : base(taskid, processName)
        {
            this.processName = "自助授权新增流程";
        }

        /// <summary>
        /// 当编写自定义流程
        /// </summary>
        /// <param name="TaskID"></param>
        /// <param name="Method"></param>
        /// <param name="doc"></param>
        /// <param name="isSaved">是否保存数据</param>
        /// <returns></returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, System.Xml.XmlDocument doc, string isSaved)
        {
            if (IsFinished == "1")
            {
                ParameterList pm = new ParameterList();
                pm.addParameter("@OpUserID", System.Data.SqlDbType.BigInt, 32, SystemUsers.UserID);
                pm.addParameter("@TaskID", TaskID);
                // Action 0 selects the add operation in the shared procedure; the edit process
                // calls it with 1.
                pm.addParameter("@Action", System.Data.SqlDbType.Int, 32, 0);
                ReturnCode rc = DataSource.RunProc("Proc_EmployeeSelfService", pm);
                // A negative code from the procedure aborts the finishing step through the
                // exception.
                if (rc.Code < 0)
                {
                    throw new NSBPMException(rc.Summary);
                }
            }
            return "";
        }
    }
}
