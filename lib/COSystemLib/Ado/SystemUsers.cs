using System;
using System.Data;
using System.Linq;
using System.Web;
using COSystemLib.Base;

namespace COSystemLib.Ado
{
    /// <summary>
    /// 系统用户（表 System_Users），静态成员为当前登录用户（Session["UserID"]）
    /// </summary>
    public class SystemUsers
    {
        private DataRow row;

        /// <summary>
        /// 用户账号改变事件
        /// </summary>
        public event EventHandler<UserChangeEventArgs> UserChangeEvent;

        /// <summary>
        /// 当前登录用户ID，未登录为 0
        /// </summary>
        public static long UserID
        {
            get
            {
                HttpContext ctx = HttpContext.Current;
                return ctx == null || ctx.Session == null ? 0 : PublicFuction.CNullToInt64(ctx.Session["UserID"]);
            }
        }

        public static string Account
        {
            get { return PublicFuction.CNullToStr(CurrentField("Account")); }
        }

        public static string UserName
        {
            get { return PublicFuction.CNullToStr(CurrentField("UserName")); }
        }

        public static long DepartmentID
        {
            get { return PublicFuction.CNullToInt64(CurrentField("DepartmentID")); }
        }

        private static object CurrentField(string name)
        {
            SystemUsers u = new SystemUsers();
            u.findByUser(UserID.ToString());
            return u.fieldByName(name);
        }

        /// <summary>
        /// 查询用户，条件以 " AND ..." 开头，表别名 A
        /// </summary>
        public DataTable Query(string condition)
        {
            return findCondition(condition, null);
        }

        public DataTable findCondition(string condition, ParameterList pl)
        {
            DataTable dt = new DataTable();
            DataSource.Query("SELECT A.* FROM System_Users A WITH(NOLOCK) WHERE 1=1 " + condition, pl, dt);
            return dt;
        }

        /// <summary>
        /// 查询用户及其部门，条件以 " AND ..." 开头，用户表别名 A，部门表别名 B
        /// </summary>
        public DataTable QuerySmartAdv(string condition)
        {
            DataTable dt = new DataTable();
            DataSource.Query("SELECT A.*,B.DepartmentName,B.FullName FROM System_Users A WITH(NOLOCK) LEFT JOIN System_Department B WITH(NOLOCK) ON A.DepartmentID=B.DepartmentID WHERE 1=1 " + condition, null, dt);
            return dt;
        }

        /// <summary>
        /// 读入一个用户，之后用 fieldByName 取字段
        /// </summary>
        public void findByUser(string userID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, userID);
            DataTable dt = findCondition(" AND A.UserID = @UserID", pl);
            row = dt.Rows.Count > 0 ? dt.Rows[0] : null;
        }

        public object fieldByName(string name)
        {
            return row != null && row.Table.Columns.Contains(name) ? row[name] : (object)"";
        }

        public long GetUserIDByAccount(string account)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@Account", SqlDbType.VarChar, 50, account);
            DataTable dt = findCondition(" AND A.Account = @Account", pl);
            return dt.Rows.Count > 0 ? PublicFuction.CNullToInt64(dt.Rows[0]["UserID"]) : 0;
        }

        /// <summary>
        /// 修改用户账号，成功后触发 UserChangeEvent（旧账号、新账号）
        /// </summary>
        public ReturnCode UpdateAccount(string userID, string newAccount)
        {
            findByUser(userID);
            string oldAccount = PublicFuction.CNullToStr(fieldByName("Account"));
            ParameterList pl = new ParameterList();
            pl.addParameter("@Account", SqlDbType.VarChar, 50, newAccount);
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, userID);
            ReturnCode rc = DataSource.Execute("UPDATE System_Users SET Account = @Account WHERE UserID = @UserID", pl);
            if (rc.Code == ErrorCode.Success && oldAccount != "" && oldAccount != newAccount && UserChangeEvent != null)
                UserChangeEvent(this, new UserChangeEventArgs { OldAccount = oldAccount, NewAccount = newAccount });
            return rc;
        }

        /// <summary>
        /// 多个账号（逗号分隔）换成用户ID（逗号分隔）
        /// </summary>
        public string GetUserIdsByAccount(string accounts)
        {
            if (string.IsNullOrEmpty(accounts)) return "";
            DataTable dt = findCondition(" AND A.Account IN (" + PublicFuction.FormatStrIN(accounts) + ")", null);
            return string.Join(",", dt.Rows.Cast<DataRow>().Select(r => PublicFuction.CNullToStr(r["UserID"])));
        }

        /// <summary>
        /// 岗位是否要做定编检查（不在排除岗位表 HR_ExcludePost 中）
        /// </summary>
        public bool CheckExcludePost(string postID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@PostID", SqlDbType.BigInt, 0, postID);
            DataTable dt = new DataTable();
            DataSource.Query("SELECT PostID FROM HR_ExcludePost WITH(NOLOCK) WHERE PostID = @PostID", pl, dt);
            return dt.Rows.Count == 0;
        }

        /// <summary>
        /// 部门是否超出定编
        /// </summary>
        public bool OverDeptFixed(string depFullName, string userID)
        {
            return OverDeptFixed(depFullName, userID, "0").Code < 0;
        }

        /// <summary>
        /// 部门定编检查（含待入职人员），超编时 Code 小于 0；过程 HR_Department_OverFixed 返回 "code|message"
        /// </summary>
        public ReturnCode OverDeptFixed(string depFullName, string userID, string isWaitingEntry)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@DepFullName", SqlDbType.NVarChar, 500, depFullName);
            pl.addParameter("@UserID", SqlDbType.VarChar, 50, userID);
            pl.addParameter("@IsWaitingRntry", SqlDbType.VarChar, 10, isWaitingEntry);
            DataTable dt = new DataTable();
            ReturnCode rc = DataSource.RunProc("HR_Department_OverFixed", pl, dt);
            PublicFunction.Data2Code(dt, ref rc);
            return rc;
        }
    }
}
