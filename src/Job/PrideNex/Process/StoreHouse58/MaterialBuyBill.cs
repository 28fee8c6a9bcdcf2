/*
 * Workflow callbacks for a material purchase request in SH_MaterialBuyBill, reporting through
 * RCode and RMsg with "0000" for success. Create writes the task ID onto the request and sets
 * ApproveResult to '0'. Each later event passes the payload's taskid to UpdateRecord with a fixed
 * event name. UpdateRecord builds one SQL batch that looks up the request ID in the BPM_标准_物料申购审核
 * table and then applies the update chosen by that name. Approved and Reject also record as
 * approver the user who owns the latest real workflow step.
 */
using AdministrationLib;
using COSystemLib.Util;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using System.Data;
using System.Data.SqlClient;
using BPM.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WyglClass;
using COSystemLib;
using COSystemLib.Ado;

namespace PrideNex.Process.StoreHouse58
{
    public class MaterialBuyBill
    {
        /// <summary>
        /// 2016/3/28
        /// JS提交方式
        /// </summary>
        /// <param name="DataJson">业务数据json字符串</param>
        /// <param name="RCode">返回状态码</param>
        /// <param name="RMsg">返回消息</param>        
        public void Create(string DataJson, ref string RCode, ref string RMsg)
        {
            COSystemLib.Base.ReturnCode returnCode = new COSystemLib.Base.ReturnCode();

            JObject jsonObj = JObject.Parse(DataJson);
            // Create is the only handler that reads the request ID from the payload; the other
            // handlers send only taskid and let UpdateRecord look the ID up.
            var RecordID = COSystemLib.Base.PublicFuction.CNullToStr(jsonObj["BPM_标准_物料申购审核"]["RecordID"]);//获取申购表ID
            var TaskID = COSystemLib.Base.PublicFuction.CNullToStr(jsonObj["taskid"]);//获取TaskID

            // A negative Code from the update is passed back with its summary; any other Code
            // gives "0000".
            returnCode = CreateRecord(RecordID, TaskID);
            if (returnCode.Code < 0)
            {
                RCode = returnCode.Code.ToString();
                RMsg = returnCode.Summary;
            }
            else
            {
                RCode = "0000";
            }
        }
        /// <summary>
        /// 2016/3/28
        /// JS提交方式
        /// </summary>
        /// <param name="DataJson">业务数据json字符串</param>
        /// <param name="RCode">返回状态码</param>
        /// <param name="RMsg">返回消息</param>
        public void Approved(string DataJson, ref string RCode, ref string RMsg)
        {
            COSystemLib.Base.ReturnCode returnCode = new COSystemLib.Base.ReturnCode();

            JObject jsonObj = JObject.Parse(DataJson);
            // The value held in RecordID here is the workflow task ID, and UpdateRecord uses it as
            // @TaskID.
            var RecordID = COSystemLib.Base.PublicFuction.CNullToStr(jsonObj["taskid"]);//获取TaskID
            // The event name must match a branch in UpdateRecord exactly; an unmatched name adds
            // no update to the batch.
            returnCode = UpdateRecord(RecordID, "Approved");
            if (returnCode.Code < 0)
            {
                RCode = returnCode.Code.ToString();
                RMsg = returnCode.Summary;
            }
            else
            {
                RCode = "0000";
            }
        }
        /// <summary>
        /// 2016/3/28
        /// JS提交方式
        /// </summary>
        /// <param name="DataJson">业务数据json字符串</param>
        /// <param name="RCode">返回状态码</param>
        /// <param name="RMsg">返回消息</param>
        public void Rejected(string DataJson, ref string RCode, ref string RMsg)
        {
            COSystemLib.Base.ReturnCode returnCode = new COSystemLib.Base.ReturnCode();

            JObject jsonObj = JObject.Parse(DataJson);
            var RecordID = COSystemLib.Base.PublicFuction.CNullToStr(jsonObj["taskid"]);//获取TaskID
            // Passes "Reject", not "Rejected", because that is the string UpdateRecord tests for.
            returnCode = UpdateRecord(RecordID, "Reject");
            if (returnCode.Code < 0)
            {
                RCode = returnCode.Code.ToString();
                RMsg = returnCode.Summary;
            }
            else
            {
                RCode = "0000";
            }
        }
        /// <summary>
        /// 2016/3/28
        /// JS提交方式
        /// </summary>
        /// <param name="DataJson">业务数据json字符串</param>
        /// <param name="RCode">返回状态码</param>
        /// <param name="RMsg">返回消息</param>
        public void RecedeRestart(string DataJson, ref string RCode, ref string RMsg)
        {
            COSystemLib.Base.ReturnCode returnCode = new COSystemLib.Base.ReturnCode();

            JObject jsonObj = JObject.Parse(DataJson);
            var RecordID = COSystemLib.Base.PublicFuction.CNullToStr(jsonObj["taskid"]);//获取TaskID
            // "RecedeRestart" selects the branch that clears IsCheck and writes result 101 while
            // keeping TaskID.
            returnCode = UpdateRecord(RecordID, "RecedeRestart");
            if (returnCode.Code < 0)
            {
                RCode = returnCode.Code.ToString();
                RMsg = returnCode.Summary;
            }
            else
            {
                RCode = "0000";
            }
        }

