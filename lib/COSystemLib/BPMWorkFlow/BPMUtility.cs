using System;
using System.Data;
using COSystemLib.Base;

namespace COSystemLib.BPMWorkFlow
{
    /// <summary>
    /// BPM流程常用查询
    /// </summary>
    public class BPMUtility
    {
        /// <summary>
        /// 业务与流程的对应信息（WF_BusinessUserBPM：BusinessCode、BusinessID、TaskID、StepID ...），最新的在前
        /// </summary>
        public DataTable GetBPMInfo(int TaskID)
        {
            string sql = "SELECT A.* FROM WF_BusinessUserBPM A WITH(NOLOCK) WHERE A.TaskID=@TaskID ORDER BY A.ID DESC";
            ParameterList pl = new ParameterList();
            pl.addParameter("@TaskID", SqlDbType.Int, 0, TaskID);
            DataTable dt = new DataTable();
            DataSource.Query(sql, pl, dt);
            return dt;
        }

        /// <summary>
        /// 步骤名称（BPMInstProcSteps.NodeName）
        /// </summary>
        public static string GetStepName(int StepID)
        {
            string sql = "SELECT NodeName FROM BPMInstProcSteps WITH(NOLOCK) WHERE StepID=@StepID";
            ParameterList pl = new ParameterList();
            pl.addParameter("@StepID", SqlDbType.Int, 0, StepID);
            DataTable dt = new DataTable();
            BPMDataSource.Query(sql, pl, dt);
            return dt.Rows.Count > 0 ? PublicFuction.CNullToStr(dt.Rows[0]["NodeName"]) : "";
        }

        /// <summary>
        /// 任务信息（BPMInstTasks）
        /// </summary>
        public static DataTable FindTask(int TaskID)
        {
            string sql = "SELECT * FROM BPMInstTasks WITH(NOLOCK) WHERE TaskID=@TaskID";
            ParameterList pl = new ParameterList();
            pl.addParameter("@TaskID", SqlDbType.Int, 0, TaskID);
            DataTable dt = new DataTable();
            BPMDataSource.Query(sql, pl, dt);
            return dt;
        }

        /// <summary>
        /// 任务的人工步骤（BPMInstProcSteps.HumanStep=1）
        /// </summary>
        public static DataTable FindHumanStepByTask(int TaskID)
        {
            string sql = "SELECT * FROM BPMInstProcSteps WITH(NOLOCK) WHERE TaskID=@TaskID AND HumanStep=1 ORDER BY StepID";
            ParameterList pl = new ParameterList();
            pl.addParameter("@TaskID", SqlDbType.Int, 0, TaskID);
            DataTable dt = new DataTable();
            BPMDataSource.Query(sql, pl, dt);
            return dt;
        }

        /// <summary>
        /// BPM数据库名
        /// </summary>
        public static string GetDbName()
        {
            return BPMDBSetting.DBName;
        }

        /// <summary>
        /// BPM数据库名，forSql=true 时带“..”前缀
        /// </summary>
        public static string GetDbName(bool forSql)
        {
            return forSql ? BPMDBSetting.DBNameSql : BPMDBSetting.DBName;
        }

        /// <summary>
        /// 任务状态名称
        /// </summary>
        public static string GetTaskStateName(string state)
        {
            switch ((state ?? "").ToLower())
            {
                case "running": return "审批中";
                case "approved": return "已通过";
                case "rejected": return "已拒绝";
                case "aborted": return "已撤销";
                case "deleted": return "已删除";
                default: return state;
            }
        }
    }
}
