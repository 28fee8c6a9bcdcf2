/*
 * Ties an asset transfer (allocation) bill in SH_AssetsAllocation to a workflow instance and moves
 * its approval status with the workflow. At the start step, the transfer number is read from the
 * form XML and the bill is claimed by setting CheckStatus to 1 and ProcInstID to the task ID.
 * Later hooks locate the bill through GetBillID, which looks up ProcInstID, and call CheckPass,
 * CheckReturn or CheckRefuse on the store-house AssetsAllocation class. Delete is checked against
 * status 0, 2 or 3 and then unbinds the bill. Exceptions are rethrown as NSBPMException with the
 * message only.
 */
using System;
using System.Xml;
using System.Data;
using COSystemLib;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Ado;
using ServiceLib;
using COSystemLib.Base;

namespace PrideNex.Process
{
    /// <summary>
    /// 资产调拨BPM处理
    /// </summary>
    public class AssetsAllocation : CustomBPMHandler
    {
        /// <summary>
        /// The pass for a finished step runs first, and the start-step binding second; both can run
        /// in one call.
        /// </summary>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            try
            {
                // The pass runs only when StepID is non-empty and IsFinished is exactly "1".
                if (StepID != "" && IsFinished == "1")
                {
                    ReturnCode rc = new ReturnCode();
                    // The bill must already be bound to this task through ProcInstID, because
                    // binding happens only in the later block; otherwise a 0 produces the
                    // "找不到对应调拨单" message.
                    long BillID = GetBillID();
                    if (BillID <= 0)
                    {
                        return "找不到对应调拨单！";
                    }
                    WyglClass.StoreHouse.AssetsAllocation AssetsAllocation = new WyglClass.StoreHouse.AssetsAllocation();
                    rc = AssetsAllocation.CheckPass(BillID);

                    // Any Code not above zero, including 0, returns Summary to the workflow as a
                    // message.
                    if (!(rc.Code > 0))
                    {
                        return rc.Summary;
                    }
                }


                // The start step is recognised by an empty StepID or the step name "开始"; the block
                // is skipped when taskID is -1.
                if ((StepID == "" || this.StepName == "开始") && taskID != -1)
                {

                    // The form must contain this exact node path; when it is absent the "流程xml"
                    // message is returned.
                    XmlNode xmlNo = doc.SelectSingleNode("XForm/FormData/BPM_资产调拨申请/调拨单号");
                    if (xmlNo != null)
                    {
                        string BillNo = xmlNo.InnerText;
                        if (!string.IsNullOrEmpty(BillNo))
                        {
                            // The bill is claimed only if it exists, its CheckStatus is 0, 2 or 3,
                            // and ProcInstID is 0 or already this task. Example: a bill with
                            // status 3 and ProcInstID 0 is set to status 1 and bound to the task.
                            // A bill at status 1 under another instance returns the "已发起流程审批"
                            // text, and an unknown number returns "不存在".
                            string sql = @"IF EXISTS(SELECT 1 FROM SH_AssetsAllocation WITH(NOLOCK) WHERE AllocationNo=@BillNo)
                                    BEGIN
	                                    IF EXISTS(SELECT 1 FROM SH_AssetsAllocation WITH(NOLOCK) WHERE AllocationNo=@BillNo AND CheckStatus IN (0,2,3) AND (ProcInstID=0 OR ProcInstID=@TaskID))
	                                    BEGIN
		                                    UPDATE SH_AssetsAllocation SET CheckStatus=1,ProcInstID=@TaskID WHERE AllocationNo=@BillNo
		                                    SELECT ''
	                                    END
	                                    ELSE
	                                    BEGIN
		                                    SELECT '调拨单号:' + @BillNo + ',已发起流程审批'
	                                    END
                                    END
                                    ELSE
                                    BEGIN
	                                    SELECT '调拨单号:' + @BillNo + ',不存在'
                                    END";

                            DataTable dt = new DataTable();
                            ParameterList pList = new ParameterList();
                            pList.addParameter("@BillNo", SqlDbType.VarChar, 100, BillNo);
                            // TaskID here is the string argument of this method, not the instance
                            // property that GetBillID reads.
                            pList.addParameter("@TaskID", SqlDbType.BigInt, 0, TaskID);
                            DataSource.Query(sql, pList, dt);
                            if (dt != null && dt.Rows.Count > 0)
                            {
                                string strResult = PublicFuction.CNullToStr(dt.Rows[0][0]);
                                // Success selects '', which is empty, so control falls through to
                                // string.Empty.
                                if (strResult.Length > 0)
                                {
                                    return strResult;
                                }
                            }
                        }
                        else
                        {
                            return "调拨单号获取失败！";
                        }
                    }
                    else
                    {
                        return "流程xml调拨单号获取失败！";
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message text survives into the NSBPMException.
                throw new NSBPMException(ex.Message);
            }


            return string.Empty;
        }
        /// <summary>
        /// 通过自定义业务逻辑
        /// </summary>
        /// <returns>返回处理结果</returns>
        public override string Approved()
        {
            try
            {
                ReturnCode rc = new ReturnCode();
                // Approval repeats the finished-step pass and uses the same "not found" message
                // when no bill is bound.
                long BillID = GetBillID();
                if (BillID <= 0)
                {
                    return "找不到对应调拨单！";
                }
                WyglClass.StoreHouse.AssetsAllocation AssetsAllocation = new WyglClass.StoreHouse.AssetsAllocation();
                rc = AssetsAllocation.CheckPass(BillID);
                if (!(rc.Code > 0))
                {
                    return rc.Summary;
                }
            }
            catch (Exception ex)
            {
                throw new NSBPMException(ex.Message);
            }
            return "";
        }


        #region 返回
        /// <summary>
        /// 取回重办处理
        /// </summary>
        /// <param name="fromBPM">来源于BPM</param>
        /// <returns>处理消息:没有消息则留空</returns>
        public override string PickBackRestart(bool fromBPM)
        {
            try
            {
                // Pick-back and RecedeRestart below both call CheckReturn the same way.
                ReturnCode rc = new ReturnCode();
                long BillID = GetBillID();
                if (BillID <= 0)
                {
                    return "找不到对应调拨单！";
                }
                WyglClass.StoreHouse.AssetsAllocation AssetsAllocation = new WyglClass.StoreHouse.AssetsAllocation();
                rc = AssetsAllocation.CheckReturn(BillID);
                if (!(rc.Code > 0))
                {
                    return rc.Summary;
                }
            }
            catch (Exception ex)
            {
                throw new NSBPMException(ex.Message);
            }
            return "";
        }

        /// <summary>
        /// 重启自定义逻辑（返回认证）
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string RecedeRestart(bool fromBPM)
        {
            try
            {
                // CheckReturn is used for a restart; a Code of 0 or less returns its Summary.
                ReturnCode rc = new ReturnCode();
                long BillID = GetBillID();
                if (BillID <= 0)
                {
                    return "找不到对应调拨单！";
                }
                WyglClass.StoreHouse.AssetsAllocation AssetsAllocation = new WyglClass.StoreHouse.AssetsAllocation();
                rc = AssetsAllocation.CheckReturn(BillID);
                if (!(rc.Code > 0))
                {
                    return rc.Summary;
                }
            }
            catch (Exception ex)
            {
                throw new NSBPMException(ex.Message);
            }
            return "";
        }
        #endregion

        /// <summary>
        /// 不通过自定义业务逻辑
        /// </summary>
        /// <returns>返回处理结果</returns>
        public override string Reject(bool fromBPM)
        {
            try
            {
                ReturnCode rc = new ReturnCode();
                // Unlike the other hooks, BillID is not checked, so 0 is passed to CheckRefuse
                // when no bill is bound.
                long BillID = GetBillID();
                WyglClass.StoreHouse.AssetsAllocation AssetsAllocation = new WyglClass.StoreHouse.AssetsAllocation();
                rc = AssetsAllocation.CheckRefuse(BillID);
                if (!(rc.Code > 0))
                {
                    return rc.Summary;
                }
            }
            catch (Exception ex)
            {
                throw new NSBPMException(ex.Message);
            }
            return "";
        }

        public override bool BeforeDelete(bool fromBPM)
        {
            // Deletion is allowed only at status 0, 2 or 3. With no bound bill the lookup gives ID
            // 0, which normally matches nothing, so the SQL selects 0 and deletion is blocked.
            long BillID = GetBillID();
            string strSql = @"IF EXISTS(SELECT 1 FROM SH_AssetsAllocation WITH(NOLOCK) WHERE ID=@ID AND CheckStatus IN (0,2,3))
	                                BEGIN
		                                SELECT 1
	                                END
	                                ELSE
	                                BEGIN
		                                SELECT 0
	                                END";
            ParameterList p = new ParameterList();
            p.addParameter("@ID", System.Data.SqlDbType.BigInt, 8, BillID);
            DataTable dt = new DataTable();
            DataSource.Query(strSql, p, dt);
            // The SQL always returns one row; an empty table would fall through to true.
            if (dt != null && dt.Rows.Count > 0)
            {
                if (PublicFuction.CNullToInt(dt.Rows[0][0]) == 0)
                {
                    return false;
                }
            }
            return true;
        }

        public override string TaskDelete(bool fromBPM)
        {
            try
            {
                ReturnCode rc = new ReturnCode();
                long BillID = GetBillID();
                // Setting CheckStatus 0 and ProcInstID 0 releases the bill so a new workflow can
                // claim it at the start step.
                string strSql = "UPDATE SH_AssetsAllocation SET CheckStatus=0,ProcInstID=0 WHERE ID=@ID";
                ParameterList p = new ParameterList();
                p.addParameter("@ID", System.Data.SqlDbType.BigInt, 8, BillID);
                DataSource.Execute(strSql, p);
            }
            catch (Exception ex)
            {
                throw new NSBPMException(ex.Message);
            }
            return "";
        }

        private long GetBillID()
        {
            long BillID = 0;
            // No match gives 0, which the callers treat as a missing bill; with several matches
            // only the first row is read.
            string strSql = "SELECT ID FROM SH_AssetsAllocation WITH(NOLOCK) WHERE ProcInstID=@TaskID";
            ParameterList p = new ParameterList();
            p.addParameter("@TaskID", System.Data.SqlDbType.BigInt, 8, base.TaskID);
            DataTable dt = new DataTable();
            DataSource.Query(strSql, p, dt);
            if (dt.Rows.Count > 0)
            {
                BillID = PublicFuction.CNullToInt64(dt.Rows[0]["ID"]);
            }
            return BillID;
        }



    }
}
