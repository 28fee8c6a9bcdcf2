using System.Data;
using System.Data.SqlClient;
using COSystemLib;
using COSystemLib.Base;

namespace WyglClass.Tenement
{
    /// <summary>
    /// 装修申请台账（Wygl_Tenement_FitmentMaster）；connStr 为空时用默认库，否则为子服务器连接串（已解密）
    /// ProcessState：1审批通过 4驳回 5装修完成 6审批中
    /// </summary>
    public class FitmentInfo
    {
        /// <summary>
        /// 按流程更新装修状态
        /// </summary>
        public ReturnCode Update(int TaskID, int ProcessState)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@TaskID", SqlDbType.Int, 0, TaskID);
            pl.addParameter("@ProcessState", SqlDbType.Int, 0, ProcessState);
            return DataSource.Execute("UPDATE Wygl_Tenement_FitmentMaster SET ProcessState=@ProcessState WHERE TaskID=@TaskID", pl);
        }

        /// <summary>
        /// 流程删除：台账脱离流程
        /// </summary>
        public ReturnCode FlowDelete(int TaskID, int ProcessState)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@TaskID", SqlDbType.Int, 0, TaskID);
            pl.addParameter("@ProcessState", SqlDbType.Int, 0, ProcessState);
            return DataSource.Execute("UPDATE Wygl_Tenement_FitmentMaster SET ProcessState=@ProcessState,TaskID=0 WHERE TaskID=@TaskID", pl);
        }

        /// <summary>
        /// 台账记录流程 TaskID
        /// </summary>
        public ReturnCode UpdateTaskID(int ID, int TaskID, string connStr)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@ID", SqlDbType.Int, 0, ID);
            pl.addParameter("@TaskID", SqlDbType.Int, 0, TaskID);
            return WyglDataSource.Execute(Conn(connStr), "UPDATE Wygl_Tenement_FitmentMaster SET TaskID=@TaskID WHERE ID=@ID", pl);
        }

        /// <summary>
        /// 流程审核后更新房屋的装修审核状态
        /// </summary>
        public ReturnCode UpdateCheckedByFlow(string ProcessState, long HouseID, long IsChecked, string connStr)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@ProcessState", SqlDbType.Int, 0, PublicFuction.CNullToInt(ProcessState));
            pl.addParameter("@HouseID", SqlDbType.BigInt, 0, HouseID);
            pl.addParameter("@IsChecked", SqlDbType.Int, 0, IsChecked);
            return WyglDataSource.Execute(Conn(connStr), "UPDATE Wygl_Tenement_FitmentMaster SET IsChecked=@IsChecked,CheckDate=GETDATE() WHERE HouseID=@HouseID", pl);
        }

        /// <summary>
        /// 保存流程表单上的扩展字段
        /// </summary>
        public ReturnCode UpdateTable(int TaskID, string BPMHouseName, string area, string format, string builder_account, string phonenum1, string builder_person, string phonenum,
            string explain1, string explain2, string explain3, string explain4, string explain5, string material1, string material2, string material3, string material4, string material5,
            string BeginDate, string EndDate, string step1_account, string step2_account, string step3_account, string step4_account, string FileID)
        {
            string[] names = { "BPMHouseName", "area", "format", "builder_account", "phonenum1", "builder_person", "phonenum", "explain1", "explain2", "explain3", "explain4", "explain5",
                "material1", "material2", "material3", "material4", "material5", "BeginDate", "EndDate", "step1_account", "step2_account", "step3_account", "step4_account", "FileID" };
            object[] values = { BPMHouseName, area, format, builder_account, phonenum1, builder_person, phonenum, explain1, explain2, explain3, explain4, explain5,
                material1, material2, material3, material4, material5, BeginDate, EndDate, step1_account, step2_account, step3_account, step4_account, FileID };
            ParameterList pl = new ParameterList();
            pl.addParameter("@TaskID", SqlDbType.Int, 0, TaskID);
            string sql = "UPDATE Wygl_Tenement_FitmentMaster SET ";
            for (int i = 0; i < names.Length; i++)
            {
                sql += (i > 0 ? "," : "") + names[i] + "=@" + names[i];
                pl.addParameter("@" + names[i], SqlDbType.NVarChar, 500, values[i]);
            }
            return DataSource.Execute(sql + " WHERE TaskID=@TaskID", pl);
        }

        private static SqlConnection Conn(string connStr)
        {
            return string.IsNullOrEmpty(connStr) ? null : new SqlConnection(connStr);
        }
    }
}
