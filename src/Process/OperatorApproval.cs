/*
 * When the final step finishes or Approved is called, Resolve reads every BPM_操作员权限审批单 row for the
 * task from the BPM database and applies it to the applicant's account. For each row it merges
 * 管理部门 IDs into System_UserPermission.ManageDepartmentsID and adds missing
 * System_UserDepartmentRight rows. It also adds missing System_RoleUser rows for each 角色id, and
 * overwrites the password when 是否清空密码 is "1". The inserts are guarded by "if not exists", so
 * running Resolve twice does not duplicate department or role rows.
 */
using System;
using COSystemLib;
using COSystemLib.BPMWorkFlow;
using System.Xml;
using System.Data;
using System.Data.SqlClient;
using COSystemLib.Ado;
using COSystemLib.Base;
namespace PrideNex.Process
{
    public class OperatorApproval:CustomBPMHandler
    {
        public OperatorApproval()
            : base()
        {
            this.processName = "操作员权限审批单";
        }

        public OperatorApproval(int taskid)
            : base(taskid)
        {
            this.processName = "操作员权限审批单";
        }

        public OperatorApproval(int taskid, string processName) 
            : base(taskid, processName)
        {
            this.processName = "操作员权限审批单";
        }

        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            // Steps that have not finished are ignored, so permission changes happen only at the
            // end of the flow.
            if (IsFinished != "1") return string.Empty;
            return Resolve(TaskID);
        }

        public string Resolve(string TaskID)
        {
            // The BPM database name is placed into the SQL text so the form table is read across
            // databases, while the task ID stays a parameter.
            string sql = $"select A.* from {BPMDBSetting.DBName}..BPM_操作员权限审批单 A with(nolock) where A.TaskID=@TaskID";
            ParameterList pl = new ParameterList();
            pl.addParameter("@TaskID", SqlDbType.Int, 0, TaskID);
            DataTable dt = new DataTable();
            DataSource.Query(sql, pl, dt);
            if (dt != null && dt.Rows.Count > 0) {
                foreach (DataRow row in dt.Rows) {
                    string applyUserId = PublicFuction.CNullToStr(row["申请人UserID"]).Trim();
                    string manageDepartment = row["管理部门"].ToString().Trim();
                    if (!string.IsNullOrEmpty(manageDepartment))
                    {
                        string sql1 = "select ManageDepartmentsID from system_userpermission where userid=@UserID";
                        ParameterList pl0 = new ParameterList();
                        pl0.addParameter("@UserID", SqlDbType.VarChar, 0, applyUserId);
                        DataTable ds = new DataTable();
                        DataSource.Query(sql1, pl0, ds);
                        string ds1 = string.Empty;
                        // Rows[0] throws when the applicant has no System_UserPermission row. The
                        // catch turns that into an empty list, so the request's departments are
                        // taken as they are.
                        try { ds1 = ds.Rows[0][0].ToString(); } catch { ds1 = ""; }
                        string[] str2 = manageDepartment.Split(',');
                        if (string.IsNullOrEmpty(ds1))
                        {
                            ds1 = manageDepartment;
                        }
                        else
                        {
                            // Merge example: with an existing "3,5" and a request of "5,7", 5 is
                            // already present and 7 is appended, giving "3,5,7". Wrapping both
                            // sides in commas keeps "5" from matching inside "15".
                            foreach (string id in str2)
                            {
                                var txt = id;
                                if (!string.IsNullOrEmpty(txt) & !(("," + ds1 + ",").Contains("," + txt + ",")))
                                {
                                    ds1 = ds1 + "," + txt;
                                }
                            }
                        }
                        // The merged list is written back with an UPDATE. When the user has no
                        // System_UserPermission row, this changes no rows.
                        sql1 = $"update System_UserPermission set ManageDepartmentsID = @ManageDepartmentsID where UserID = @UserID";
                        ParameterList pl1 = new ParameterList();
                        pl1.addParameter("@UserID",SqlDbType.VarChar,0,applyUserId);
                        pl1.addParameter("@ManageDepartmentsID", SqlDbType.VarChar, 0, ds1);
                        DataTable dt1 = new DataTable();
                        DataSource.Query(sql1, pl1, dt1);
                        // Empty entries, for example from a trailing comma, are skipped. Each
                        // remaining department gets a right row created by user 1 unless one
                        // already exists.
                        foreach (string id in str2)
                        {
                            var txt = id;
                            if (string.IsNullOrEmpty(txt))
                            {
                                continue;
                            }
                            sql1 = @"if not exists(select 1 from System_UserDepartmentRight with(nolock) where UserID=@UserID and DepartmentID=@DepartmentID)
begin
    insert into System_UserDepartmentRight(UserID, DepartmentID, CreateTime, CreateUserID)
    values(@UserID, @DepartmentID, GETDATE(), 1)
end";
                            pl1=new ParameterList();
                            pl1.addParameter("@UserID", SqlDbType.VarChar, 0, applyUserId);
                            pl1.addParameter("@DepartmentID", SqlDbType.VarChar, 0, txt);
                            DataTable dt2=new DataTable();
                            DataSource.Query(sql1,pl1,dt2);
                        }
                    }
                    string roleid = PublicFuction.CNullToStr(row["角色id"]).Trim();
                    if (!string.IsNullOrEmpty(roleid))
                    {
                        var ss = roleid.Split(',');
                        // Role IDs are split on commas the same way as departments, and each
                        // non-empty ID is linked to the applicant once.
                        foreach (string id in ss)
                        {
                            if (string.IsNullOrEmpty(id))
                            {
                                continue;
                            }
                            var sql1 = @"if not exists (select 1 from System_RoleUser with(nolock) where UserID=@UserID and RoleID=@RoleID)
begin
	insert into System_RoleUser (RoleID,UserID,CreateDate,CreateUserID)
	values (@RoleID,@UserID,GETDATE(),1)
end";
                            var pl1 = new ParameterList();
                            pl1.addParameter("@UserID", SqlDbType.VarChar,0, applyUserId);
                            pl1.addParameter("@RoleID", SqlDbType.VarChar, 0, id);
                            var dt1 = new DataTable();
                            DataSource.Query(sql1, pl1, dt1);
                        }
                    }
                    var isrest= PublicFuction.CNullToStr(row["是否清空密码"]).Trim();
                    // The password is overwritten with a fixed stored value only when the flag is
                    // exactly "1". Any other value leaves it unchanged.
                    if (!string.IsNullOrEmpty(isrest) && isrest=="1") {
                        var sql1 = $"update System_Users set Password = 'LcwYEn8IJHI=' where UserID = @UserID";
                        ParameterList pl1 = new ParameterList();
                        pl1.addParameter("@UserID", SqlDbType.VarChar, 0, applyUserId);
                        var dt1 = new DataTable();
                        DataSource.Query(sql1, pl1, dt1);
                    }
                }
            }
            return string.Empty;
        }

        public override string Approved()
        {
            // Approval runs the same grants using the instance's own task ID.
            return Resolve(this.TaskID.ToString());
        }
    }
}
