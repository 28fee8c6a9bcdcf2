/*
 * Keeps a material purchase bill in SH_MaterialBuyBill in step with its workflow task by writing
 * IsCheck, ApproveResult, BillState, the approver and the approval date at each workflow event.
 * Reject, delete, recede, pick-back and step approval all go through the UpdateRecord(int, string)
 * overload, which finds the bill's RecordID in the workflow form table by task ID.
 * DoCustomBusiness reads the RecordID from the form XML instead. Final approval, either in
 * DoCustomBusiness with IsFinished "1" or in Approved, can first close the bill's budget through
 * AgileCostControl. When it does, it marks the linked purchase-request bills with States 1. A
 * non-empty message from that call stops the approval update.
 */
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado;
using COSystemLib.BPMWorkFlow;
using System;
using System.Linq;
using System.Xml;
using System.Data;
using Obtelix.Interface;

namespace PrideNex.Process
{
    /// <summary>
    /// 物料申购审核
    /// </summary>
    public class MaterialBuyBill : CustomBPMHandler
    {
        public MaterialBuyBill()
        {
            processName = "";
        }
        public MaterialBuyBill(int taskid)
            : base(taskid)
        {
            processName = "";
        }

        public MaterialBuyBill(int taskid, string processName)
            : base(taskid, processName)
        {
            processName = "";
        }
        #region 申购、取消、退回、撤回
        public override string Reject(bool fromBPM)
        {
            // Reject writes ApproveResult 0 and records the approver. The other lifecycle
            // overrides below differ only in the TypeName they pass. Each one returns the
            // ReturnCode message whenever Code is not 100.
            ReturnCode obj = UpdateRecord(Convert.ToInt32(TaskID), "Reject");
            if (obj.Code != 100)
            {
                return obj.Message;
            }
            else
                return "";
        }
        public override string TaskDelete(bool fromBPM)
        {
            // Delete detaches the task from the bill (TaskID 0) and clears the approval fields,
            // with ApproveResult set to 100.
            ReturnCode obj = UpdateRecord(Convert.ToInt32(TaskID), "Delete");
            if (obj.Code != 100)
            {
                return obj.Message;
            }
            else
                return "";
        }
        public override string RecedeRestart(bool fromBPM)
        {
            // RecedeRestart reopens the bill with IsCheck 0 and ApproveResult 101.
            ReturnCode obj = UpdateRecord(Convert.ToInt32(TaskID), "RecedeRestart");
            if (obj.Code != 100)
            {
                return obj.Message;
            }
            else
                return "";
        }
        public override string PickBackRestart(bool fromBPM)
        {
            // PickBackRestart reopens the bill with IsCheck 0 and ApproveResult 102.
            ReturnCode obj = UpdateRecord(Convert.ToInt32(TaskID), "PickBackRestart");
            if (obj.Code != 100)
            {
                return obj.Message;
            }
            else
                return "";
        }
        #endregion   

        //流程流转方法
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            // The bill ID is carried in the submitted form under BPM_标准_物料申购审核/RecordID.
            XmlNode RecordIDNode = doc.SelectSingleNode("XForm/FormData/BPM_标准_物料申购审核/RecordID");
            // While the task is still running, and only for a real task ID (not empty or -1), the
            // bill is linked to the task and its ApproveResult is reset to 0.
            if (IsFinished.Equals("0") && RecordIDNode != null && !RecordIDNode.InnerText.Equals("") && !TaskID.Equals("") && !TaskID.Equals("-1"))
            {
                int id = Convert.ToInt32(RecordIDNode.InnerText);
                ReturnCode obj = UpdateRecordInfo(id, Convert.ToInt32(TaskID));
                if (obj.Code != 100)
                {
                    return obj.Message;
                }
            }
            // IsFinished "1" is the final approval, which goes through the cost follow-up and then
            // the approved-state update.
            if (IsFinished.Equals("1") && RecordIDNode != null && !RecordIDNode.InnerText.Equals(""))
            {
                int approveresult = 1;
                int id = Convert.ToInt32(RecordIDNode.InnerText);
                //费用跟踪
               
                    string sqlselectexist = " SELECT  HaveFollowUp FROM  SH_MaterialBuyBill where id=" + id.ToString();
                    DataTable dtexist = new DataTable();
                    DataSource.Query(sqlselectexist, null,dtexist);
                    if (dtexist != null && dtexist.Rows.Count == 1)
                    {
                        // The budget is closed only when system parameter 30502020/5 equals "1"
                        // and the bill's HaveFollowUp is 0. A missing bill row, or more than one
                        // row, skips this step.
                        if (new SystemParamValue().getParamValue("30502020", "5") == "1" && PublicFuction.CNullToInt( dtexist.Rows[0][0]) == 0)
                        {
                            // Any non-empty text from ColseBillAndUnFreezeMoney is returned as the
                            // workflow error. In that case the bill is left without the
                            // approved-state update.
                            string ColseBillAndUnFreezeMoneye = new AgileCostControl().ColseBillAndUnFreezeMoney("1", id.ToString());
                            if (!string.IsNullOrEmpty(ColseBillAndUnFreezeMoneye))
                                return ColseBillAndUnFreezeMoneye;
                            // Every purchase-request bill referenced by this bill's details gets
                            // States 1.
                            sqlselectexist = "Update SH_MaterialApplyBuyBill SET States = 1 WHERE ID in (SELECT DISTINCT MaterialApplyBuyBillID FROM dbo.SH_MaterialBuyBillDetail where MaterialBuyBillID= "+id.ToString()+")";
                            DataSource.Execute(sqlselectexist);
                        }
                    }
                //-----------------费用跟踪
                ReturnCode obj = UpdateRecord(id, 1,TaskID,StepID,approveresult);
                if (obj.Code != 100)
                {
                    return obj.Message;
                }
            }
            return "";
        }

