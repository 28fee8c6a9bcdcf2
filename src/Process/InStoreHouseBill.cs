/*
 * Links material inbound bills in SH_StoreHouseBill to a workflow task and settles them as the
 * task moves on. When the start step is saved, the comma-separated IDs in the form XML's RecordID
 * node get the task's ID written into their TaskID column. At the last step, or on Approved, the
 * rows carrying that TaskID are stamped and passed to InBillCheck. Deleting or rejecting the task
 * blanks TaskID again. Every later step finds its bills through the TaskID column, not through the
 * IDs it was started with.
 */
using System;
using System.Text;
using System.Xml;
using System.Data.SqlClient;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using System.Data;
using COSystemLib.Ado;

namespace PrideNex.Process
{
    /// <summary>
    /// 物料入库审批流程
    /// </summary>
    public class InStoreHouseBill : CustomBPMHandler
    {
        #region 构造器
        /// <summary>
        /// All three constructors end with the same fixed process name. The third hands processName
        /// to the base and then overwrites it, so every instance reports this name.
        /// </summary>
        public InStoreHouseBill()
            : base()
        {
            this.processName = "物料入库审批流程";
        }

        public InStoreHouseBill(int taskid)
            : base(taskid)
        {
            this.processName = "物料入库审批流程";
        }

        public InStoreHouseBill(int taskid, String processName)
            : base(taskid, processName)
        {
            this.processName = "物料入库审批流程";
        }
        #endregion

        #region 业务的相关处理

        /// <summary>
        /// 业务的相关处理
        /// </summary>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, System.Xml.XmlDocument doc, string isSaved)
        {
            //如果是发起步骤进行保存，那么修改出库单的TaskID
            if (StepID == "" && TaskID != "-1")
            {
                // An empty StepID marks the start step. A TaskID of "-1" matches neither branch,
                // so the method returns an empty string without touching any bill. Any failure
                // here, including the one thrown for a false result, is rethrown as an
                // NSBPMException that carries only the message.
                try
                {
                    string msg = "";
                    // False comes back when the RecordID node is missing or empty, or when the
                    // update does not return code 100. msg then holds the reason.
                    bool bl = SetStoreHouseBillStatus(doc, TaskID, out msg);
                    if (!bl)
                        throw new NSBPMException(msg);
                }
                catch (Exception ex)
                {
                    throw new NSBPMException(ex.Message);
                }
            }

            //如果是流程最后一步那么修改出库单的状态
            else if (IsFinished == "1" && TaskID != "-1")
            {
                string msg = "";
                // On the finishing step the bills linked to this task get the checker and date,
                // and then InBillCheck runs on the IDs from the form. A false result fails the
                // step with the returned message.
                bool bl = SetStoreHouseBillFinish(doc, TaskID, out msg);
                if (!bl)
                    throw new NSBPMException(msg);
            }

            // The method always returns an empty string; failures leave it only as exceptions.
            return "";
        }
        #endregion

        #region 流程完成后，对出库单进行处理
        /// <summary>
        /// 流程完成后，对出库单进行处理：保存审批人ID，审批时间
        /// </summary>
        /// <returns></returns>
        public override string Approved()
        {
            try
            {
                // This looks up bills by this.TaskID rather than by form XML. Its bool is not
                // checked because every failing path of the parameterless helper throws.
                bool bl = SetStoreHouseBillFinish();
            }
            catch (Exception ex)
            {
                throw new NSBPMException(ex.Message);
            }

            return "";
        }
        #endregion

        #region 流程删除后，对出库单进行处理
        /// <summary>
        /// 流程删除后，对出库单进行处理：清除出库单上该流程的TaskID
        /// </summary>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {
            #region 清除出库单上该流程的TaskID
            // TaskID is formatted into the SQL text. Any ReturnCode other than 100 becomes an
            // exception, so the delete handler reports failure by throwing rather than by its
            // return value.
            string sql = string.Format("UPDATE SH_StoreHouseBill SET TaskID='' WHERE TaskID={0}", this.TaskID);
            ReturnCode rc = DataSource.Execute(sql);
            if (rc.Code != 100)
            {
                throw new NSBPMException("物料入库审批流程删除后更新出库单TaskID出错！");
            }
            #endregion

            return "";
        }
        #endregion


        #region 驳回
        /// <summary>
        /// 流程驳回
        /// </summary>
        /// <returns></returns>
        public override string Reject(bool fromBPM)
        {
            #region 清除出库单上该流程的TaskID
            // This does the same unlinking as TaskDelete, with its own error text for the reject
            // path.
            string sql = string.Format("UPDATE SH_StoreHouseBill SET TaskID='' WHERE TaskID={0}", this.TaskID);
            ReturnCode rc = DataSource.Execute(sql);
            if (rc.Code != 100)
            {
                throw new NSBPMException("物料入库审批流程拒绝后更新出库单TaskID出错！");
            }
            #endregion

            return "";
        }
        #endregion



        #region 其他方法

