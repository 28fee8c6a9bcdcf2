/*
 * Ties a BPM workflow task to one or more stock-in bills (SH_StoreHouseBill rows) and moves their
 * IsPay flag as the task is started, approved, sent back, rejected or deleted. At the start step
 * it reads bill IDs from the form XML and refuses if any bill already belongs to another task;
 * otherwise it stamps the bills with this TaskID. Every later callback finds the bills again
 * through GetBillID, which selects by that TaskID. Approval first runs Settlement, which posts
 * unsettled detail lines to a remote finance service and marks the lines that succeed as settled;
 * only if it reports no error is IsPay set to 1. Bill ID lists always pass through ToIdList before
 * being spliced into SQL text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;
using COSystemLib.Ado;
using System.Data;
using COSystemLib;
using Newtonsoft.Json.Linq;
using System.Web;
namespace PrideNex.Process
{
    /// <summary>
    /// Overrides the CustomBPMHandler callbacks. The string callbacks return an empty string to let
    /// the workflow continue, or a message that is handed back to it; BeforeDelete answers with a
    /// bool.
    /// </summary>
    public class MaterialBuyPay : CustomBPMHandler
    {
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, System.Xml.XmlDocument doc, string isSaved)
        {
            try
            {
                // A step with a non-empty StepID that is submitted with IsFinished "1" gets the
                // same settle-and-mark-paid check as Approved. This block and the start-step block
                // below are independent, so a finished start step can run both.
                if (StepID != "" && IsFinished == "1")//提交任务
                {
                    //审核通过
                    ReturnCode returnCode = new ReturnCode();
                    // GetBillID only finds bills already stamped with this TaskID, so an empty
                    // result means nothing is bound and the step is blocked with this message.
                    string billID = GetBillID();
                    if (string.IsNullOrEmpty(billID))
                    {
                        return "找不到对应的入库单！";
                    }
                    var rs = CheckPass(billID);
                    if (rs.Code < 0)
                    {
                        return rs.Summary;
                    }
                }
                // Runs at the start step (empty StepID or a step named 开始), and only while taskID
                // is not -1. This is where bills get bound to the task, which every later callback
                // relies on.
                if ((StepID == "" || base.StepName == "开始") && taskID != -1)
                {
                    // The bill IDs come as a comma-separated string in the form data; a missing
                    // node or an empty value returns a blocking message instead of binding.
                    XmlNode xnode3 = doc.SelectSingleNode("XForm/FormData/BPM_MaterialBuyPay/BillIds");
                    if (xnode3 != null)
                    {
                        string BillID = xnode3.InnerText;
                        if (!string.IsNullOrEmpty(BillID))
                        {
                            // The batch yields one single-cell row. With no matching bill it gives
                            // a not-found message. If any listed bill already has a positive
                            // TaskID other than this one, it gives an already-in-approval message.
                            // Otherwise it stamps all listed bills with @TaskID and gives an empty
                            // string. Resubmitting the same task passes, because a TaskID equal to
                            // @TaskID is excluded from the conflict test.
                            string sql = @"IF EXISTS(SELECT 1 FROM SH_StoreHouseBill WITH(NOLOCK) WHERE ID in(@BillNo))
                                    BEGIN
	                                    IF EXISTS(SELECT 1 FROM SH_StoreHouseBill WITH(NOLOCK) WHERE ID in(@BillNo)  AND (TaskID>0 AND TaskID!=@TaskID))
	                                    BEGIN
                                            SELECT '存在入库单已发起流程审批'
	                                    END
	                                    ELSE 
	                                    BEGIN
		                                    UPDATE SH_StoreHouseBill SET TaskID=@TaskID WHERE ID in(@BillNo)
		                                    SELECT ''
	                                    END
                                    END
                                    ELSE
                                    BEGIN
	                                    SELECT '未查询到对应入库单，无法发起流程'
                                    END";
                            DataTable dt = new DataTable();
                            ParameterList pl = new ParameterList();
                            // The Replace below removes every @BillNo placeholder from the SQL
                            // text, so only @TaskID is actually referenced; IN needs the IDs as
                            // separate literal items, not one string.
                            pl.addParameter("@BillNo", SqlDbType.VarChar, 100, BillID);
                            pl.addParameter("@TaskID", SqlDbType.BigInt, 0, TaskID);
                            string billIdList = ToIdList(BillID);
                            // Example: " 12,abc, 15" becomes "12,15" and all three placeholders
                            // turn into it. If nothing numeric remains, NULL is used instead, so
                            // IN(NULL) matches no row and the batch returns the not-found message.
                            sql = sql.Replace("@BillNo", billIdList.Length > 0 ? billIdList : "NULL");
                            DataSource.Query(sql, pl, dt);
                            if (dt != null && dt.Rows.Count > 0)
                            {
                                // A non-empty first cell is a blocking message returned to the
                                // workflow; an empty one means the bills were bound.
                                String msg = PublicFuction.CNullToStr(dt.Rows[0][0]);
                                if (msg.Length > 0)
                                {
                                    return msg;
                                }
                            }
                        }
                        else
                        {
                            return "入库单信息获取失败！";
                        }

                    }
                    else
                    {
                        return "流程xml入库单信息获取失败！";
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is rethrown as NSBPMException carrying only the original message
                // text.
                throw new NSBPMException(ex.Message);
            }
            return string.Empty;
        }
        /// <summary>
        /// 审核通过
        /// </summary>
        /// <returns></returns>
        public override string Approved()
        {
            try
            {
                //审核通过
                ReturnCode returnCode = new ReturnCode();
                // Same sequence as the submit branch of DoCustomBusiness: find the bound bills,
                // then let CheckPass settle them and set IsPay to 1. A negative Code turns its
                // Summary into the returned message.
                string billID = GetBillID();
                if (string.IsNullOrEmpty(billID))
                {
                    return "找不到对应的入库单！";
                }
                var rs = CheckPass(billID);
                if (rs.Code < 0)
                {
                    return rs.Summary;
                }
            }
            catch (Exception ex)
            {
                throw new NSBPMException(ex.Message);
            }
            return "";
        }
        /// <summary>
        /// 驳回
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string RecedeRestart(bool fromBPM)
        {
            try
            {
                ReturnCode returnCode = new ReturnCode();
                string billID = GetBillID();
                if (string.IsNullOrEmpty(billID))
                {
                    return "找不到对应的入库单！";
                }
                // CheckReturn puts IsPay back to 0 and stamps the update user and time; if it
                // reports a negative Code, its Summary is returned to the workflow.
                var rs = CheckReturn(billID);
                if (rs.Code < 0)
                {
                    return rs.Summary;
                }
            }
            catch (Exception ex)
            {
                throw new NSBPMException(ex.Message);
            }
            return "";
        }
        /// <summary>
        /// 打回流程发起人
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string PickBackRestart(bool fromBPM)
        {
            try
            {
                ReturnCode returnCode = new ReturnCode();
                string billID = GetBillID();
                if (string.IsNullOrEmpty(billID))
                {
                    return "找不到对应的入库单！";
                }
                // Unlike RecedeRestart, the result of CheckReturn is not inspected here, so this
                // callback returns an empty string whatever the update did.
                var rs = CheckReturn(billID);
            }
            catch (Exception ex)
            {
                throw new NSBPMException(ex.Message);
            }
            return "";
        }

        /// <summary>
        /// 审核不通过
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string Reject(bool fromBPM)
        {

            try
            {
                //审核不通过
                ReturnCode returnCode = new ReturnCode();
                string billID = GetBillID();
                // The ReturnCode from CheckRefuse is not read, so this callback returns an empty
                // string whether or not the update succeeded.
                var rs = CheckRefuse(billID);
            }
            catch (Exception ex)
            {
                throw new NSBPMException(ex.Message);
            }
            return "";
        }
        /// <summary>
        /// 删除流程之前获取入库单id
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override bool BeforeDelete(bool fromBPM)
        {
            // Deletion is allowed only if at least one bound bill has IsPay 0 or 2. If every bound
            // bill has IsPay 1, the query yields 0 and the delete is refused. With no bound bills,
            // ToIdList gives "", NULL is used, EXISTS is false, and the result is also 0.
            string billID = GetBillID();
            string sql = @"IF EXISTS(SELECT 1 FROM SH_StoreHouseBill WITH(NOLOCK) WHERE ID in (@ids) AND IsPay in (0,2))
	                                BEGIN
		                                SELECT 1
	                                END
	                                ELSE
	                                BEGIN
		                                SELECT 0
	                                END";
            ParameterList pl = new ParameterList();
            pl.addParameter("@ids", SqlDbType.VarChar, 200, billID);
            string idList = ToIdList(billID);
            sql = sql.Replace("@ids", idList.Length > 0 ? idList : "NULL");
            DataTable dt = new DataTable();
            DataSource.Query(sql, pl, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                // Only an explicit 0 in the single cell blocks the delete; an empty result set
                // falls through to true.
                if (PublicFuction.CNullToInt(dt.Rows[0][0]) == 0)
                {
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// 删除流程还原物料出库状态，和标记下一个流程状态
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {
            try
            {
                ReturnCode returnCode = new ReturnCode();
                string billID = GetBillID();
                // Clears both IsPay and TaskID, so the bills no longer match GetBillID for this
                // task and can be bound to a new task at its start step.
                string sql = string.Format(@"UPDATE SH_StoreHouseBill SET IsPay=0,TaskID=0 WHERE ID in ({0})", ToIdList(billID));
                DataTable dt = new DataTable();
                DataSource.Execute(sql);
            }
            catch (Exception ex)
            {
                throw new NSBPMException(ex.Message);
            }
            return "";
        }

        #region 自定义方法
        /// <summary>
        /// 获取入库单id
        /// </summary>
        /// <returns></returns>
        private string GetBillID()
        {
            string billID = "";
            // Collects every bill whose TaskID equals this task's TaskID. For example, rows 7 and
            // 9 give "7,9"; no rows give an empty string, which callers treat as no bound bills.
            string wherelsql = string.Format(@"SELECT ID FROM SH_StoreHouseBill WITH(NOLOCK) WHERE TaskID={0}", TaskID);
            DataTable data = new DataTable();
            DataSource.Query(wherelsql, null, data);
            foreach (DataRow row in data.Rows)
            {
                billID += PublicFuction.CNullToInt64(row["ID"]) + ",";
            }
            if (billID.Length > 0)
            {
                // Drops the trailing comma left by the loop, e.g. "7,9," becomes "7,9".
                billID = billID.Substring(0, billID.Length - 1);
            }
            return billID;
        }

        /// <summary>
        /// 将逗号分隔的id整理为只含数字的列表
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        private static string ToIdList(string ids)
        {
            // Builds a numeric-only list for splicing into IN (...). Parts that do not parse as
            // long are dropped, including the empty parts from ",,". A null input is treated as
            // empty.
            List<string> list = new List<string>();
            foreach (string part in (ids ?? "").Split(','))
            {
                long id;
                if (long.TryParse(part.Trim(), out id))
                {
                    // Re-serialising the parsed value normalises the text, e.g. " 007" becomes "7"
                    // and "+5" becomes "5".
                    list.Add(id.ToString());
                }
            }
            return string.Join(",", list);
        }

        /// <summary>
        /// 通过
        /// </summary>
        /// <param name="ID"></param>
        public ReturnCode CheckPass(string ID)
        {
            ReturnCode returnCode = new ReturnCode();
            try
            {
                //决算
                string settleMsg = Settlement(ID);
                // Any error text from Settlement aborts with Code -100 before IsPay changes.
                // Detail lines that did settle during that call stay marked settled, and the
                // bill-level settlement flags are already updated.
                if (!string.IsNullOrEmpty(settleMsg))
                {
                    returnCode.Code = -100;
                    returnCode.Summary = settleMsg;
                    return returnCode;
                }

                ParameterList pl = new ParameterList();
                // @ID is registered but never referenced; the UPDATE uses the ToIdList literal
                // list, and only @UserID is bound.
                pl.addParameter("@ID", SqlDbType.VarChar, 200, ID);
                pl.addParameter("@UserID", SqlDbType.BigInt, 500, SystemUsers.UserID);
                string sql = String.Format(@"UPDATE SH_StoreHouseBill set IsPay=1,CheckDate=GETDATE(),CheckUserID=@UserID where ID in({0})", ToIdList(ID));
                // The single UPDATE is wrapped in an explicit transaction inside the SQL text
                // itself.
                sql = @"BEGIN TRANSACTION 
" + sql + @" 
COMMIT TRANSACTION";
                returnCode = DataSource.Execute(sql, pl);
            }
            catch (Exception ex)
            {
                // Exceptions are turned into Code -100 with the message instead of propagating, so
                // callers see them only through their rs.Code check.
                returnCode.Code = -100;
                returnCode.Summary = ex.Message;
            }
            return returnCode;
        }
        /// <summary>
        /// 审核不通过
        /// </summary>
        /// <param name="ids"></param>
        public ReturnCode CheckRefuse(string ids)
        {
            ReturnCode returnCode = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@UserID", SqlDbType.BigInt, 500, SystemUsers.UserID);
                // Puts IsPay back to 0 and stamps CheckDate and CheckUserID, the same audit
                // columns CheckPass writes when it approves.
                string sql = String.Format(@"UPDATE SH_StoreHouseBill SET IsPay=0,CheckDate=GETDATE(),CheckUserID=@UserID WHERE ID in({0})", ToIdList(ids));
                sql = @"BEGIN TRANSACTION 
" + sql + @" 
COMMIT TRANSACTION";
                returnCode = DataSource.Execute(sql, pl);
            }
            catch (Exception ex)
            {
                returnCode.Code = -100;
                returnCode.Summary = ex.Message;
            }
            return returnCode;
        }
        /// <summary>
        /// Puts IsPay back to 0 but records the change in UpdateDate and UpdateUserID, leaving
        /// CheckDate and CheckUserID as they were. Unlike CheckPass and CheckRefuse, it adds no
        /// explicit transaction.
        /// </summary>
        public ReturnCode CheckReturn(string ids)
        {
            ReturnCode returnCode = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();

                pl.addParameter("@UserID", SqlDbType.BigInt, 500, SystemUsers.UserID);
                string sql = String.Format(@"UPDATE SH_StoreHouseBill SET IsPay=0,UpdateDate=GETDATE(),UpdateUserID=@UserID WHERE ID in({0})", ToIdList(ids));
                returnCode = DataSource.Execute(sql, pl);
            }
            catch (Exception ex)
            {
                returnCode.Code = -100;
                returnCode.Summary = ex.Message;
            }
            return returnCode;
        }
        /// <summary>
        /// 入库单结算，并修改标记为已结算
        /// </summary>
        /// <param name="BillID"></param>
        /// <returns></returns>
        public string Settlement(string BillID)
        {
            // Collects one message for each request task whose posting fails. An empty return
            // means every posted group succeeded or was skipped.
            String ErrMsg = "";
            //决算成功的物料详情id，用于标记是否结算
            string OutDetailIDs = "";
            //领用物料单
            string sql = $@"SELECT e.TaskID,e.BudgetPlanID,d.BudgetCode,d.BudgetName,d.BudgetPrice,a.Balance,a.Balance,a.ID AS DetailId,g.Id,g.BillNo
                FROM SH_StoreHouseBillDetail a WITH(NOLOCK)						--物料入库单		（Balance）
                LEFT JOIN SH_StoreHouseBill_BuyDetail b WITH(NOLOCK) ON a.id = b.StoreHouseBillDetailID						
                LEFT JOIN SH_MaterialBuyBillDetail c WITH(NOLOCK) ON b.MaterialBuyDetailID = c.id
                LEFT JOIN SH_MaterialApplyBuyBillDetail d WITH(NOLOCK) ON c.MaterialApplyBuyBillDetailID = d.id				--物料申购详情		（BudgetCode，BudgetPrice，BudgetName）
                LEFT JOIN SH_MaterialApplyBuyBill e WITH(NOLOCK) ON c.MaterialApplyBuyBillID = e.id							--物料入库单		（BudgetPlanID）	
                LEFT JOIN SH_StoreHouseBill g WITH(NOLOCK) ON a.StoreHouseBillID = g.id
                WHERE a.StoreHouseBillID IN ({ToIdList(BillID)}) AND g.IsCheck = 1 AND a.IsSettlement =0 AND d.BudgetCode IS NOT NULL AND d.BudgetCode!=''                     --已审核  未结算
                ORDER BY e.TaskID";
            // The query keeps only detail lines of the given bills whose bill has IsCheck = 1,
            // whose line has IsSettlement = 0, and whose request detail has a non-empty
            // BudgetCode. Its TaskID column comes from the purchase request bill reached through
            // the buy-detail joins, not from this workflow's task.
            ParameterList pl = new ParameterList();
            DataTable dt = new DataTable();
            DataSource.Query(sql, pl, dt);
            NSList<DataLists> list = new NSList<DataLists>(dt);
            //针对领用单去重
            var requisitionBills = list.Select(q => new { q.TaskID, q.BillNo }).Distinct();
            //时间戳
            var timeStamp = (DateTime.Now - new DateTime(1970, 1, 1, 0, 0, 0, 0));
            // Each distinct (TaskID, BillNo) pair becomes one request. Rows with a blank TaskID,
            // for example when the LEFT JOINs found no request bill, are skipped and their lines
            // stay unsettled.
            foreach (var item in requisitionBills)
            {
                if (string.IsNullOrWhiteSpace(item.TaskID))
                {
                    continue;
                }
                else
                {
                    //物料详情
                    var dto = list.Where(q => q.TaskID == item.TaskID);
                    //组装数据
                    var sbJson = new System.Text.StringBuilder();
                    // The body is assembled by hand as text, with single-quoted keys and string
                    // values, and is posted exactly as built.
                    sbJson.Append("[{");
                    sbJson.Append("'Request':{");
                    sbJson.Append("'Head': {");
                    sbJson.Append("'NWVersion': '01',");
                    sbJson.Append("'NWCode': 'Fin_ForeignBudget_Reimburse',");
                    // NWGUID is the number of milliseconds from 1970-01-01 to the local
                    // DateTime.Now. It is computed once before the loop, so every request in one
                    // Settlement call carries the same value.
                    sbJson.Append("'NWGUID': '" + Convert.ToInt64(timeStamp.TotalMilliseconds).ToString() + "',");
                    sbJson.Append("'NWExID': '01'");
                    sbJson.Append("},");
                    sbJson.Append("'Data': {");
                    sbJson.Append("'LoanTaskID': '" + item.TaskID + "',");
                    sbJson.Append("'Num': '" + item.BillNo + "',");
                    sbJson.Append("'Detail': [");
                    var count = dto.Count();
                    var index = 0;
                    string tempDetail = "";
                    // Writes one Detail object per line. index == count decides the separator:
                    // with 3 lines, the first two close with "}," and the last with "}", so no
                    // trailing comma is left.
                    foreach (var detail in dto)
                    {
                        // Gathers this group's detail IDs; they join OutDetailIDs only if the
                        // service answers "0000".
                        tempDetail += detail.DetailId + ",";
                        index++;
                        sbJson.Append("{");
                        sbJson.Append("'PlanID': " + detail.BudgetPlanID + ",");
                        sbJson.Append("'ItemCode': '" + detail.BudgetCode + "',");
                        // BudgetName is URL-encoded before it goes into the hand-built text, e.g.
                        // a space becomes "+". PlanID and Money are written unquoted.
                        sbJson.Append("'ItemName': '" + HttpUtility.UrlEncode(detail.BudgetName) + "',");
                        sbJson.Append("'Money': " + detail.Balance);
                        if (index == count)
                        {
                            sbJson.Append("}");
                        }
                        else
                        {
                            sbJson.Append("},");
                        }
                    }
                    sbJson.Append("]");
                    sbJson.Append("}");
                    sbJson.Append("}");
                    sbJson.Append("}]");
                    // The service base address is read from a system parameter, and the fixed path
                    // is appended to it.
                    string httpurl = $"{new SystemParamValue().getParamValue("9010050005", "1")}/ns-face-finance/service";
                    var html = new DoHttpPost().PostHttp(httpurl, sbJson.ToString(), "application/json;charset=utf-8");
                    // The full address, request body and raw response are logged before the
                    // response is parsed.
                    new SystemOperationLog().add("入库决算请求地址：" + httpurl + ",报文参数：" + sbJson.ToString() + ",返回值：" + html.ToString());
                    // The response must be a JSON array. An empty array skips the group without an
                    // error message and without marking its lines as settled.
                    JArray jsoInfo = JArray.Parse(html);
                    if (jsoInfo.Count < 1)
                    {
                        continue;
                    }
                    JObject jObject = JObject.Parse(jsoInfo[0].ToString());
                    // Reads Response.Data.NWRespCode and NWErrMsg from the first array element.
                    // Any code other than "0000" appends a message with the task, the code and the
                    // error text.
                    string code = jObject["Response"]["Data"]["NWRespCode"].ToString();
                    string msg = jObject["Response"]["Data"]["NWErrMsg"].ToString();
                    if (code != "0000")
                    {
                        ErrMsg += $"【{item.TaskID}】决算预算执行出错，错误码，【{code}】，错误信息{msg}；";
                    }
                    else
                    {
                        OutDetailIDs += tempDetail;
                    }
                }
            }
            //将成功的物料详情id，标记为已结算
            if (OutDetailIDs != "")
            {
                // Strips the trailing comma, e.g. "11,12," becomes "11,12". Because these IDs come
                // from long values, the list is numeric.
                OutDetailIDs = OutDetailIDs.Substring(0, OutDetailIDs.Length - 1);
                string sqlout = $@"update SH_StoreHouseBillDetail set IsSettlement=1 WHERE ID in ({OutDetailIDs}) ";
                DataSource.Execute(sqlout);
            }
            //同步更新领用单的结算状态(0:未结算,1:部分结算，2已结算),要放在下面的sql中
            var sbSql = $@"UPDATE s SET s.IsSettlement = CASE WHEN s.sumCount=s.outCount THEN 2 WHEN (s.sumCount!=s.outCount AND s.outCount!=0) THEN 1 ELSE  0 end  FROM (
            SELECT (SELECT COUNT(0) FROM SH_StoreHouseBillDetail  WITH(NOLOCK) where a.id=StoreHouseBillID) sumCount,
            (SELECT COUNT(0) FROM SH_StoreHouseBillDetail  WITH(NOLOCK) where a.id=StoreHouseBillID AND IsSettlement=1) outCount,
            * from SH_StoreHouseBill a WITH(NOLOCK) WHERE id IN ({ToIdList(BillID)})
            ) s";
            // Recomputes every given bill's IsSettlement from its line counts: all lines settled
            // gives 2, some gives 1, none gives 0. For example, 3 of 4 lines settled gives 1. This
            // runs even when nothing was posted, so the bill flags always follow the current line
            // state.
            DataSource.Execute(sbSql);

            // CheckPass treats any non-empty return as failure and leaves IsPay unchanged.
            return ErrMsg;
        }


        /// <summary>
        /// Holds one row of the settlement query, loaded through NSList. TaskID and BillNo define
        /// the request groups, BudgetPlanID, BudgetCode, BudgetName and Balance fill each Detail
        /// entry, and DetailId is the stock-in detail line that gets marked as settled.
        /// </summary>
        public class DataLists : NSEntityBase
        {
            /// <summary>
            /// 工作流程id
            /// </summary>
            private string _TaskID;
            /// <summary>
            /// 工作流程id
            /// </summary>
            public string TaskID
            {
                get
                {
                    return _TaskID;
                }
                set
                {
                    _TaskID = value;
                }
            }
            /// <summary>
            /// 单据编号
            /// </summary>
            private string _BillNo;
            /// <summary>
            /// 单据编号
            /// </summary>
            public string BillNo
            {
                get
                {
                    return _BillNo;
                }
                set
                {
                    _BillNo = value;
                }
            }

            /// <summary>
            /// 预算计划
            /// </summary>
            private string _BudgetPlanID;
            /// <summary>
            /// 预算计划
            /// </summary>
            public string BudgetPlanID
            {
                get
                {
                    return _BudgetPlanID;
                }
                set
                {
                    _BudgetPlanID = value;
                }
            }
            /// <summary>
            /// 预算科目编码
            /// </summary>
            private string _BudgetCode;
            /// <summary>
            /// 预算科目编码
            /// </summary>
            public string BudgetCode
            {
                get
                {
                    return _BudgetCode;
                }
                set
                {
                    _BudgetCode = value;
                }
            }
            /// <summary>
            /// 预算名称
            /// </summary>
            private string _BudgetName;
            /// <summary>
            /// 预算名称
            /// </summary>
            public string BudgetName
            {
                get
                {
                    return _BudgetName;
                }
                set
                {
                    _BudgetName = value;
                }
            }
            /// <summary>
            /// 物料价格
            /// </summary>
            private decimal _BudgetPrice;
            /// <summary>
            /// 物料价格
            /// </summary>
            public decimal BudgetPrice
            {
                get
                {
                    return _BudgetPrice;
                }
                set
                {
                    _BudgetPrice = value;
                }
            }
            /// <summary>
            /// 决算执行金额
            /// </summary>
            private decimal _Balance;
            /// <summary>
            /// 决算执行金额
            /// </summary>
            public decimal Balance
            {
                get
                {
                    return _Balance;
                }
                set
                {
                    _Balance = value;
                }
            }
            /// <summary>
            /// 物料详情id
            /// </summary>
            private long _DetailId;
            /// <summary>
            /// 物料详情id
            /// </summary>
            public long DetailId
            {
                get
                {
                    return _DetailId;
                }
                set
                {
                    _DetailId = value;
                }
            }
            /// <summary>
            /// 入库单id
            /// </summary>
            private long _Id;
            /// <summary>
            /// 入库单id
            /// </summary>
            public long Id
            {
                get
                {
                    return _Id;
                }
                set
                {
                    _Id = value;
                }
            }
        }
        #endregion
    }
}
