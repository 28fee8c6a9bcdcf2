/*
 * Handles the 发文审批流程 workflow on top of CustomBPMHandler and adds a lookup of its counter-sign
 * records; the one-argument constructor passes that process name to the base, while the default
 * one sets processName itself.
 */
using System.Linq;
using System.Data;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using UsersDL = COSystemLib.Ado.SystemUsers;

using Obtelix.Interface;

using System.Data.SqlClient;


namespace PrideNex.Process
{
    /// <summary>
    /// 发文审批流程
    /// </summary>
    public class XMPostingApply : CustomBPMHandler
    {
        /// <summary>
        /// 自定义流程表单处理初始化
        /// </summary>
        public XMPostingApply()
            : base()
        {
            //自定义BPM项目名称
            this.processName = "发文审批流程";
        }

        /// <summary>
        /// 自定义流程表单处理初始化
        /// </summary>
        /// <param name="taskid"></param>
        public XMPostingApply(int taskid)
            : base(taskid, "发文审批流程")
        {
        }

        /// <summary>
        /// 自定义流程表单处理初始化
        /// </summary>
        /// <param name="taskid"></param>
        /// <param name="processName"></param>
        public XMPostingApply(int taskid, string processName)
            : base(taskid, processName)
        {
        }        

        /// <summary>
        /// 获取会签列表
        /// </summary>
        /// <returns></returns>
        public DataTable GetCounterSignList()
        {
            // Reads every BPM_CompFW_CounterSion row for this handler's TaskID, bound as Int, on a
            // new connection from the BPM connection string; an empty table means no records exist
            // for the task.
            string sql = "select * from BPM_CompFW_CounterSion where TaskID=@TaskID";
            ParameterList pl = new ParameterList();
            pl.addParameter("@TaskID", SqlDbType.Int, 0, TaskID);

            DataTable dt = new DataTable();
            SqlConnection Constr = new SqlConnection(HandleMinoFenOA.BPMConnectionString);
            DataSource.Query(Constr, sql, pl, dt);
            return dt;

        }

    }
}