        #region 认领时更新物料申购单  
        private ReturnCode UpdateRecordInfo(int id, int taskId)
        {
            // A running task writes its ID and ApproveResult 0 back to the bill through typed
            // parameters.
            string sql = "update SH_MaterialBuyBill set TaskID=@TaskID,ApproveResult='0' where ID=@RecordID";
            ParameterList plist = new ParameterList();
            plist.addParameter("@TaskID", SqlDbType.Int, 0, taskId);
            plist.addParameter("@RecordID", SqlDbType.BigInt, 0, id);
            return DataSource.Execute(sql, plist);
        }
        #endregion
        #region 完成时更新物料申购单  
        private ReturnCode UpdateRecord(int id, int Status, string TaskID, string StepID)
        {
            // This overload only sets IsCheck from Status. The bpmDBName it reads is not used in
            // the SQL.
            SystemParamValue paramvalue = new SystemParamValue();
            string bpmDBName = paramvalue.getParamValue("100801", "2");
            string sql = "";
            sql += "update SH_MaterialBuyBill set IsCheck=@Status where ID=@RecordID";
            ParameterList plist = new ParameterList();
            plist.addParameter("@Status", SqlDbType.Int, 0, Status);
            plist.addParameter("@RecordID", SqlDbType.BigInt, 0, id);
            return DataSource.Execute(sql, plist);
        }
        /// <summary>
        /// 解冻预算
        /// </summary>
        /// <param name="id"></param>
        /// <param name="Status"></param>
        /// <param name="TaskID"></param>
        /// <param name="StepID"></param>
        /// <returns></returns>
        private ReturnCode UpdateRecord(int id, int Status, string TaskIDstring, string StepID,int ApproveResult)
        {
            // The approver is the owner of the highest StepID for the handler's own TaskID, not
            // for the string argument. Merge (合流), split (分流) and end (结束) nodes, and steps
            // without an owner, are ignored when choosing that step.
            SystemParamValue paramvalue = new SystemParamValue();
            string bpmDBName = paramvalue.getParamValue("100801", "2");
            string sql = "";
            sql += " declare @UserID bigint ";
            sql += " select @UserID=UserID from System_Users a left join " + bpmDBName + "..BPMInstProcSteps b on b.OwnerAccount = a.Account where b.TaskID=" + base.TaskID + " and b.StepID=(select max(stepid) from " + BPMDBSetting.DBName + "..BPMInstProcSteps bb where bb.taskid= b.TaskID and bb.NodeName <>'合流'and bb.NodeName <>'分流'and bb.NodeName <>'结束' and bb.OwnerAccount is not null) ";
            // ApproveResult is inserted as literal text. Status and RecordID are passed as
            // parameters.
            sql += "update SH_MaterialBuyBill set BillState=1,IsCheck=@Status,ApproveDate=getdate(),ApproveResult="+ApproveResult.ToString()+",ApproverID=@UserID where ID=@RecordID;";
            ParameterList plist = new ParameterList();
            plist.addParameter("@Status", SqlDbType.Int, 0, Status);
            plist.addParameter("@RecordID", SqlDbType.BigInt, 0, id);
            return DataSource.Execute(sql, plist);
        }

