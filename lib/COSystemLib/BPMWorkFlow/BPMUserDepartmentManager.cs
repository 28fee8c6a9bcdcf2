using System;
using System.Data;
using COSystemLib.Base;

namespace COSystemLib.BPMWorkFlow
{
    /// <summary>
    /// 流程处理人的部门
    /// </summary>
    public static class BPMUserDepartmentManager
    {
        /// <summary>
        /// 处理人办理时所在部门名称：有岗位时取岗位(BPMSysMemberIDMap.MemberFullName = ObtelixOU://部门ID-...)的部门，否则取用户当前部门
        /// </summary>
        public static string GetHistoryDepartmentName(string account, string consignOwnerAccount, int stepID, int ownerPositionID, DateTime finishAt)
        {
            string departmentID = "";
            DataTable dt = new DataTable();
            ParameterList pl = new ParameterList();
            if (ownerPositionID > 0)
            {
                pl.addParameter("@ID", SqlDbType.Int, 0, ownerPositionID);
                BPMDataSource.Query("SELECT MemberFullName FROM BPMSysMemberIDMap WITH(NOLOCK) WHERE ID=@ID", pl, dt);
                if (dt.Rows.Count > 0)
                {
                    string fullName = PublicFuction.CNullToStr(dt.Rows[0]["MemberFullName"]);
                    int pos = fullName.IndexOf('-');
                    departmentID = (pos > 0 ? fullName.Substring(0, pos) : fullName).Replace("ObtelixOU://", "");
                }
            }
            if (departmentID == "")
            {
                dt = new DataTable();
                pl = new ParameterList();
                pl.addParameter("@Account", SqlDbType.VarChar, 50, account);
                DataSource.Query("SELECT DepartmentID FROM System_Users WITH(NOLOCK) WHERE Account=@Account", pl, dt);
                if (dt.Rows.Count == 0)
                    return "";
                departmentID = PublicFuction.CNullToStr(dt.Rows[0]["DepartmentID"]);
            }
            dt = new DataTable();
            pl = new ParameterList();
            pl.addParameter("@DepartmentID", SqlDbType.VarChar, 50, departmentID);
            DataSource.Query("SELECT DepartmentName FROM System_Department WITH(NOLOCK) WHERE DepartmentID=@DepartmentID", pl, dt);
            return dt.Rows.Count > 0 ? PublicFuction.CNullToStr(dt.Rows[0]["DepartmentName"]) : "";
        }
    }
}
