using System.Data;
using COSystemLib;
using COSystemLib.Base;

namespace AdministrationLib.Stamp
{
    /// <summary>
    /// 印章管理：Office_Stamp（Status 1 在库 2 预约中 3 外借中，SealCount 盖章次数）
    /// </summary>
    public class StampManage
    {
        /// <summary>
        /// 修改印章状态
        /// </summary>
        /// <param name="StampIDs">印章ID，逗号分隔</param>
        public ReturnCode SetStatus(string StampIDs, int Status)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@Status", SqlDbType.Int, 0, Status);
            return DataSource.Execute("UPDATE Office_Stamp SET Status=@Status WHERE ID IN (" + IDList.Format(StampIDs) + ")", pl);
        }

        /// <summary>
        /// 盖章后累加盖章次数
        /// </summary>
        public ReturnCode AddSealCount(string StampIDs)
        {
            return DataSource.Execute("UPDATE Office_Stamp SET SealCount=ISNULL(SealCount,0)+1 WHERE ID IN (" + IDList.Format(StampIDs) + ")", null);
        }
    }

    /// <summary>
    /// 印章外借任务：Office_Stamp_LendTask（Status 0 申请 1 已领用 2 已归还 3 已退回）
    /// </summary>
    public class Stamp_LendTask
    {
        /// <summary>
        /// 申请前检查印章是否都在库
        /// </summary>
        public ReturnCode VerifyApply(string StampIDs)
        {
            ReturnCode rc = new ReturnCode();
            DataTable dt = new DataTable();
            DataSource.Query("SELECT ID,StampName,Status FROM Office_Stamp WITH(NOLOCK) WHERE ID IN (" + IDList.Format(StampIDs) + ")", null, dt);
            string names = "";
            foreach (DataRow dr in dt.Rows)
            {
                if (PublicFuction.CNullToInt(dr["Status"]) != 1)
                {
                    names += (names == "" ? "" : "、") + PublicFuction.CNullToStr(dr["StampName"]);
                }
            }
            if (names != "")
            {
                rc.Code = -1;
                rc.Summary = "印章【" + names + "】已被预约或外借，请重新选择！";
                return rc;
            }
            rc.Code = ErrorCode.Success;
            return rc;
        }

        /// <summary>
        /// 登记外借申请
        /// </summary>
        /// <param name="TaskID">任务ID</param>
        /// <param name="SerialNum">流水号</param>
        /// <param name="UserID">申请人</param>
        /// <param name="StampIDs">印章ID，逗号分隔</param>
        public ReturnCode Apply(int TaskID, string SerialNum, long UserID, string StampIDs)
        {
            string strSql = @"DELETE FROM Office_Stamp_LendTask WHERE TaskID=@TaskID
                INSERT INTO Office_Stamp_LendTask(TaskID,SerialNum,UserID,StampID,Status,CreateDate)
                SELECT @TaskID,@SerialNum,@UserID,ID,0,GETDATE() FROM Office_Stamp WHERE ID IN (" + IDList.Format(StampIDs) + ")";
            ParameterList pl = new ParameterList();
            pl.addParameter("@TaskID", SqlDbType.Int, 0, TaskID);
            pl.addParameter("@SerialNum", SqlDbType.VarChar, 50, SerialNum);
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, UserID);
            return DataSource.Execute(strSql, pl);
        }

        /// <summary>
        /// 领用：印章改为外借中
        /// </summary>
        public ReturnCode Lend(string TaskID)
        {
            string strSql = @"UPDATE Office_Stamp_LendTask SET Status=1,LendDate=GETDATE() WHERE TaskID=@TaskID AND Status=0
                UPDATE Office_Stamp SET Status=3 WHERE ID IN (SELECT StampID FROM Office_Stamp_LendTask WHERE TaskID=@TaskID)";
            return DataSource.Execute(strSql, TaskParam(TaskID));
        }

        /// <summary>
        /// 归还：印章改为在库
        /// </summary>
        public ReturnCode Return(string TaskID)
        {
            string strSql = @"UPDATE Office_Stamp_LendTask SET Status=2,ReturnDate=GETDATE() WHERE TaskID=@TaskID AND Status IN (0,1)
                UPDATE Office_Stamp SET Status=1 WHERE ID IN (SELECT StampID FROM Office_Stamp_LendTask WHERE TaskID=@TaskID)";
            return DataSource.Execute(strSql, TaskParam(TaskID));
        }

        /// <summary>
        /// 退回、删除、撤下：作废申请，未归还的印章改为在库
        /// </summary>
        public ReturnCode Reject(string TaskID)
        {
            string strSql = @"UPDATE Office_Stamp SET Status=1 WHERE ID IN (SELECT StampID FROM Office_Stamp_LendTask WHERE TaskID=@TaskID AND Status IN (0,1))
                UPDATE Office_Stamp_LendTask SET Status=3 WHERE TaskID=@TaskID AND Status IN (0,1)";
            return DataSource.Execute(strSql, TaskParam(TaskID));
        }

        /// <summary>
        /// 退回重新填写：印章改为在库，申请待重新发起
        /// </summary>
        public ReturnCode RecedeRestart(string TaskID)
        {
            string strSql = @"UPDATE Office_Stamp SET Status=1 WHERE ID IN (SELECT StampID FROM Office_Stamp_LendTask WHERE TaskID=@TaskID AND Status IN (0,1))
                UPDATE Office_Stamp_LendTask SET Status=0,LendDate=NULL WHERE TaskID=@TaskID AND Status IN (0,1)";
            return DataSource.Execute(strSql, TaskParam(TaskID));
        }

        private ParameterList TaskParam(string TaskID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@TaskID", SqlDbType.Int, 0, PublicFuction.CNullToInt(TaskID));
            return pl;
        }
    }
}
