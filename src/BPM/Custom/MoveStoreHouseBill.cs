/*
 * Links a BPM approval workflow for storehouse transfer bills to the SH_StoreHouseBill table and
 * the StoreHouseBill business methods. Each workflow callback finds the bill's record ID, either
 * from the submitted form XML or by looking up BPM_调拨单审批流程 by task ID, and then updates that bill.
 * The helpers report success as code 100. The public callbacks turn that into an empty string on
 * success, or a Chinese error message otherwise. The three UpdateRecord overloads differ only by
 * signature: one sets a pending status through SQL, one runs the final check, and one reverses the
 * bill on reject, delete or re-review.
 */
using System;

using COSystemLib.Base;
using COSystemLib.Ado;
using COSystemLib.BPMWorkFlow;
using System.Xml;
using System.Data;


using HumanResourceLib;
using System.Windows.Forms;
using COSystemLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web;
using ServiceLib;
using System.Net.Mail;
using AdministrationLib;
using ObteLix.Sales;
using WyglClass;

namespace PrideNex.Process
{
    public class MoveStoreHouseBill : CustomBPMHandler
    {
        public MoveStoreHouseBill()
        {
            processName = "";
        }

        public MoveStoreHouseBill(int taskid)
            : base(taskid)
        {
            processName = "";
        }

        public MoveStoreHouseBill(int taskid, string processName)
            : base(taskid, processName)
        {
            processName = "";
        }
        #region 基础接口实现 驳回审核等  add
        public override string Reject(bool fromBPM)
        {
            ReturnCode result = new ReturnCode();
            // TaskID is converted to int, which selects the two-argument overload that looks the
            // bill up by task ID.
            result.Code = UpdateRecord(Convert.ToInt32(TaskID), "Reject");
            if (result.Code == 100) return ""; else return "驳回处理失败";
        }
        public override string TaskDelete(bool fromBPM)
        {
            ReturnCode result = new ReturnCode();
            result.Code = UpdateRecord(Convert.ToInt32(TaskID), "Delete");
            if (result.Code == 100) return ""; else return "作废处理失败";
        }
        public override string RecedeRestart(bool fromBPM)
        {
            ReturnCode result = new ReturnCode();
            result.Code = UpdateRecord(Convert.ToInt32(TaskID), "RecedeRestart");
            if (result.Code == 100) return ""; else return "返审处理失败";
        }
        #endregion
        //业务处理 add
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            // RecordID is the bill's primary key, held in the form data of this process.
            XmlNode recordIDNode = doc.SelectSingleNode("XForm/FormData/BPM_调拨单审批流程/RecordID");
            // This branch runs only while the flow is unfinished and has a real task ID ("" and
            // "-1" are excluded). It first stores the task ID on the bill and then marks the bill
            // with IsCheck = 2. It stops at the first result that is not 100.
            if (IsFinished.Equals("0") && recordIDNode != null && !recordIDNode.InnerText.Equals("") && !TaskID.Equals("") && !TaskID.Equals("-1"))
            {
                int id = Convert.ToInt32(recordIDNode.InnerText);
                ReturnCode result = UpdateRecordInfo(id, Convert.ToInt32(TaskID));
                if (result.Code != 100) return result.Message;

                result = UpdateRecord(id, 2, TaskID, StepID);
                if (result.Code != 100) return result.Message;
            }

            //审批完成
            if (IsFinished.Equals("1") && recordIDNode != null && !recordIDNode.InnerText.Equals(""))
            {
                int ApproveResult = 1;//审批通过
                int id = Convert.ToInt32(recordIDNode.InnerText);
                ReturnCode result = new ReturnCode();

                // The five-argument overload returns an int code, so it is stored in Code
                // directly.
                result.Code = UpdateRecord(id, 1, TaskID, StepID, ApproveResult);
                if (result.Code != 100) return "审核处理失败";
            }

            // An empty string means success. It is also returned when neither branch applies, for
            // example when IsFinished is neither "0" nor "1" or RecordID is missing.
            return "";
        }
        //记录自定义表记录流程Instid --add 
        private ReturnCode UpdateRecordInfo(int id, int taskId)
        {
            string sql = "update SH_StoreHouseBill set TaskID=@TaskID where ID=@RecordID";
            ParameterList param = new ParameterList();
            param.addParameter("@TaskID", SqlDbType.Int, 0, taskId);
            param.addParameter("@RecordID", SqlDbType.BigInt, 0, id);

            return DataSource.Execute(sql, param);
        }

