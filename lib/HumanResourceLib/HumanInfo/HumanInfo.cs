using System.Data;
using COSystemLib;
using COSystemLib.Base;

namespace HumanResourceLib.HumanInfo
{
    /// <summary>
    /// 员工教育经历：HR_Education
    /// </summary>
    public class Education
    {
        public DataTable findByUserID(string UserID)
        {
            return UserInfo.FindByUserID("HR_Education", UserID);
        }
    }

    /// <summary>
    /// 员工工作经历：HR_Experience
    /// </summary>
    public class Experience
    {
        public DataTable findByUserID(string UserID)
        {
            return UserInfo.FindByUserID("HR_Experience", UserID);
        }
    }

    /// <summary>
    /// 员工资格证书：HR_Certificate
    /// </summary>
    public class Certificate
    {
        public DataTable findByUserID(string UserID)
        {
            return UserInfo.FindByUserID("HR_Certificate", UserID);
        }
    }

    /// <summary>
    /// 员工家庭信息：HR_FamilyInfo
    /// </summary>
    public class FamilyInfo
    {
        public DataTable findByUserID(string UserID)
        {
            return UserInfo.FindByUserID("HR_FamilyInfo", UserID);
        }
    }

    /// <summary>
    /// 员工人事变动明细：HR_ChangeDetail_View
    /// </summary>
    public class ChangeDetail
    {
        /// <summary>
        /// 查询最后一条变动明细
        /// </summary>
        /// <param name="strWhere">附加条件，如 " And A.UserID=1"</param>
        public DataTable QueryLastDetail(string strWhere)
        {
            string strSql = "SELECT TOP 1 A.* FROM HR_ChangeDetail_View A WITH(NOLOCK) WHERE 1=1 " + strWhere + " ORDER BY A.ID DESC";
            DataTable dt = new DataTable();
            DataSource.Query(strSql, null, dt);
            return dt;
        }
    }

    /// <summary>
    /// 人才库：WEB_JobSeeker
    /// </summary>
    public class JobSeeker
    {
        /// <summary>
        /// 人才库中是否已有该证件号码的人员（排除指定ID）
        /// </summary>
        public bool ExistJob(string IdCard, int ID)
        {
            string strSql = "SELECT TOP 1 ID FROM WEB_JobSeeker WITH(NOLOCK) WHERE IdCard=@IdCard AND ID<>@ID";
            ParameterList pl = new ParameterList();
            pl.addParameter("@IdCard", SqlDbType.VarChar, 50, IdCard);
            pl.addParameter("@ID", SqlDbType.BigInt, 0, ID);
            DataTable dt = new DataTable();
            DataSource.Query(strSql, pl, dt);
            return dt.Rows.Count > 0;
        }
    }

    /// <summary>
    /// 员工信息子表的公共查询
    /// </summary>
    internal static class UserInfo
    {
        internal static DataTable FindByUserID(string tableName, string UserID)
        {
            string strSql = "SELECT * FROM " + tableName + " WITH(NOLOCK) WHERE UserID=@UserID";
            ParameterList pl = new ParameterList();
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(UserID));
            DataTable dt = new DataTable();
            DataSource.Query(strSql, pl, dt);
            return dt;
        }
    }
}
