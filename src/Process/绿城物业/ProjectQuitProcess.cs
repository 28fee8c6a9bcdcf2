/*
 * Blocks deletion of a project-exit task while any exit record for it is not marked deleted.
 */
using COSystemLib.BPMWorkFlow;
using System.Data;
using COSystemLib;
using COSystemLib.Ado;
using COSystemLib.Base;

namespace PrideNex.Process.绿城物业
{
    public class ProjectQuitProcess : CustomBPMHandler
    {
        public ProjectQuitProcess() { this.processName = "07.02.01 项目退出"; }
        public ProjectQuitProcess(int taskid) : base(taskid) { this.processName = "07.02.01 项目退出"; }
        public ProjectQuitProcess(int taskid, string processName) : base(taskid, processName) { this.processName = "07.02.01 项目退出"; }

        /// <summary>
        /// Any BCRM_Project_QuitInfo row for this task whose DelStatus is not 1 (null counts as 0)
        /// makes deletion throw NSBPMException. Otherwise true lets the deletion go ahead.
        /// </summary>
        public override bool BeforeDelete(bool fromBPM)
        {
            string sql = string.Empty;
            sql = @"select 1 from BCRM_Project_QuitInfo where isnull(DelStatus ,0)!= 1 and TaskID=" + base.TaskID;
            DataSet ds = new DataSet();
            ReturnCode result = DataSource.Query(sql, ds);
            if (ds.Tables[0].Rows.Count > 0)
            {
                throw new NSBPMException("请先删除对应的退出记录!");
            }
            return true;
        }

    }
}