        #region 更新申请单记录状态（待审批）
        private ReturnCode UpdateRecord(int id, int Status, string TaskID, string StepID)
        {
            SystemParamValue sp = new SystemParamValue();
            string SaleDB = sp.getParamValue("100801", "2");//销售数据库
            string SqlStr = "";
            SqlStr = SqlStr + " declare @UserID bigint ";
            // Database names come from configuration and are joined with "..", so tables resolve
            // in the default schema. The batch looks up the owner of the highest step, skipping
            // nodes named 合流, 分流 and 结束, and only then runs the update.
            SqlStr = SqlStr + " select @UserID=UserID from System_Users a left join " + SaleDB + "..BPMInstProcSteps b on b.OwnerAccount = a.Account where b.TaskID=@TaskID" +
                              " and b.StepID=(select max(stepid) from " + BPMDBSetting.DBName + "..BPMInstProcSteps bb where bb.taskid= b.TaskID and bb.NodeName <>'合流'and bb.NodeName <>'分流'and bb.NodeName <>'结束') ";

            // Status comes from the caller; DoCustomBusiness passes 2.
            SqlStr += "update SH_StoreHouseBill set IsCheck=@Status where ID=@RecordID";

            ParameterList param = new ParameterList();
            param.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);
            param.addParameter("@Status", SqlDbType.Int, 0, Status);
            param.addParameter("@RecordID", SqlDbType.BigInt, 0, id);
            return DataSource.Execute(SqlStr, param);
        }
        #endregion

        #region 更新申请单记录状态（已确认）
        private int UpdateRecord(int id, int Status, string TaskIDstring, string StepID, int ApproveResult)
        {
            SystemParamValue sp = new SystemParamValue();
            string SaleDB = sp.getParamValue("100801", "2");//销售数据库
            // The current user's ID is passed as both user arguments, and MoveBillCheck's return
            // code is passed straight through.
            return new WyglClass.StoreHouse.StoreHouseBill().MoveBillCheck(id.ToString(), SystemUsers.UserID.ToString(), SystemUsers.UserID.ToString());
        }
        #endregion

        #region 更新申请单记录状态（驳回，作废，返审）
        private int UpdateRecord(int TaskID, string TypeName)
        {
            SystemParamValue sp = new SystemParamValue();
            string SaleDB = sp.getParamValue("100801", "2");//销售数据库
            string sql = " select RecordID from " + SaleDB + "..BPM_调拨单审批流程 a where a.TaskID=@TaskID ";
            ParameterList param = new ParameterList();
            param.addParameter("@TaskID", SqlDbType.Int, 0, TaskID);
            DataTable dt = new DataTable();
            DataSource.Query(sql, param, dt);
            int id = 0;
            // When no bill is linked to the task, 100 is returned, so the reject, delete or
            // re-review still succeeds. An unrecognised TypeName returns 0, which callers report
            // as a failure.
            if (dt.Rows.Count > 0)
            {
                id = PublicFuction.CNullToInt(dt.Rows[0][0]);
                // Reject and Delete both reverse the bill through RejectMove, while RecedeRestart
                // undoes the check through MoveUnCheck.
                if (TypeName == "Delete" || TypeName == "Reject") return new WyglClass.StoreHouse.StoreHouseBill().RejectMove(id.ToString()); else if (TypeName == "RecedeRestart") return new WyglClass.StoreHouse.StoreHouseBill().MoveUnCheck(id.ToString()); else return 0;
            }
            else return 100;

        }
        #endregion

        //流程审批 add
        public override string Approved()
        {
            // This query reads BPMDBSetting.DBName, not the configured sales database, and binds
            // the task ID as a string.
            string sql = " select RecordID from " + BPMDBSetting.DBName + "..BPM_调拨单审批流程 a where a.TaskID=@TaskID";
            ParameterList param = new ParameterList();
            param.addParameter("@TaskID", SqlDbType.VarChar, 50, Convert.ToString(base.TaskID));
            DataTable dt = new DataTable();
            DataSource.Query(sql, param, dt);
            int id = 0;
            // Only exactly one matching row triggers the check. Zero rows or several rows return
            // "" without changing anything.
            if (dt.Rows.Count == 1)
            {
                id = PublicFuction.CNullToInt(dt.Rows[0][0]);

                ReturnCode result = new ReturnCode();
                // The empty TaskID and StepID strings are accepted because the five-argument
                // overload checks the bill by record ID alone.
                result.Code = UpdateRecord(id, 1, "", "", 1);
                if (result.Code != 100) return "审核处理失败";
            }
            return "";
        }
    }
}