        /// <summary>
        /// 2016/3/28
        /// JS提交方式
        /// </summary>
        /// <param name="DataJson">业务数据json字符串</param>
        /// <param name="RCode">返回状态码</param>
        /// <param name="RMsg">返回消息</param>
        public void Abort(string DataJson, ref string RCode, ref string RMsg)
        {
            COSystemLib.Base.ReturnCode returnCode = new COSystemLib.Base.ReturnCode();

            JObject jsonObj = JObject.Parse(DataJson);
            var RecordID = COSystemLib.Base.PublicFuction.CNullToStr(jsonObj["taskid"]);//获取TaskID
            // "Abort" selects the branch that clears IsCheck and writes result 102 while keeping
            // TaskID.
            returnCode = UpdateRecord(RecordID, "Abort");
            if (returnCode.Code < 0)
            {
                RCode = returnCode.Code.ToString();
                RMsg = returnCode.Summary;
            }
            else
            {
                RCode = "0000";
            }
        }
        /// <summary>
        /// 2016/3/28
        /// JS提交方式
        /// </summary>
        /// <param name="DataJson">业务数据json字符串</param>
        /// <param name="RCode">返回状态码</param>
        /// <param name="RMsg">返回消息</param>
        public void Delete(string DataJson, ref string RCode, ref string RMsg)
        {
            COSystemLib.Base.ReturnCode returnCode = new COSystemLib.Base.ReturnCode();

            JObject jsonObj = JObject.Parse(DataJson);
            var RecordID = COSystemLib.Base.PublicFuction.CNullToStr(jsonObj["taskid"]);//获取TaskID
            // "Delete" selects the branch that resets TaskID to '0' and empties the approval
            // fields.
            returnCode = UpdateRecord(RecordID, "Delete");
            if (returnCode.Code < 0)
            {
                RCode = returnCode.Code.ToString();
                RMsg = returnCode.Summary;
            }
            else
            {
                RCode = "0000";
            }
        }


        /// <summary>
        /// 创建采购申请记录
        /// </summary>
        private ReturnCode CreateRecord(string id, string taskId)
        {
            // Binds both the task ID and the request ID. ApproveResult '0' is the same value the
            // Reject branch in UpdateRecord writes back.
            string strSql = "update SH_MaterialBuyBill set TaskID=@TaskID,ApproveResult='0' where ID=@RecordID";
            ParameterList parl = new ParameterList();
            parl.addParameter("@TaskID", SqlDbType.BigInt, 0, taskId);
            parl.addParameter("@RecordID", SqlDbType.BigInt, 0, id);
            return COSystemLib.DataSource.Execute(strSql, parl);
        }