        #endregion      
        #region 审批时，修改物料申购单的状态  
        private ReturnCode UpdateRecord(int TaskID, String TypeName)
        {
            SystemParamValue paramvalue = new SystemParamValue();
            string bpmDBName = paramvalue.getParamValue("100801", "2");
            string sql = "";
            sql += " declare @RecordID bigint ";
            // @RecordID is declared inside the script and set from the form row of the task. If
            // there is no form row it stays NULL, and every update below then matches no bill.
            sql += " select @RecordID=RecordID from " + bpmDBName + "..BPM_标准_物料申购审核 a where a.TaskID=" + TaskID + " ";
            // Reject also finds the last step's owner, the same way as the approval overload, and
            // stores that owner as ApproverID.
            if (TypeName == "Reject")
            {
                sql += " declare @UserID bigint";
                sql += " select @UserID=UserID from System_Users a left join " + bpmDBName + "..BPMInstProcSteps b on b.OwnerAccount = a.Account where b.TaskID=" + TaskID + " and b.StepID=(select max(stepid) from " + BPMDBSetting.DBName + "..BPMInstProcSteps bb where bb.taskid= b.TaskID and bb.NodeName <>'合流'and bb.NodeName <>'分流'and bb.NodeName <>'结束' and bb.OwnerAccount is not null) ";
                sql += "update SH_MaterialBuyBill set BillState=1,IsCheck='1',ApproveResult='0',ApproveDate=getdate(),ApproverID=@UserID where ID=@RecordID";
            }
            if (TypeName == "Delete")
                sql += "update SH_MaterialBuyBill set TaskID='0',IsCheck='0',ApproveResult='100',ApproveDate=null,ApproverID=null where ID=@RecordID";
            if (TypeName == "RecedeRestart")
                sql += "update SH_MaterialBuyBill set IsCheck='0',ApproveResult='101' where ID=@RecordID";
            if (TypeName == "PickBackRestart")
                sql += "update SH_MaterialBuyBill set IsCheck='0',ApproveResult='102' where ID=@RecordID";
            // AuditPass, used for each approved step, only writes ApproveResult 0. A TypeName not
            // listed here leaves the script with just the lookup, so nothing is updated.
            if (TypeName == "AuditPass")
                sql += "update SH_MaterialBuyBill set ApproveResult='0' where ID=@RecordID";
            // The parameter list is empty because @RecordID is a local variable of the script.
            ParameterList plist = new ParameterList();
            return DataSource.Execute(sql, plist);
        }
        #endregion

        #region 审核步骤通过
        public override string StepApproved(int stepid)
        {
            // Each approved step resets ApproveResult to 0 through the AuditPass branch.
            ReturnCode obj = UpdateRecord(Convert.ToInt32(TaskID), "AuditPass");
            if (obj.Code != 100)
            {
                return obj.Message;
            }
            else
                return "";
        }
        #endregion

        #region 审核流程通过
        public override string Approved()
        {
            // Here the bill ID comes from the form table row for this task, not from the XML.
            // Nothing is done unless exactly one row is found.
            string sql = " select RecordID from " + BPMDBSetting.DBName + "..BPM_标准_物料申购审核 a where a.TaskID=" + base.TaskID;
            DataTable dtTar = new DataTable();
            DataSource.Query(sql, null, dtTar);
            int id = 0;
            if (dtTar.Rows.Count == 1)
            {
                id = PublicFuction.CNullToInt(dtTar.Rows[0][0]);
                int approveresult = 1;
                //费用跟踪
                string sqlselectexist = " SELECT  HaveFollowUp FROM  SH_MaterialBuyBill where id=" + id.ToString();
                dtTar = new DataTable();
                DataSource.Query(sqlselectexist, null, dtTar);
                if (dtTar != null && dtTar.Rows.Count == 1)
                {
                    // The same budget-closing rule as in DoCustomBusiness applies: parameter
                    // 30502020/5 must be "1" and HaveFollowUp must be 0.
                    if (new SystemParamValue().getParamValue("30502020", "5") == "1" && PublicFuction.CNullToInt(dtTar.Rows[0][0]) == 0)
                    {
                        string ColseBillAndUnFreezeMoneye = new AgileCostControl().ColseBillAndUnFreezeMoney("1", id.ToString());
                        if (!string.IsNullOrEmpty(ColseBillAndUnFreezeMoneye))
                            return ColseBillAndUnFreezeMoneye;
                        sqlselectexist = "Update SH_MaterialApplyBuyBill SET States = 1 WHERE ID in (SELECT DISTINCT MaterialApplyBuyBillID FROM dbo.SH_MaterialBuyBillDetail where MaterialBuyBillID= " + id.ToString() + ")";
                        DataSource.Execute(sqlselectexist);
                    }
                }
                //-----------------费用跟踪
                ReturnCode obj = UpdateRecord(id, 1,"","",1);
                if (obj.Code != 100)
                {
                    return obj.Message;
                }
            }
            return "";
        }
        #endregion
    }
}
