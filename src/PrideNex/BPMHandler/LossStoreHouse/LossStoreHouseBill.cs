/*
 * Keeps the IsCheck status of an SH_StoreHouseBill record in step with the loss-report approval
 * workflow. The status codes are 0 waiting, 1 approved, 2 in progress and 3 returned.
 * DoCustomBusiness reads the bill's RecordID from the form XML: while the task runs it stores the
 * TaskID on the bill and sets status 2, and on finish it sets status 1 with check date and user.
 * Reject, TaskDelete and RecedeRestart look up the bill from the process table by TaskID and set
 * status 3 or 0. Reject also releases the bill's frozen stock quantities. Approved finds the bill
 * the same way and marks it approved. Failures return rc.Message.
 */
using System;
using System.Linq;
using COSystemLib.BPMWorkFlow;
using System.Xml;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado;
using System.Data;
using System.Net.Mail;
using System.Web;
namespace PrideNex.Process
{
    public class LossStoreHouseBill:CustomBPMHandler
    {
       #region StepBPM代码开始
         public LossStoreHouseBill()
        {
            // Every constructor sets an empty process name.
            processName = "";
        }

        public LossStoreHouseBill(int taskid)
            : base(taskid)
        {
            processName = "";
        }

        public LossStoreHouseBill(int taskid, string processName)
            : base(taskid, processName)
        {
            processName = "";
        }
      
        public override string Reject(bool fromBPM)
        {
            ReturnCode rc = new ReturnCode();
            // Reject uses the TypeName overload. It sets status 3 and reverses the frozen amounts
            // in one SQL batch.
            rc = UpdateRecord(Convert.ToInt32(TaskID), "Reject");
            if (rc.Code != (int)PubEnumBOFramework.CodeValue.SUCCESS)
            {
                return rc.Message;
            }

            return string.Empty;
        }

        public override string TaskDelete(bool fromBPM)
        {
            ReturnCode rc = new ReturnCode();
            // Delete resets the bill to 0 and detaches it from the task by setting TaskID to 0.
            rc = UpdateRecord(Convert.ToInt32(TaskID), "Delete");
            if (rc.Code != (int)PubEnumBOFramework.CodeValue.SUCCESS)
            {
                return rc.Message;
            }
            return string.Empty;
        }

        public override string RecedeRestart(bool fromBPM)
        {
            ReturnCode rc = new ReturnCode();
            // Restart returns the bill to status 0 but keeps its TaskID.
            rc = UpdateRecord(Convert.ToInt32(TaskID), "RecedeRestart");
            if (rc.Code != (int)PubEnumBOFramework.CodeValue.SUCCESS)
            {
                return rc.Message;
            }

            return string.Empty;
        }

        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            // The bill ID is read from the RecordID element of the form data. If the element is
            // missing or empty, neither branch below runs.
            XmlNode idnode = doc.SelectSingleNode("XForm/FormData/BPM_报损单审批流程/RecordID");
            int id;
            ReturnCode rc;
            
            // The in-progress branch needs IsFinished "0" and a real task ID, neither "" nor "-1".
            // The TaskID is written onto the bill first, then the status is set to 2, and the
            // first failure stops the sequence.
            if (IsFinished.Equals("0") && idnode != null && !idnode.InnerText.Equals("") && !TaskID.Equals("") && !TaskID.Equals("-1"))
            {
                // A non-numeric RecordID or TaskID throws here. This method has no try/catch, so
                // the exception leaves it.
                id = Convert.ToInt32(idnode.InnerText);

                rc = UpdateRecordInfo(id, Convert.ToInt32(TaskID));
                if (rc.Code != (int)PubEnumBOFramework.CodeValue.SUCCESS)
                {
                    return rc.Message;
                }
                rc = UpdateRecord(id, 2, TaskID, StepID);
                if (rc.Code != (int)PubEnumBOFramework.CodeValue.SUCCESS)
                {
                    return rc.Message;
                }
            }