        /// <summary>
        /// 发起流程后，设置相应出库单的TaskID
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="TaskID"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        private bool SetStoreHouseBillStatus(System.Xml.XmlDocument doc, string TaskID, out string msg)
        {
            // RecordID holds the bill IDs as comma text. For example, "12, 15" splits into "12"
            // and " 15", and each part is trimmed below.
            XmlNode xnOutIDs = doc.SelectSingleNode("XForm/FormData/BPM_标准_物料申购审核/RecordID");
            if (xnOutIDs != null)
            {
                string outIDs = xnOutIDs.InnerText;
                if (!string.IsNullOrEmpty(outIDs))
                {
                    string[] ids = outIDs.Split(',');
                    ParameterList pl = new ParameterList();
                    pl.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);
                    // Each ID gets its own named parameter, so the IN list is built from
                    // placeholders. For "12, 15" the SQL becomes ID IN (@ID0,@ID1), with @ID0="12"
                    // and @ID1="15".
                    StringBuilder idParams = new StringBuilder();
                    for (int i = 0; i < ids.Length; i++)
                    {
                        if (i > 0)
                            idParams.Append(",");
                        idParams.Append("@ID" + i);
                        pl.addParameter("@ID" + i, SqlDbType.VarChar, 50, ids[i].Trim());
                    }
                    string sql = string.Format("UPDATE SH_StoreHouseBill SET TaskID=@TaskID WHERE ID IN ({0})", idParams.ToString());
                    ReturnCode rc = DataSource.Execute(sql, pl);
                    // Code 100 is taken as success; any other code hands its Summary back as msg.
                    if (rc.Code == 100)
                    {
                        msg = "";
                        return true;
                    }
                    else
                    {
                        msg = rc.Summary;
                        return false;
                    }
                }
                else
                {
                    msg = "入库单ID为空！";
                    return false;
                }

            }
            else
            {
                msg = "流程xml数据为空！";
                return false;
            }
        }


        /// <summary>
        /// 流程审批通过后，设置相应出库单的状态
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="TaskID"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        private bool SetStoreHouseBillFinish(System.Xml.XmlDocument doc, string TaskID, out string msg)
        {
            if (!string.IsNullOrEmpty(TaskID))
            {
                // The user ID and DateTime.Now.ToString(), which follows the server's current
                // culture format, are written into the SQL text; only TaskID goes in as a
                // parameter. Every row carrying this TaskID is stamped, whatever IDs the form
                // lists.
                string sql = string.Format("UPDATE SH_StoreHouseBill SET CheckUserID={0},CheckDate='{1}' WHERE TaskID=@TaskID",
                    SystemUsers.UserID, 
                    DateTime.Now.ToString());
                ParameterList pl = new ParameterList();
                pl.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);
                ReturnCode rc1 = DataSource.Execute(sql, pl);
                if (rc1.Code == 100)
                {
                    // The form's IDs are read only after the stamp succeeds. A missing or empty
                    // RecordID therefore returns false even though the stamp has already been
                    // written.
                    XmlNode xnOutIDs = doc.SelectSingleNode("XForm/FormData/BPM_标准_物料申购审核/RecordID");
                    if (xnOutIDs != null)
                    {
                        string outIDs = xnOutIDs.InnerText;
                        if (!string.IsNullOrEmpty(outIDs))
                        {
                            // InBillCheck receives the raw comma text and the current user ID
                            // twice. Here only a positive result counts as success, so 0 fails.
                            int rc2 = new WyglClass.StoreHouse.StoreHouseBill().InBillCheck(outIDs, SystemUsers.UserID.ToString(), SystemUsers.UserID.ToString());
                            if (rc2 > 0)
                            {
                                msg = "";
                                return true;
                            }
                            else
                            {
                                msg = "审核入库单出错,错误代码:"+rc2;
                                return false;
                            }

                        }
                        else
                        {
                            msg = "BillID为空！";
                            return false;
                        }
                    }
                    else
                    {
                        msg = "流程xml数据为空！";
                        return false;
                    }
                }
                else
                {
                    msg = rc1.Summary;
                    return false;
                }
            }
            else
            {
                msg = "TaskID为空！";
                return false;
            }
        }

        /// <summary>
        /// 流程审批通过后，设置相应出库单的状态
        /// </summary>
        /// <returns></returns>
        private bool SetStoreHouseBillFinish()
        {

            // Unlike the overload above, the IDs come from table rows linked to this task, read
            // with nolock, not from the form XML.
            string sql = string.Format(@"select ID from SH_StoreHouseBill with (nolock) where TaskID={0}", TaskID);
            System.Data.DataTable dt = new System.Data.DataTable();
            // The query's ReturnCode is not inspected. An empty result table is what raises the
            // error below.
            ReturnCode rc = DataSource.Query(sql, dt);
            if (dt.Rows.Count > 0)
            {
                string outid = "";
                // Non-empty IDs are joined with commas, so rows 7, empty, 9 give "7,9". If every
                // ID is empty, InBillCheck is skipped and the method still returns true.
                foreach (System.Data.DataRow dr in dt.Rows)
                {
                    string id = PublicFuction.CNullToStr(dr[0]);
                    if (!string.IsNullOrEmpty(id))
                        outid += (outid == "" ? "" : ",") + id;
                }
                if (!string.IsNullOrEmpty(outid))
                {
                    int rc2 =  new WyglClass.StoreHouse.StoreHouseBill().InBillCheck(outid, COSystemLib.Ado.SystemUsers.UserID.ToString(), COSystemLib.Ado.SystemUsers.UserID.ToString());
                    // Only a negative result throws here, so 0 passes, unlike the positive-only
                    // check in the overload above.
                    if (rc2 < 0)
                        throw new Exception("审核入库单出错,错误代码:" + rc2);
                }
            }
            else
            {
                throw new Exception("未找到对应的入库单据");
            }
            return true;
        }



        #endregion



    }
}
