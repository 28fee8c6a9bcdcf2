using System.Data;
using COSystemLib;
using COSystemLib.Base;

namespace AdministrationLib.Certificate
{
    /// <summary>
    /// 证照借用任务：Office_Certificate_Task（Status 0 申请 1 已借出 2 已归还 3 已退回）；
    /// 证照 Office_Certificate（Status 1 在库 2 借出）
    /// </summary>
    public class Certificate_Task
    {
        /// <summary>
        /// 登记借用申请
        /// </summary>
        /// <param name="TaskID">任务ID</param>
        /// <param name="SerialNum">流水号</param>
        /// <param name="UserID">申请人</param>
        /// <param name="CertificateIDs">证照ID，逗号分隔</param>
        public ReturnCode Apply(int TaskID, string SerialNum, long UserID, string CertificateIDs)
        {
            string strSql = @"DELETE FROM Office_Certificate_Task WHERE TaskID=@TaskID
                INSERT INTO Office_Certificate_Task(TaskID,SerialNum,UserID,CertificateID,Status,CreateDate)
                SELECT @TaskID,@SerialNum,@UserID,ID,0,GETDATE() FROM Office_Certificate WHERE ID IN (" + IDList.Format(CertificateIDs) + ")";
            ParameterList pl = TaskParam(TaskID);
            pl.addParameter("@SerialNum", SqlDbType.VarChar, 50, SerialNum);
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, UserID);
            return DataSource.Execute(strSql, pl);
        }

        /// <summary>
        /// 任务是否已有有效的借用申请（没有则需重新登记）
        /// </summary>
        public bool VeryifTask(int TaskID)
        {
            DataTable dt = new DataTable();
            DataSource.Query("SELECT TOP 1 ID FROM Office_Certificate_Task WITH(NOLOCK) WHERE TaskID=@TaskID AND Status IN (0,1)", TaskParam(TaskID), dt);
            return dt.Rows.Count > 0;
        }

        /// <summary>
        /// 借出：证照须在库，借出后改为借出
        /// </summary>
        public ReturnCode Lend(string TaskID)
        {
            ReturnCode rc = new ReturnCode();
            ParameterList pl = TaskParam(PublicFuction.CNullToInt(TaskID));
            DataTable dt = new DataTable();
            DataSource.Query(@"SELECT A.CertificateName FROM Office_Certificate A WITH(NOLOCK)
                INNER JOIN Office_Certificate_Task B WITH(NOLOCK) ON A.ID=B.CertificateID
                WHERE B.TaskID=@TaskID AND B.Status=0 AND A.Status=2", pl, dt);
            if (dt.Rows.Count > 0)
            {
                string names = "";
                foreach (DataRow dr in dt.Rows)
                {
                    names += (names == "" ? "" : "、") + PublicFuction.CNullToStr(dr["CertificateName"]);
                }
                rc.Code = -1;
                rc.Summary = "证照【" + names + "】已借出，请归还后再借用！";
                return rc;
            }
            return DataSource.Execute(@"UPDATE Office_Certificate SET Status=2 WHERE ID IN (SELECT CertificateID FROM Office_Certificate_Task WHERE TaskID=@TaskID AND Status=0)
                UPDATE Office_Certificate_Task SET Status=1,LendDate=GETDATE() WHERE TaskID=@TaskID AND Status=0", pl);
        }

        /// <summary>
        /// 归还：证照改为在库
        /// </summary>
        public ReturnCode Return(string TaskID)
        {
            return DataSource.Execute(@"UPDATE Office_Certificate SET Status=1 WHERE ID IN (SELECT CertificateID FROM Office_Certificate_Task WHERE TaskID=@TaskID AND Status=1)
                UPDATE Office_Certificate_Task SET Status=2,ReturnDate=GETDATE() WHERE TaskID=@TaskID AND Status IN (0,1)", TaskParam(PublicFuction.CNullToInt(TaskID)));
        }

        /// <summary>
        /// 退回：作废申请，已借出的证照改为在库
        /// </summary>
        public ReturnCode Reject(int TaskID)
        {
            return DataSource.Execute(@"UPDATE Office_Certificate SET Status=1 WHERE ID IN (SELECT CertificateID FROM Office_Certificate_Task WHERE TaskID=@TaskID AND Status=1)
                UPDATE Office_Certificate_Task SET Status=3 WHERE TaskID=@TaskID AND Status IN (0,1)", TaskParam(TaskID));
        }

        /// <summary>
        /// 退回重新填写：作废申请，下一步审批时重新登记
        /// </summary>
        public ReturnCode ReFill(int TaskID)
        {
            return Reject(TaskID);
        }

        /// <summary>
        /// 删除、撤下：删除申请，已借出的证照改为在库
        /// </summary>
        public ReturnCode TaskDelete(int TaskID)
        {
            return DataSource.Execute(@"UPDATE Office_Certificate SET Status=1 WHERE ID IN (SELECT CertificateID FROM Office_Certificate_Task WHERE TaskID=@TaskID AND Status=1)
                DELETE FROM Office_Certificate_Task WHERE TaskID=@TaskID", TaskParam(TaskID));
        }

        private ParameterList TaskParam(int TaskID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@TaskID", SqlDbType.Int, 0, TaskID);
            return pl;
        }
    }
}