            // The finished branch does not check TaskID. It marks the bill approved (1) and
            // records who approved it and when.
            if (IsFinished.Equals("1") && idnode != null && !idnode.InnerText.Equals(""))
            {
                int ApproveResult = 1;//1同意，2不同意
                id = Convert.ToInt32(idnode.InnerText);
                rc = UpdateRecord(id, 1, TaskID, StepID, ApproveResult);
                if (rc.Code != (int)PubEnumBOFramework.CodeValue.SUCCESS)
                {
                    return rc.Message;
                }
            }
            return string.Empty;
        }

        private ReturnCode UpdateRecordInfo(int id, int taskId)
        {
            // Links the bill to its workflow task. DoCustomBusiness runs this before any status
            // change.
            string sql = "update SH_StoreHouseBill set TaskID=@TaskID where ID=@RecordID";
            ParameterList pl = new ParameterList();
            pl.addParameter("@TaskID", SqlDbType.Int, 0, taskId);
            pl.addParameter("@RecordID", SqlDbType.BigInt, 0, id);
            return DataSource.Execute(sql, pl);
        }

        /// <summary>
        /// 流程办理完成更新表单状态
        /// IsCheck 是否审核0：等待审核 1：审核通过 2：流程中 3：退回
        /// </summary>
        /// <param name="id"></param>
        /// <param name="Status"></param>
        /// <param name="TaskID"></param>
        /// <param name="StepID"></param>
        /// <returns></returns>
        private ReturnCode UpdateRecord(int id, int Status, string TaskID, string StepID)
        {
            // The platform database name is read from system parameters and concatenated into the
            // SQL as a cross-database prefix.
            SystemParamValue spv = new SystemParamValue();
            string platformDb = spv.getParamValue("100801", "2");
            string sql = "";
            sql += @" declare @UserID bigint ";
            // @UserID resolves to the system user who owns the highest-numbered step of this task,
            // skipping the three named control nodes. If no step matches, it stays NULL.
            sql += " select @UserID=UserID from System_Users a left join " + platformDb + "..BPMInstProcSteps b on b.OwnerAccount = a.Account where b.TaskID=@TaskID and b.StepID=(select max(stepid) from " + BPMDBSetting.DBName + "..BPMInstProcSteps bb where bb.taskid= b.TaskID and bb.NodeName <>'合流'and bb.NodeName <>'分流'and bb.NodeName <>'结束') ";
            // This overload writes only the status. The check date and user columns are left
            // untouched.
            sql += "update SH_StoreHouseBill set IsCheck=@Status where ID=@RecordID";

            ParameterList pl = new ParameterList();
            pl.addParameter("@Status", SqlDbType.Int, 0, Status);
            pl.addParameter("@RecordID", SqlDbType.BigInt, 0, id);
            pl.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);
            return DataSource.Execute(sql, pl);
        }

        /// <summary>
        /// This overload also stamps CheckDate, UpdateDate, CheckUserID and UpdateUserID.
        /// </summary>
        private ReturnCode UpdateRecord(int id, int Status, string TaskIDstring, string StepID,int ApproveResult)
        {
            SystemParamValue spv = new SystemParamValue();
            string platformDb = spv.getParamValue("100801", "2");
            string sql = "";
            sql += @" declare @UserID bigint ";
            // The task filter here uses the handler's TaskID member, not the TaskIDstring
            // argument. That is why Approved can pass "" and still resolve the approving user.
            sql += " select @UserID=UserID from System_Users a left join " + platformDb + "..BPMInstProcSteps b on b.OwnerAccount = a.Account where b.TaskID=" + TaskID + " and b.StepID=(select max(stepid) from " + BPMDBSetting.DBName + "..BPMInstProcSteps bb where bb.taskid= b.TaskID and bb.NodeName <>'合流'and bb.NodeName <>'分流'and bb.NodeName <>'结束') ";

            // When no step owner was found, CheckUserID and UpdateUserID are written as NULL.
            sql += "update SH_StoreHouseBill set IsCheck=@Status,CheckDate=getdate(),CheckUserID=@UserID,UpdateDate=getdate(),UpdateUserID=@UserID where ID=@RecordID;";
            ParameterList pl = new ParameterList();
            pl.addParameter("@Status", SqlDbType.Int, 0, Status);
            pl.addParameter("@RecordID", SqlDbType.BigInt, 0, id);
            return DataSource.Execute(sql, pl);
        }

        /// <summary>
        /// Builds a single batch that first finds the bill through the process table by task ID,
        /// then appends the SQL for TypeName. An unrecognised TypeName runs only the lookup and
        /// changes nothing.
        /// </summary>
        private ReturnCode UpdateRecord(int TaskID, string TypeName)
        {
            SystemParamValue spv = new SystemParamValue();
            string platformDb = spv.getParamValue("100801", "2");
            string sql = "";
            sql += " declare @RecordID bigint ";
            sql += " select @RecordID=RecordID from " + platformDb + @"..BPM_报损单审批流程 a where a.TaskID=" + TaskID + " ";

            if (TypeName == "Reject")
            {
                sql += " declare @UserID bigint";
                sql += @" select @UserID=UserID from System_Users a left join " + platformDb + @"..BPMInstProcSteps b on b.OwnerAccount = a.Account where b.TaskID=" + TaskID + " and b.StepID=(select max(stepid) from " + BPMDBSetting.DBName + "..BPMInstProcSteps bb where bb.taskid= b.TaskID and bb.NodeName <>'合流'and bb.NodeName <>'分流'and bb.NodeName <>'结束') ";
                sql += "update SH_StoreHouseBill set IsCheck='3',CheckDate=getdate(),UpdateDate=getdate(),UpdateUserID=@UserID,CheckUserID=@UserID where ID=@RecordID";
                // For each detail line of the bill, FreezeAmount in SH_MaterialBalance is reduced
                // by that line's Amount for the matching material, storehouse and batch. For
                // example, two lines freezing 5 and 3 units of one batch lower that balance's
                // FreezeAmount by 8.
                sql += "   Declare @StoreHouseID bigint,@Amount varchar(200),@MaterialID bigint,@Batch  varchar(200) ";
                sql += "  DECLARE My_Cursor CURSOR ";
                sql += "       FOR ( select  MaterialID,Amount,StoreHouseID,BatchNo from Sh_StoreHouseBillDetail a inner join   Sh_StoreHouseBill b ";
                sql += "   on  a.StoreHouseBillID=b.ID  and b.ID=@RecordID )  ";
                sql += "    OPEN My_Cursor;    FETCH NEXT FROM My_Cursor INTO  @MaterialID,@Amount, @StoreHouseID,@Batch ";
                sql += "  WHILE @@FETCH_STATUS = 0    \t";
                sql += " BEGIN  ";
                sql += " UPDATE SH_MaterialBalance SET FreezeAmount=FreezeAmount-@Amount WHERE MaterialID=@MaterialID AND StoreHouseID=@StoreHouseID AND BatchNo=@Batch  ";
                sql += "  FETCH NEXT FROM My_Cursor INTO  @MaterialID,@Amount, @StoreHouseID,@Batch ";
                sql += " END  ";
                sql += " CLOSE My_Cursor; ";
                sql += " DEALLOCATE My_Cursor;   ";
            }
            if (TypeName == "Delete")
            {
                sql += "update SH_StoreHouseBill set IsCheck='0',TaskID=0 where ID=@RecordID";
            }

            if (TypeName == "RecedeRestart")
                sql += "update SH_StoreHouseBill set IsCheck='0' where ID=@RecordID";

            // The parameter list is empty because every value in this batch is concatenated into
            // the SQL text.
            ParameterList pl = new ParameterList();

            return DataSource.Execute(sql, pl);
        }

        public override string Approved()
        {
            // This lookup uses BPMDBSetting.DBName as the database prefix, whereas the TypeName
            // overload uses the platform parameter.
            string execsql = " select RecordID from " + BPMDBSetting.DBName + "..BPM_报损单审批流程 a where a.TaskID=" + TaskID;

            DataTable dtl = new DataTable();
            DataSource.Query(execsql, null, dtl);
            int id = 0;
            // The bill is updated only when exactly one row matches. Zero or several rows return
            // "" without any change.
            if (dtl.Rows.Count == 1)
            {
                id = PublicFuction.CNullToInt(dtl.Rows[0][0]);
                ReturnCode rc = UpdateRecord(id, 1, "", "", 1);
                if (rc.Code != (int)PubEnumBOFramework.CodeValue.SUCCESS)
                {
                    return rc.Message;
                }
            }
            
            return string.Empty;
        }
        #endregion
    }
}
