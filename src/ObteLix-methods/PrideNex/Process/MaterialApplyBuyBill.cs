/*
 * Connects a material purchase-application bill to the BPM workflow. Each lifecycle callback can
 * release the bill's budget through an external finance service when one system parameter is "1".
 * It can also release it through an agile cost-control request when another parameter is "1", and
 * through a stored procedure. It then rewrites the check and approval columns of
 * SH_MaterialApplyBuyBill. Callbacks return "" on success and stop at the first error text, so
 * later steps are skipped. DoCustomBusiness freezes budget at submission, links the bill to the
 * task and sets its status; on the final approval it may also create one purchase bill per
 * supplier.
 */
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado;
using COSystemLib.BPMWorkFlow;
using System;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml;
using System.Data;
using System.Collections;
using Obtelix.Interface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PrideNex.Process
{
    /// <summary>
    /// Workflow handler for the purchase-application process. The two public flags below are read
    /// from system parameters once per instance, so a parameter change affects only handlers
    /// created afterwards.
    /// </summary>
    public class MaterialApplyBuyBill : CustomBPMHandler
    {
        /// <summary>
        /// Inserts msg into System_OperationLog with the current SystemUsers.UserID, the database
        /// server's time, a blank IP and type 0. msg is passed as a parameter rather than
        /// concatenated into the SQL. The finance-service trace and swallowed stored-procedure
        /// errors both end up here.
        /// </summary>
        private void AddLog(string msg)
        {
            string sql = @"INSERT INTO dbo.System_OperationLog( UserID ,Summary ,OperatorDate ,IP ,TypeID )
                            VALUES (@UserID,@Summary,GETDATE(),'',0)";
            ParameterList pl = new ParameterList();
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            pl.addParameter("@Summary", SqlDbType.VarChar, 0, msg);
            COSystemLib.DataSource.Execute(sql, pl);
        }
        /// <summary>
        /// 敏捷接口关联参数
        /// </summary>
        public Boolean IsAgileCostControl = new SystemParamValue().getParamValue("30502020", "5") == "1" ? true : false;
        /// <summary>
        /// 是否报销冻结解冻
        /// </summary>
        public Boolean IsShowBudget = new SystemParamValue().getParamValue("30502020", "95") == "1" ? true : false;
        /// <summary>
        /// Each constructor sets processName to "" after the base constructor has run, so whatever
        /// the base assigned is replaced.
        /// </summary>
        public MaterialApplyBuyBill()
            : base()
        {
            this.processName = "";
        }
        public MaterialApplyBuyBill(int taskid)
            : base(taskid)
        {
            this.processName = "";
        }
        /// <summary>
        /// The processName argument goes to the base constructor, and the body then sets the field
        /// to "" like the other constructors.
        /// </summary>
        public MaterialApplyBuyBill(int taskid, string processName) : base(taskid, processName) { this.processName = ""; }

     
        /// <summary>
        /// 业务流程驳回方法（业务流程驳回时，程序会自动调用）
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string Reject(bool fromBPM)
        {
            // Budget release comes first, so a finance-service failure returns before the stored
            // procedure, the agile request or the record update can run.
            if (IsShowBudget)
            {
                // GetV9Data answers "0000" without any HTTP call when the bill has no budgeted
                // detail lines, so such bills pass this check.
                ReturnJson Return = GetV9Data("Fin_ForeignBudget_UnFrozen", TaskID.ToString());
                if (Return.NWRespCode != "0000")
                {
                    return "解冻预算执行出错，错误码，【" + Return.NWRespCode + "】，错误信息" + Return.NWErrMsg;
                }
            }
            // Action 1 is passed to the stored procedure; its outcome is not checked, because
            // ApplyBuyBillExpenseReport only logs its own failures.
            ApplyBuyBillExpenseReport(TaskID.ToString(), 1);
            // An empty string means the agile release was either switched off or succeeded; any
            // other text is the service's error and is returned to the workflow.
            var result = AgileWorkFlowAction();
            if (result != "")
            {
                return result;
            }
            // The (int, string) overload looks up the bill's RecordID by task. "Reject" sets
            // IsCheck 1 and ApproveResult 0 and stamps the current user and time as checker and
            // approver.
            ReturnCode code = UpdateRecord(Convert.ToInt32(TaskID), "Reject");
            // A ReturnCode of 100 is treated as success throughout this class; any other code
            // returns its Message.
            if (code.Code != 100)
            {
                return code.Message;
            }

            return "";
        }

        /// <summary>
        /// 流程删除方法（流程删除时，程序会自动调用）
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {
            // Runs the same sequence as Reject. The "Delete" branch then detaches the bill: it
            // sets TaskID to 0, IsCheck to 0 and ApproveResult to 100, and clears the check and
            // approval dates and users.
            if (IsShowBudget)
            {
                ReturnJson Return = GetV9Data("Fin_ForeignBudget_UnFrozen", TaskID.ToString());
                if (Return.NWRespCode != "0000")
                {
                    return "解冻预算执行出错，错误码，【" + Return.NWRespCode + "】，错误信息" + Return.NWErrMsg;
                }
            }
            ApplyBuyBillExpenseReport(TaskID.ToString(), 1);
            var result = AgileWorkFlowAction();
            if (result != "")
            {
                return result;
            }
            ReturnCode code = UpdateRecord(Convert.ToInt32(TaskID), "Delete");
            if (code.Code != 100)
            {
                return code.Message;
            }

            return "";
        }

        /// <summary>
        /// 业务流程重启方法（业务重启时，程序会自动调用）
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string RecedeRestart(bool fromBPM)
        {
            // Runs the same sequence as Reject, but "RecedeRestart" only sets IsCheck back to 0
            // and leaves the approval columns as they were.
            if (IsShowBudget)
            {
                ReturnJson Return = GetV9Data("Fin_ForeignBudget_UnFrozen", TaskID.ToString());
                if (Return.NWRespCode != "0000")
                {
                    return "解冻预算执行出错，错误码，【" + Return.NWRespCode + "】，错误信息" + Return.NWErrMsg;
                }
            }
            ApplyBuyBillExpenseReport(TaskID.ToString(), 1);
            var result = AgileWorkFlowAction();
            if (result != "")
            {
                return result;
            }
            ReturnCode code = UpdateRecord(Convert.ToInt32(TaskID), "RecedeRestart");
            if (code.Code != 100)
            {
                return code.Message;
            }

            return "";
        }

        /// <summary>
        /// 业务流程撤回重做方法（业务撤回重做时，程序会自动调用）
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string PickBackRestart(bool fromBPM)
        {
            // Unlike Reject, TaskDelete and RecedeRestart, this path does not call
            // ApplyBuyBillExpenseReport. Only the finance release, the agile release and the
            // IsCheck reset run.
            if (IsShowBudget)
            {
                ReturnJson Return = GetV9Data("Fin_ForeignBudget_UnFrozen", TaskID.ToString());
                if (Return.NWRespCode != "0000")
                {
                    return "解冻预算执行出错，错误码，【" + Return.NWRespCode + "】，错误信息" + Return.NWErrMsg;
                }
            }
            var result = AgileWorkFlowAction();
            if (result != "")
            {
                return result;
            }
            ReturnCode code = UpdateRecord(Convert.ToInt32(TaskID), "RecedeRestart");
            if (code.Code != 100)
            {
                return code.Message;
            }

            return "";
        }

        /// <summary>
        /// 流程终止方法（流程终止时，程序会自动调用）
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string Abort(bool fromBPM)
        {
            // Abort only releases budget through the finance service. It sends no agile request,
            // does not run the stored procedure and does not change the bill row.
            if (IsShowBudget)
            {
                ReturnJson Return = GetV9Data("Fin_ForeignBudget_UnFrozen", TaskID.ToString());
                if (Return.NWRespCode != "0000")
                {
                    return "解冻预算执行出错，错误码，【" + Return.NWRespCode + "】，错误信息" + Return.NWErrMsg;
                }
            }
            return "";
        }

        /// <summary>
        /// 业务流程审批通过方法（流程最后一步审批通过时，程序会自动调用）
        /// </summary>
        /// <returns></returns>
        public override string Approved()
        {
            // Final approval releases the frozen budget the same way a rejection does, and only
            // then marks the bill approved.
            if (IsShowBudget)
            {
                ReturnJson Return = GetV9Data("Fin_ForeignBudget_UnFrozen", TaskID.ToString());
                if (Return.NWRespCode != "0000")
                {
                    return "解冻预算执行出错，错误码，【" + Return.NWRespCode + "】，错误信息" + Return.NWErrMsg;
                }
            }
            string result = AgileWorkFlowAction();
            if (result != "")
            {
                return result;
            }
            // The RecordID is read from the form table in the database named by
            // BPMDBSetting.DBName, keyed by the handler's TaskID.
            string sql = @" select RecordID from " + BPMDBSetting.DBName + @"..BPM_标准_物料申购审核 a where a.TaskID=" + base.TaskID + "";
            System.Data.DataTable dt = new System.Data.DataTable();
            DataSource.Query(sql, null, dt);
            int RecordID = 0;
            // The update runs only when exactly one form row matches. With zero or several rows
            // nothing is written and the method still returns "".
            if (dt.Rows.Count == 1)
            {
                RecordID = PublicFuction.CNullToInt(dt.Rows[0][0]);
                // The five-argument overload gets Status 1 and ApproveResult 1 with empty task and
                // step strings. Depending on parameters it may also copy checked prices and split
                // the bill by supplier.
                ReturnCode code = UpdateRecord(RecordID, 1, "", "", 1);
                if (code.Code != 100)
                {
                    return code.Message;
                }
            }
            return "";
        }

        /// <summary>
        /// 步骤审批通过处理方法
        /// </summary>
        /// <param name="stepid"></param>
        /// <returns></returns>
        public override string StepApproved(int stepid)
        {
            // No per-step work; every intermediate approval succeeds immediately.
            return "";
        }

        /// <summary>
        /// 撤回（驳回）发起人处理
        /// </summary>
        /// <param name="fromBPM">是否来自BPM，true-手工触发，false-业务触发</param>
        /// <param name="fromStepID">驳回之前的节点id</param>
        /// <param name="toStepIDs">驳回之后的节点id</param>
        /// <returns></returns>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            //判断是否驳回到发起人
            string sql = @" select NodeName from " + BPMDBSetting.DBName + @"..BPMInstProcSteps a where a.StepID=" + toStepIDs[0];

            // Only toStepIDs[0] is inspected, so the array must have at least one element or
            // indexing throws.
            System.Data.DataTable dt = new System.Data.DataTable();
            DataSource.Query(sql, null, dt);
            if (dt.Rows.Count == 1)
            {
                // The node name is trimmed before comparison, so trailing padding in the stored
                // name does not block the match.
                string toNextStepName = PublicFuction.CNullToStr(dt.Rows[0][0]).Trim();//目标节点
                // Budget and record rollback happen only when the bill is sent back to the node
                // named "开始". Any other target returns "" with nothing changed.
                if (toNextStepName.Equals("开始"))
                {
                    if (IsShowBudget)
                    {
                        ReturnJson Return = GetV9Data("Fin_ForeignBudget_UnFrozen", TaskID.ToString());
                        if (Return.NWRespCode != "0000")
                        {
                            return "解冻预算执行出错，错误码，【" + Return.NWRespCode + "】，错误信息" + Return.NWErrMsg;
                        }
                    }
                    ApplyBuyBillExpenseReport(TaskID.ToString(), 1);
                    string result = AgileWorkFlowAction();
                    if (result != "")
                    {
                        return result;
                    }
                    // Sets IsCheck back to 0 with the same "RecedeRestart" branch that
                    // RecedeRestart uses.
                    ReturnCode code = UpdateRecord(Convert.ToInt32(TaskID), "RecedeRestart");
                    if (code.Code != 100)
                    {
                        return code.Message;
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// 业务自定义处理
        /// </summary>
        /// <param name="TaskID">当前任务ID</param>
        /// <param name="StepID">下一个的任务节点</param>
        /// <param name="Method">执行效果代码，return value表示返回值，优先值 apply agree 批准 reject 拒绝 returned 退回 return 撤回 end 终止 waiting 协商</param>
        /// <param name="IsFinished">任务是否已经完成，false-0-任务未完成，还需要后续流转，true-1-任务已经完成，不需要后续流转</param>
        /// <param name="doc">XForm数据</param>
        /// <returns>出错后需要返回的错误信息，"" 空值 表示处理成功</returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved) 
        {
            // RecordID comes from the submitted XForm rather than from the database, so it must be
            // present in the form data for the status updates below.
            XmlNode RecordIDNode = doc.SelectSingleNode("XForm/FormData/BPM_标准_物料申购审核/RecordID");
            // An absent IsEditMaterial node is treated like "0" further down.
            XmlNode IsEditMaterial = doc.SelectSingleNode("XForm/FormData/BPM_标准_物料申购审核/IsEditMaterial");
            //报销冻结
            ApplyBuyBillExpenseReport(TaskID, 0);
            // Finance-service freezing happens when there is no step yet (StepID "") or when the
            // current step is the node named "开始". For example, a first submission with StepID ""
            // and IsShowBudget on sends Fin_ForeignBudget_Frozen.
            if ((StepID == "" || (StepID != "" && StepName == "开始")) && IsShowBudget)
            {
                ReturnJson Return = GetV9Data("Fin_ForeignBudget_Frozen", TaskID.ToString());
                if (Return.NWRespCode != "0000")
                {
                    return "冻结预算执行出错，错误码，【" + Return.NWRespCode + "】，错误信息" + Return.NWErrMsg;
                }
            }
            //冻结接口对接
            if (StepID == "" && IsAgileCostControl)
            {
                // Rows[0] is read directly, so the form row for this task must already exist when
                // this branch runs.
                System.Data.DataTable dtProcessData = getProcessData(TaskID.ToString());

                // The payload is a one-element array holding the plan, item code and name, the
                // total amount, TaskID as ForeignID and the remarks. Backslashes in the remarks
                // were already replaced with "，" by getProcessData.
                string JsonStr = "[{";
                JsonStr += "\"PlanID\":\"" + PublicFuction.CNullToStr(dtProcessData.Rows[0]["BudgetPlanID"]) + "\",";
                JsonStr += "\"ItemCode\":\"" + PublicFuction.CNullToStr(dtProcessData.Rows[0]["BudgetItemCode"]) + "\",";
                JsonStr += "\"ItemName\":\"" + PublicFuction.CNullToStr(dtProcessData.Rows[0]["BudgetItemName"]) + "\",";
                JsonStr += "\"Money\":\"" + PublicFuction.CNullToStr(dtProcessData.Rows[0]["Money"]) + "\",";
                JsonStr += "\"ForeignID\":\"" + TaskID + "\",";
                JsonStr += "\"Detail\":\"" + PublicFuction.CNullToStr(dtProcessData.Rows[0]["Remarks"]) + "\"";
                JsonStr += "}]";

                Hashtable Parameter = new Hashtable();
                Parameter.Add("TaskID", TaskID);
                Parameter.Add("Num", PublicFuction.CNullToStr(dtProcessData.Rows[0]["Number"]));
                // The JSON text is URL-encoded before it becomes the Detail parameter.
                Parameter.Add("Detail", System.Web.HttpUtility.UrlEncode(JsonStr));

                // A non-empty result from sendRequest is treated as an error message and stops
                // processing.
                string Result = new AgileCostControl().sendRequest("Fin_ForeignBudget_Frozen", Parameter);
                if (!string.IsNullOrEmpty(Result))
                {
                    return Result;
                }
            }

            // This block runs while the task is still flowing, with a non-empty RecordID and a
            // real TaskID ("" and "-1" are excluded). It links the bill to the task, then sets
            // IsCheck.
            if (IsFinished.Equals("0") && RecordIDNode != null && !RecordIDNode.InnerText.Equals("") && !TaskID.Equals("") && !TaskID.Equals("-1"))
            {
                // Convert.ToInt32 throws on non-numeric form text; the exception is not caught
                // here.
                int RecordID = Convert.ToInt32(RecordIDNode.InnerText);
                ReturnCode code = UpdateRecordInfo(RecordID, Convert.ToInt32(TaskID));
                if (code.Code != 100)
                {
                    return code.Message;
                }
                // IsEditMaterial "0" or "" sets IsCheck 2, "1" sets IsCheck 0, and any other value
                // leaves IsCheck unchanged. For example, "1" sets IsCheck 0 while "0" sets IsCheck
                // 2.
                if (IsEditMaterial != null)
                {
                    if (IsEditMaterial.InnerText.Equals("0") || IsEditMaterial.InnerText.Equals(""))
                    {
                        code = UpdateRecord(RecordID, 2, TaskID, StepID);
                        if (code.Code != 100)
                        {
                            return code.Message;
                        }
                    }
                    else if (IsEditMaterial.InnerText.Equals("1"))
                    {
                        code = UpdateRecord(RecordID, 0, TaskID, StepID);
                        if (code.Code != 100)
                        {
                            return code.Message;
                        }
                    }
                }
                else
                {
                    // Without the IsEditMaterial node the bill gets IsCheck 2, the same as "0".
                    code = UpdateRecord(RecordID, 2, TaskID, StepID);
                    if (code.Code != 100)
                    {
                        return code.Message;
                    }
                }
            }
            // On completion the order matches Approved: finance release, agile release, then the
            // approval update. Here the RecordID comes from the form, and TaskID is not checked
            // against "" or "-1".
            if (IsFinished.Equals("1") && RecordIDNode != null && !RecordIDNode.InnerText.Equals(""))
            {
                if (IsShowBudget)
                {
                    ReturnJson Return = GetV9Data("Fin_ForeignBudget_UnFrozen", TaskID.ToString());
                    if (Return.NWRespCode != "0000")
                    {
                        return "解冻预算执行出错，错误码，【" + Return.NWRespCode + "】，错误信息" + Return.NWErrMsg;
                    }
                }
                string result = AgileWorkFlowAction();
                if (result != "")
                {
                    return result;
                }
                // The result is fixed at 1, so a finished task through this path is always
                // recorded as approved.
                int approveResult = 1;
                int RecordID = Convert.ToInt32(RecordIDNode.InnerText);
                ReturnCode code = UpdateRecord(RecordID, 1, TaskID, StepID, approveResult);
                if (code.Code != 100)
                {
                    return code.Message;
                }
            }
            return "";
        }

        /// <summary>
        /// Writes the workflow task ID onto the bill row; both values are passed as parameters.
        /// </summary>
        private COSystemLib.Base.ReturnCode UpdateRecordInfo(int id, int taskId) {
            string sql = @"update SH_MaterialApplyBuyBill set TaskID=@TaskID where ID=@RecordID";
            ParameterList pl = new ParameterList();
            pl.addParameter("@TaskID", SqlDbType.Int, 0, taskId);
            pl.addParameter("@RecordID", SqlDbType.BigInt, 0, id);
            return COSystemLib.DataSource.Execute(sql, pl);
        }

        /// <summary>
        /// Writes only IsCheck. The callers in this class pass 2 or 0 here, and no check or
        /// approval dates are stamped.
        /// </summary>
        private COSystemLib.Base.ReturnCode UpdateRecord(int id, int Status, string TaskID, string StepID)
        {
            SystemParamValue ParamValue = new SystemParamValue(); //采购模块 的 库名定义 
            string BPMDBSettingString = ParamValue.getParamValue("100801", "2"); //防止采购模块采用自定义数据库名

            string sql = "";
            sql += " declare @UserID bigint ";
            sql += "  select @UserID=" + SystemUsers.UserID + " ";
            sql += " update SH_MaterialApplyBuyBill set IsCheck=@Status where ID=@RecordID";

            ParameterList pl = new ParameterList();
            pl.addParameter("@Status", SqlDbType.Int, 0, Status);
            pl.addParameter("@RecordID", SqlDbType.BigInt, 0, id);
            return COSystemLib.DataSource.Execute(sql, pl);
        }
        /// <summary>
        /// Builds a single SQL batch: the approval update, an optional price copy and an optional
        /// per-supplier split. Every statement shares one ParameterList and is sent in one Execute
        /// call.
        /// </summary>
        private COSystemLib.Base.ReturnCode UpdateRecord(int id, int Status, string TaskIDstring, string StepID, int ApproveResult)
        {
            SystemParamValue ParamValue = new SystemParamValue(); //采购模块 的 库名定义 
            string BPMDBSettingString = ParamValue.getParamValue("100801", "2"); //防止采购模块采用自定义数据库名

            string sql = "";
            ParameterList pl = new ParameterList();
            sql += " declare @UserID bigint ";
            // @UserID is declared in the batch so the update can use it for both CheckerID and
            // ApproverID.
            sql += "  select @UserID=" + SystemUsers.UserID + " ";
            // ApproveResult is written into the SQL text as an integer. Status and RecordID are
            // bound later as @Status and @RecordID.
            sql += " update SH_MaterialApplyBuyBill set IsCheck=@Status,CheckDate=getdate(),CheckerID=@UserID,ApproveDate=getdate(),ApproveResult= " + ApproveResult + ",ApproverID=@UserID where ID=@RecordID;";

            // When this parameter is "1", each detail Price becomes CheckPrice, with null becoming
            // 0. Because this statement comes before the split inserts in the same batch, the
            // purchase bills copy the checked prices.
            if (new SystemParamValue().getParamValue("3050201515", "1") == "1") {
                sql += " update SH_MaterialApplyBuyBillDetail set Price=IsNull(CheckPrice,0) where MaterialApplyBuyBillID=@RecordID;";
            }

            // When this parameter is "1", one purchase bill is created per supplier found on the
            // application's detail lines.
            if (new SystemParamValue().getParamValue("30502020", "109") == "1")
            {
                #region 采购单按供应商拆单
                //先判断是否拆单
                sql += " declare @MaterialBuyBillID int ";
                DataTable dt=new DataTable();
                string SearchMainSql="select * from SH_MaterialApplyBuyBill where ID="+id;
                DataSource.Query(SearchMainSql,null,dt);
                
                DataTable dtDetail=new DataTable();
                // Groups the detail lines by PurveyID, summing TotalPrice and Mount and taking the
                // largest Purvey name. For example, supplier A lines of 100 and 50 plus supplier B
                // at 30 give two groups, A with 150 and B with 30, and so two headers.
                string SearchDetailSql = "select sum(TotalPrice) BuyPrice,sum(Mount) BuyCount,PurveyID,max(Purvey) Purvey from SH_MaterialApplyBuyBillDetail where MaterialApplyBuyBillID=" + id + "  group by PurveyID ";
                DataSource.Query(SearchDetailSql, null, dtDetail);
                if (dtDetail != null && dtDetail.Rows.Count > 0)
                {
                    // rowIndex starts at 1 and suffixes each parameter name (@BillNo1, @PurveyID1,
                    // @BillNo2 and so on), so suppliers do not collide in the shared
                    // ParameterList.
                    int rowIndex = 0;
                    foreach (DataRow dtrow in dtDetail.Rows)
                    { 
                        rowIndex++;

                        string BillNo="";
                        // A bill number is generated from the code rule only when store-house bill
                        // numbers are not editable; otherwise the header gets an empty BillNo.
                        if (!WyglClass.StoreHouse.StoreHouseBill.IsStoreHouseBillNoEditable()) {
                            BillNo = COSystemLib.Base.PublicFuction.GetRoleCode(null, "30502050").Replace("&", "");
                        }

                        pl.addParameter("@BillNo" + rowIndex, SqlDbType.NVarChar, 0, BillNo);
                        pl.addParameter("@PurveyID" + rowIndex, SqlDbType.NVarChar, 0, PublicFuction.CNullToStr(dtrow["PurveyID"].ToString()));
                        pl.addParameter("@PurveyName" + rowIndex, SqlDbType.NVarChar, 0, PublicFuction.CNullToStr(dtrow["Purvey"].ToString()));
						
                        // The header copies the department and store house from the application
                        // and the consignee details from SH_StoreHouse through a left join.
                        // BuyPrice and BuyCount are the group sums, BillState is '0', and the
                        // creator comes from the application's CreaterID.
                        sql += " insert into SH_MaterialBuyBill(BillNo,DepartmentID,BuyDate,OperatorID,ContractNumber,ContractFileID,BuyPrice,BuyCount,PurveyID,PurveyName,PurveyUserName,"
			                            +"\tPurveyPhone,PurveyAddress,PurveyFax,BillState,Remark,CreateDateTime,CreateUserID,UpdateDateTime,UpdateUserID,PurveyTerm "
		                                + "  ,StoreHouseID,StoreHouseName,InvoiceName,InvoiceType,MaterialReceiveUserName,MaterialReceiveUserID,MaterialReceiveUserPhone,MaterialReceiveAddress,PaymentWay,DeliveryDate,CompanyAddress,IdentificationNumber,OpeningBank,OpeningBankAccount,CompanyLinkPhone,HaveFollowUp,IsOverProof,OperatorPhone)"
                                        + "select @BillNo" + rowIndex + ",sm.DepartmentID,getdate(),'" + SystemUsers.UserID.ToString() + "',null,null,'" + PublicFuction.CNullToDec(dtrow["BuyPrice"])
                                        + "','" + PublicFuction.CNullToDec(dtrow["BuyCount"]) + "',@PurveyID" + rowIndex + ",@PurveyName" + rowIndex + ",null,null,null,null,'0',null,getdate(),CreaterID,getdate(),CreaterID,0"
                                        + ",sm.StoreHouseID,sm.StoreHouseName,null,null,ss.ConsigneeName,ss.ConsigneeID,ss.LinkPhone,ss.StoreHouseAddress,null,null,null,null,null,null,null,'0',null,null"
                                        + " from SH_MaterialApplyBuyBill sm left join SH_StoreHouse ss on sm.StoreHouseID=ss.ID where sm.ID=@RecordID"
                                        + " set @MaterialBuyBillID=@@IDENTITY";
                        // Copies every detail line whose PurveyID matches this group under the new
                        // header. Price fills both BuyPrice and NoTaxPrice, and TotalPrice fills
                        // both BuyTotalMoney and NoTaxAmount.
                        sql+=" " +
                             "  insert into SH_MaterialBuyBillDetail(MaterialBuyBillID,MaterialApplyBuyBillID,MaterialApplyBuyBillDetailID,MaterialID,BuyPrice,BuyMount,BuyTotalMoney,MaterialDeliveryDate,CreateUserID,UpdateUserID,Remark,TaxRate,NoTaxPrice,NoTaxAmount,PurveyID,PurveyChangeExplain,PriceChangeExplain,Usage,MaterialCategory,BigUnit,UnitExchangeRatio,StockAmount) " +
                             "  select @MaterialBuyBillID,MaterialApplyBuyBillID,ID,MaterialID,Price,Mount,TotalPrice,null,'" + SystemUsers.UserID + "','" + SystemUsers.UserID + "',null,null,Price,TotalPrice,PurveyID,null,null,Usage,MaterialCategory,BigUnit,UnitExchangeRatio,StockAmount from SH_MaterialApplyBuyBillDetail where MaterialApplyBuyBillID=@RecordID and PurveyID=@PurveyID" + rowIndex;
                    }
                }
                #endregion
         
            }
                
            
            
            // @Status and @RecordID are added after the loop but are used by statements placed
            // both before and inside it; they only have to be present before Execute.
            pl.addParameter("@Status", SqlDbType.Int, 0, Status);
            pl.addParameter("@RecordID", SqlDbType.BigInt, 0, id);
            return COSystemLib.DataSource.Execute(sql, pl);
        }
        /// <summary>
        /// Resolves the RecordID through the form table in the database named by system parameter
        /// "100801"/"2", then applies the reset that matches TypeName.
        /// </summary>
        private ReturnCode UpdateRecord(int TaskID, string TypeName)
        {
            SystemParamValue ParamValue = new SystemParamValue(); //采购模块 的 库名定义 
            string BPMDBSettingString = ParamValue.getParamValue("100801", "2"); //防止采购模块采用自定义数据库名

            string sql = "";
            sql += " declare @RecordID bigint ";
            // If no form row matches, @RecordID stays NULL and the following update matches no
            // bill, yet Execute can still report success.
            sql += " select @RecordID=RecordID from " + BPMDBSettingString + "..BPM_标准_物料申购审核 a where a.TaskID=" + TaskID + " ";
            // Only "Reject", "Delete" and "RecedeRestart" add an update. Any other TypeName runs
            // just the lookup.
            if (TypeName == "Reject")
            {
                sql += " declare @UserID bigint";
                sql += "  select @UserID=" + SystemUsers.UserID + " ";
                sql += " update SH_MaterialApplyBuyBill set IsCheck='1',CheckDate=getdate(),ApproveResult='0',ApproveDate=getdate(),ApproverID=@UserID,CheckerID=@UserID where ID=@RecordID ";
            }
            if (TypeName == "Delete") sql += " update SH_MaterialApplyBuyBill set TaskID='0',IsCheck='0',CheckDate=null,ApproveResult='100',ApproveDate=null,ApproverID=null,CheckerID=null where ID=@RecordID";
            if (TypeName == "RecedeRestart") sql += " update SH_MaterialApplyBuyBill set IsCheck='0' where ID=@RecordID";
            ParameterList pl = new ParameterList();
            // The parameter list is empty because TaskID and the user ID are written straight into
            // the SQL text.
            return COSystemLib.DataSource.Execute(sql, pl);
        }
        /// <summary>
        /// Sends the agile Fin_ForeignBudget_UnFrozen request with the task's current State when
        /// IsAgileCostControl is on. It returns "" when the feature is off or the service returns
        /// nothing, and otherwise the service's text.
        /// </summary>
        public string AgileWorkFlowAction()
        {
            if (IsAgileCostControl)
            {
                // Reads Rows[0], so a task without a form row makes this throw instead of
                // returning a message.
                DataTable dtProcessData = getProcessData(TaskID.ToString());
                Hashtable Parameter = new Hashtable();
                Parameter.Add("TaskID", TaskID);
                Parameter.Add("State", PublicFuction.CNullToStr(dtProcessData.Rows[0]["State"]));
                string Result = new AgileCostControl().sendRequest("Fin_ForeignBudget_UnFrozen", Parameter);
                if (!string.IsNullOrEmpty(Result))
                {
                    return Result;
                }
            }
            return "";
        }
        /// <summary>
        /// 敏捷冻结解冻参数
        /// </summary>
        /// <param name="taskID"></param>
        private DataTable getProcessData(string taskID)
        {
            SystemParamValue ParamValue = new SystemParamValue(); //采购模块 的 库名定义 
            //防止采购模块采用自定义数据库名

            string sql = "SELECT Number,REPLACE(备注,'\\', '，') as Remarks,合计金额 as Money,RTRIM(LTRIM(c.State)) as State,b.BudgetPlanID,b.BudgetPlanName,b.BudgetItemCode,b.BudgetItemName,a.采购级别 FROM " + BPMDBSetting.DBName + @"..BPM_标准_物料申购审核 a 
                            LEFT JOIN SH_MaterialApplyBuyBill b ON a.RecordID = b.ID
                            LEFT JOIN " + BPMDBSetting.DBName + @"..BPMInstTasks c ON a.TaskID=c.TaskID
                            WHERE   a.TaskID=" + base.TaskID + " ";
            ParameterList param = new ParameterList();
            DataTable dt = new DataTable();
            DataSource.Query(sql, param, dt);
            return dt;
        }
        //费控取值SQL
        private DataTable getProcessData2(string TaskID)
        {
            SystemParamValue ParamValue = new SystemParamValue(); //采购模块 的 库名定义 
            //防止采购模块采用自定义数据库名

            string sql = @"SELECT Number,b.ApplyBuyDate,RTRIM(LTRIM(c.State)) as State,b.BudgetPlanID,b.BudgetPlanName,d.BudgetCode,d.BudgetName,SUM(ISNULL(d.TotalPrice,0)) BudgetPrice  FROM
                         " + BPMDBSetting.DBName + @"..BPM_标准_物料申购审核 a 
                         LEFT JOIN SH_MaterialApplyBuyBill b ON a.RecordID = b.ID
                         LEFT JOIN " + BPMDBSetting.DBName + @"..BPMInstTasks c ON a.TaskID=c.TaskID
                         LEFT JOIN SH_MaterialApplyBuyBillDetail d ON a.RecordID = d.MaterialApplyBuyBillID
                         WHERE   a.TaskID=@TaskID AND d.BudgetCode IS NOT NULL AND b.BudgetPlanID IS NOT NULL AND d.BudgetCode !='' AND b.BudgetPlanID !=''" + "\r\n                         GROUP BY Number,c.State,b.BudgetPlanID,b.BudgetPlanName,d.BudgetCode,d.BudgetName,b.ApplyBuyDate";
            ParameterList pl = new ParameterList();
            // CNullToInt turns the string TaskID into the integer parameter.
            pl.addParameter("@TaskID", SqlDbType.Int, 0, PublicFuction.CNullToInt(TaskID));
            DataTable dt = new DataTable();
            DataSource.Query(sql, pl, dt);
            return dt;
        }
        /// <summary>
        /// Runs the BPM_Budget_ApplyBuyBill_ExpenseReport procedure. DoCustomBusiness passes action
        /// 0; the rollback callbacks pass 1.
        /// </summary>
        public void ApplyBuyBillExpenseReport(string TaskID, int Action)
        {
            try
            {
                DataTable dtProcessData = getProcessData(TaskID);
                if (dtProcessData != null && dtProcessData.Rows.Count > 0)
                {
                    // Bills whose 采购级别 is "固定资产申购" or "商务车申购" skip the procedure entirely.
                    if (PublicFuction.CNullToStr(dtProcessData.Rows[0]["采购级别"]) == "固定资产申购" || PublicFuction.CNullToStr(dtProcessData.Rows[0]["采购级别"]) == "商务车申购")
                    {
                        return;
                    }
                }
                DataTable dt = new DataTable();
                ParameterList paralist = new ParameterList();
                paralist.addParameter("@task_id", SqlDbType.Int, 0, COSystemLib.Base.PublicFuction.CNullToInt(TaskID));
                paralist.addParameter("@action", SqlDbType.Int, 0, Action);
                // The session UserID is used when present, otherwise "1". HttpContext.Current must
                // exist, or the resulting exception ends up in the catch below.
                paralist.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1");
                DataSource.RunProc("BPM_Budget_ApplyBuyBill_ExpenseReport", paralist, dt);
            }
            catch (Exception ex)
            {
                string msg = string.Format("物料申购报销冻结TaskID={0} 失败," + ex.Message, TaskID);
                AddLog(msg);
            }
        }
        //费控调用
        ///<summary>
        ///类：费控调用json
        /// </summary>
        private ReturnJson GetV9Data(string NWCode, string TaskID)
        {
            ReturnJson myreturn = new ReturnJson();

            DataTable dtProcessData = getProcessData2(TaskID.ToString());
            int count = dtProcessData.Rows.Count;
            int j = 0;
            // With no budgeted rows there is nothing to freeze or release, so success is reported
            // without a request.
            if (count == 0)
            {
                myreturn.NWRespCode = "0000";
                return myreturn;
            }
            StringBuilder sbdata = new StringBuilder();//请求数据整合

            // NWGUID is the milliseconds between local time and 1970-01-01 for each request.
            TimeSpan timestamp = (DateTime.Now - new DateTime(1970, 1, 1, 0, 0, 0, 0)); //时间戳

            sbdata.Append("[{");
            sbdata.Append("'Request':{");
            sbdata.Append("'Head': {");
            sbdata.Append("'NWVersion': '01',");
            sbdata.Append("'NWCode': '" + NWCode + "',");
            sbdata.Append("'NWGUID': '" + Convert.ToInt64(timestamp.TotalMilliseconds).ToString() + "',");
            sbdata.Append("'NWExID': '01'");
            sbdata.Append("},");
            sbdata.Append("'Data': {");
            sbdata.Append("'TaskID': '" + TaskID + "',");

            // A freeze adds the bill number and ApplyBuyDate as yyyy-MM-dd from the first row; a
            // release adds the task State instead.
            if (NWCode == "Fin_ForeignBudget_Frozen")
            {
                sbdata.Append("'Num': '" + PublicFuction.CNullToStr(dtProcessData.Rows[0]["Number"]) + "',");
                sbdata.Append("'loanDate': '" + Convert.ToDateTime(dtProcessData.Rows[0]["ApplyBuyDate"]).ToString("yyyy-MM-dd") + "',");
            }
            else if (NWCode == "Fin_ForeignBudget_UnFrozen")
            {
                sbdata.Append("'State': '" + PublicFuction.CNullToStr(dtProcessData.Rows[0]["State"]) + "',");
            }
            sbdata.Append("'Detail': [");
            // Only a freeze lists budget lines; a release sends an empty Detail array.
            if (NWCode == "Fin_ForeignBudget_Frozen")
            {
                foreach (DataRow dr in dtProcessData.Rows)
                {
                    j = j + 1;
                    sbdata.Append("{");
                    // PlanID and Money are written unquoted as numbers, while ItemName is
                    // URL-encoded inside quotes.
                    sbdata.Append("'PlanID': " + dr["BudgetPlanID"].ToString() + ",");
                    sbdata.Append("'ItemCode': '" + dr["BudgetCode"].ToString() + "',");
                    sbdata.Append("'ItemName': '" + System.Web.HttpUtility.UrlEncode(dr["BudgetName"].ToString()) + "',");
                    sbdata.Append("'Money': " + dr["BudgetPrice"].ToString());
                    // j counts the emitted rows so the last object gets no trailing comma; with
                    // two rows the output is "{...},{...}".
                    if (j == count)
                    {
                        sbdata.Append("}");
                    }
                    else
                    {
                        sbdata.Append("},");
                    }
                }
            }
            sbdata.Append("]");
            sbdata.Append("}");
            sbdata.Append("}");
            sbdata.Append("}]");
            // The service address is a system-parameter base URL followed by
            // /ns-face-finance/service.
            String URL = new SystemParamValue().getParamValue("9010050005", "1");
            string url = URL + "/ns-face-finance/service";
            string responsedata = new DoHttpPost().PostHttp(url, sbdata.ToString(), "application/json;charset=utf-8");
            // Every request and response is logged, whatever the outcome.
            AddLog("冻结解冻触发，请求地址" + url + ",报文：" + sbdata.ToString() + "；返回结果：" + responsedata);
            try
            {
                // The response must be a JSON array. The codes are read from the first element's
                // Response.Data.
                JArray semicolumn = JArray.Parse(responsedata);
                if (semicolumn.Count > 0)
                {
                    JObject full = JObject.Parse(semicolumn[0].ToString());
                    myreturn.NWRespCode = full["Response"]["Data"]["NWRespCode"].ToString();
                    myreturn.NWErrMsg = full["Response"]["Data"]["NWErrMsg"].ToString();
                }
                else
                {
                    // An empty array becomes code "-1000", with the raw response as the message.
                    myreturn.NWRespCode = "-1000";
                    myreturn.NWErrMsg = responsedata.ToString();
                }
            }
            catch (Exception ex)
            {
                myreturn.NWRespCode = "-1000";
                myreturn.NWErrMsg = ex.Message + ":" + responsedata.ToString();
            }
            return myreturn;
        }

        //类：物料申购费控冻结解冻调用返回码
        public class ReturnJson
        {
            private string _NWErrMsg;
            private string _NWRespCode;
            public string NWErrMsg
            {
                get { return _NWErrMsg; }
                set { _NWErrMsg = value; }
            }
            public string NWRespCode
            {
                get { return _NWRespCode; }
                set { _NWRespCode = value; }
            }
        }
    }
}