        private ReturnCode UpdateRecord(string TaskID, string TypeName)
        {
            SystemParamValue spv = new SystemParamValue();
            // The schema from system parameter 100801/2 is joined into the SQL text as a database
            // prefix for the lookup tables.
            string ContactsSchemaName = spv.getParamValue("100801", "2");
            string strSQL = "";
            strSQL += " declare @RecordID bigint ";
            // @RecordID stays NULL when no row carries this task. The appended update then matches
            // nothing, because ID=NULL is never true.
            strSQL += " select @RecordID=RecordID from " + ContactsSchemaName + "..BPM_标准_物料申购审核 a where a.TaskID=@TaskID ";
            if (TypeName == "Reject")
            {
                strSQL += " declare @UserID bigint";
                // The approver is the owner of the highest StepID for this task that has an owner
                // and is not a merge (合流), split (分流) or end (结束) node, so structural nodes never
                // become the approver. The inner lookup reads BPMInstProcSteps from the database
                // named by BPMDBSetting.DBName, while the outer join uses the parameter schema.
                strSQL += " select @UserID=UserID from System_Users a left join " + ContactsSchemaName + "..BPMInstProcSteps b on b.OwnerAccount = a.Account where b.TaskID=@TaskID and b.StepID=(select max(stepid) from " + BPMDBSetting.DBName + "..BPMInstProcSteps bb where bb.taskid= b.TaskID and bb.NodeName <>'合流'and bb.NodeName <>'分流'and bb.NodeName <>'结束' and bb.OwnerAccount is not null) ";
                strSQL += "update SH_MaterialBuyBill set BillState=1,IsCheck='1',ApproveResult='0',ApproveDate=getdate(),ApproverID=@UserID where ID=@RecordID";
            }

            // Delete detaches the request: TaskID goes back to '0', the check flag is cleared,
            // approval date and approver are emptied, and ApproveResult becomes 100.
            if (TypeName == "Delete")
                strSQL += string.Format("update SH_MaterialBuyBill set TaskID='0',IsCheck='0',ApproveResult='{0}',ApproveDate=null,ApproverID=null where ID=@RecordID", 100);
            // RecedeRestart and Abort only clear IsCheck and write their own result codes, 101 and
            // 102, leaving TaskID and the approver in place.
            if (TypeName == "RecedeRestart")
                strSQL += string.Format("update SH_MaterialBuyBill set IsCheck='0',ApproveResult='{0}' where ID=@RecordID", 101);
            if (TypeName == "Abort")
                strSQL += string.Format("update SH_MaterialBuyBill set IsCheck='0',ApproveResult='{0}' where ID=@RecordID", 102);
            if (TypeName == "Approved")
            {
                strSQL += " declare @UserID bigint";
                strSQL += " select @UserID=UserID from System_Users a left join " + ContactsSchemaName + "..BPMInstProcSteps b on b.OwnerAccount = a.Account where b.TaskID=@TaskID and b.StepID=(select max(stepid) from " + BPMDBSetting.DBName + "..BPMInstProcSteps bb where bb.taskid= b.TaskID and bb.NodeName <>'合流'and bb.NodeName <>'分流'and bb.NodeName <>'结束' and bb.OwnerAccount is not null) ";
                // Same approver lookup as Reject. Only this branch writes ApproveResult '1', where
                // Reject writes '0'.
                strSQL += string.Format("update SH_MaterialBuyBill set BillState=1,IsCheck=1,ApproveDate=getdate(),ApproveResult='{0}',ApproverID=@UserID where ID=@RecordID", 1);
            }
            ParameterList parl = new ParameterList();
            // @TaskID is the only bound parameter; the same value feeds both the request lookup
            // and the approver lookup.
            parl.addParameter("@TaskID", SqlDbType.BigInt, 0, TaskID);
            return COSystemLib.DataSource.Execute(strSQL, parl);
        }
    }
}
