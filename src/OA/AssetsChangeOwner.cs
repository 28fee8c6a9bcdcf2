/*
 * When the initiator confirms an asset transfer form, moves the asset to the receiving department
 * and user and records the move. BeforeStepApproved calls ChangeOwner only for the Process method
 * at the step named 发起人确认. ChangeOwner reads the form row joined with the asset and two users,
 * then updates Assets_AssetsInfo and inserts an Assets_AssetsChange row in one transaction batch.
 * Any failure surfaces from BeforeStepApproved as an NSBPMException.
 */
using System;

using COSystemLib;
using COSystemLib.BPMWorkFlow;
using System.Xml;
using System.Data.SqlClient;
using System.Data;
using System.Data.OleDb;
using COSystemLib.Base;
using COSystemLib.Ado;

namespace PrideNex.Process.OA
{
    public class AssetsChangeOwner : CustomBPMHandler
    {
        public AssetsChangeOwner()
        {
            this.processName = "资产调拨审批单";
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="taskid">任务单ID</param>
        public AssetsChangeOwner(int taskid)
            : base(taskid)
        {
            this.processName = "资产调拨审批单";
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="taskid">任务单ID</param>
        /// <param name="processName">当前流程名称</param>
        public AssetsChangeOwner(int taskid, string processName)
            : base(taskid, processName)
        {
            this.processName = "资产调拨审批单";
        }

        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            if (Method.Equals("Process"))//批准审批过程
            {
                try
                {
                    // Other steps and methods do nothing here and return true.
                    if (base.StepName.Equals("发起人确认"))//发起人确认的时候，改变工单状态，缩短审批时间。
                    {
                        string msg = "";
                        bool SF = ChangeOwner(TaskID, out msg);
                        if (!SF)
                        {
                            throw new NSBPMException(msg);
                        }
                    }
                }
                catch (Exception e)
                {
                    // The rethrown exception keeps only the message.
                    throw new NSBPMException(e.Message);
                }
            }
            return true;
        }

        public bool ChangeOwner(long TaskID, out string msg)
        {
            string sql = string.Empty;//保存sql

            string planDataBase = string.Empty;
            string UseUser = string.Empty;
            string ReceiveUser = string.Empty;
            string ReceiveUserID = string.Empty;
            string StayUser = string.Empty;
            string Reason = string.Empty;
            string StayDepart = string.Empty;
            string UseDepart = string.Empty;
            string PlaceAdd = string.Empty;
            string GetDate = string.Empty;
            string DepartmentID = string.Empty;
            string StayUserID = string.Empty;
            long AssetID = 0;
            // msg starts as the success text and is overwritten only in the catch.
            msg = "操作成功";


            planDataBase = new COSystemLib.Ado.SystemParamValue().getParamValue("100801", "2");

            // The form table lives in the database named by system parameter 100801/2. The asset
            // is matched on 资产编号 after removing line feeds and carriage returns, so a number with
            // a trailing newline still joins.
            sql = "select 调出部门,调入部门,调入部门_ID,使用人,领用人,领用日期,存放地点,领用日期,情况说明,u1.UserID as 领用人ID,u2.UserID as 保管人ID,b.* from " + planDataBase + @"..BPM_ZTWY_资产调拨审批单 a
";
            sql += @" LEFT JOIN  Assets_AssetsInfo b on replace(replace(a.资产编号,char(10),''),char(13),'')=b.AssetsID 
";
            sql += @" LEFT JOIN  System_Users u1 with (nolock) on u1.Account=a.领用人_Account 
";
            sql += @" LEFT JOIN  System_Users u2 with (nolock) on u2.Account=a.保管人_Account 
";
            // TaskID is a long, so only its digits reach the SQL text.
            sql += @" where a.TaskID=" + TaskID + @" 
 ";

            try
            {
                DataSet ds = new DataSet();
                DataSource.Query(sql, ds);

                // Only the first row is read. If the form has no row, Rows[0] throws and the catch
                // returns false with that message.
                UseUser = PublicFuction.CNullToStr(ds.Tables[0].Rows[0]["使用人"]);
                StayDepart = PublicFuction.CNullToStr(ds.Tables[0].Rows[0]["调出部门"]);
                ReceiveUser = PublicFuction.CNullToStr(ds.Tables[0].Rows[0]["调入部门"]);
                DepartmentID = PublicFuction.CNullToStr(ds.Tables[0].Rows[0]["调入部门_ID"]);
                PlaceAdd = PublicFuction.CNullToStr(ds.Tables[0].Rows[0]["存放地点"]);
                Reason = PublicFuction.CNullToStr(ds.Tables[0].Rows[0]["情况说明"]);
                ReceiveUserID = PublicFuction.CNullToStr(ds.Tables[0].Rows[0]["领用人ID"]);
                GetDate = PublicFuction.CNullToStr(ds.Tables[0].Rows[0]["领用日期"]);
                // DepartmentID and ManagerUserID are read from the asset row before the update and
                // become the original department and user in the change record.
                UseDepart = PublicFuction.CNullToStr(ds.Tables[0].Rows[0]["DepartmentID"]);
                StayUser = PublicFuction.CNullToStr(ds.Tables[0].Rows[0]["ManagerUserID"]);
                StayUserID = PublicFuction.CNullToStr(ds.Tables[0].Rows[0]["保管人ID"]);
                AssetID = PublicFuction.CNullToInt64(ds.Tables[0].Rows[0]["ID"]);

                if (string.IsNullOrEmpty(DepartmentID))
                {
                    throw new Exception("调入部门不能为空!");
                }
                DepartmentID = DepartmentID.Replace("ObtelixOU://", "").Split(new char[] { '-' })[0];
                // These IDs are written straight into the SQL text, so empty ones become the
                // literal NULL rather than an empty token.
                if (string.IsNullOrEmpty(ReceiveUserID)) ReceiveUserID = "NULL";
                if (string.IsNullOrEmpty(StayUserID)) StayUserID = "NULL";
                if (string.IsNullOrEmpty(StayUser)) StayUser = "NULL";

                sql = "Begin Transaction \n";
                // The asset's manager becomes the receiving user, and Place and DepartmentID take
                // the form values.
                sql += "update Assets_AssetsInfo set Place=@Place, ManagerUserID=" + ReceiveUserID + " ,DepartmentID=@DepartmentID where ID=" + AssetID + " \n";
                sql += @"insert into Assets_AssetsChange(OrgDepartmentID,OrgUserID,NowDepartmentID,NowUserID,CustodianID,AssetsID,SubjectCode,Amount,OpDate,DealUserID,ActionDate,ActionUserID,Remark) 
";
                // Subject code 6003 and amount 1 mark a single asset move. The current user fills
                // both DealUserID and ActionUserID, and the form's date becomes ActionDate.
                sql += @"values(@OrgDepartmentID," + StayUser + ",@DepartmentID," + ReceiveUserID + "," + StayUserID + "," + AssetID + ",6003,1,getdate()," + SystemUsers.UserID + ",@ActionDate," + SystemUsers.UserID + @",@Remark) 
";
                sql += "Commit Transaction";
                ParameterList param = new ParameterList();
                param.addParameter("@Place", SqlDbType.NVarChar, 4000, PlaceAdd);
                param.addParameter("@DepartmentID", SqlDbType.NVarChar, 4000, DepartmentID);
                param.addParameter("@OrgDepartmentID", SqlDbType.NVarChar, 4000, UseDepart);
                param.addParameter("@ActionDate", SqlDbType.NVarChar, 4000, GetDate);
                param.addParameter("@Remark", SqlDbType.NVarChar, 4000, Reason);
                ReturnCode rs = DataSource.Execute(sql, param);
                // A negative code from the batch becomes an exception whose summary is returned
                // through msg.
                if (rs.Code < 0)
                {
                    throw new Exception(rs.Summary);
                }


            }
            catch (Exception e)
            {
                msg = e.Message;
                return false;
            }

            return true;
        }

    }
}
