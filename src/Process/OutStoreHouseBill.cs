/*
 * Ties SH_StoreHouseBill outbound bills to an approval task. At the launch step (empty StepID),
 * the bill IDs in the form's RecordID node get this TaskID. At the final step, the bills are
 * stamped with the checker and date, and StoreHouseBill.OutBillCheck runs on each listed bill.
 * Approved instead finds the bills by TaskID in the table and checks them. Reject and TaskDelete
 * clear TaskID, which releases the bills. Failures reach the workflow as NSBPMException.
 */
using System;
using System.Collections.Generic;

using System.Xml;
using System.Drawing.Drawing2D;
using System.Data;
using System.Data.SqlClient;

using System.Xml.Schema;
using System.Xml.Serialization;

using WyglClass.StoreHouse;

using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado;
using COSystemLib.BPMWorkFlow;

namespace PrideNex.Process
{
    public class OutStoreHouseBill:CustomBPMHandler
    {
        public OutStoreHouseBill()
            : base()
        {
            this.processName = "物料出库审批流程";
        }

        public OutStoreHouseBill(int taskid)
            : base(taskid)
        {
            this.processName = "物料出库审批流程";
        }

        public OutStoreHouseBill(int taskid, string processName)
            : base(taskid, processName)
        {
            this.processName = "物料出库审批流程";
        }

        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            //启动节点——提交
            if (StepID == "" && TaskID!="-1")
            {
                try
                {
                    string message = "";
                    bool isRight = this.SetStoreHouseBillStatus(doc,TaskID,out message);

                    if (!isRight)
                    {
                        // This NSBPMException is caught by the catch just below and thrown again
                        // as a new NSBPMException with the same message.
                        throw new NSBPMException(message);
                    }
                }
                catch (Exception ex)
                {
                    //如果关于出库单的操作有问题，则抛出异常
                    throw new NSBPMException(ex.Message);
                }
            }
            else if (IsFinished == "1" && TaskID != "-1")
            {
                //结束节点
                string message = "";
                // The finish branch has no try. Exceptions raised inside SetStoreHouseBillFinish,
                // including from OutBillCheck, leave unchanged.
                bool isRight = this.SetStoreHouseBillFinish(doc, TaskID, out message);

                if (!isRight)
                {
                    throw new NSBPMException(message);
                }
            }
            return "";
        }

        public override string Approved()
        {
            try
            {
                // The parameterless overload finds the bills by TaskID in SH_StoreHouseBill
                // instead of reading the form XML. It either returns true or throws.
                bool result = this.SetStoreHouseBillFinish();
            }
            catch (Exception ex)
            {
                throw new NSBPMException(ex.Message);
            }
            return "";
        }

        #region 驳回重办方法  对应 BPM中的当前节点取回方法
        public override string RecedeRestart(bool fromBPM)
        {
            return "";
        }
        #endregion

        //删除方法 删除后释放出库单
        public override string TaskDelete(bool fromBPM)
        {
            // Every bill carrying this task ID is released by setting TaskID to an empty string.
            // Any code other than 100 throws.
            string sql = string.Format("UPDATE SH_StoreHouseBill SET TaskID='' WHERE TaskID={0}", base.TaskID);
            ReturnCode rc = DataSource.Execute(sql);
            if (rc.Code == 100)
            {
                return "";
            }
            else
            {
                throw new NSBPMException("物料出库审批流程删除后更新出库单TaskID出错！");
            }
        }

        public override string Reject(bool fromBPM)
        {
            string sql = string.Format("UPDATE SH_StoreHouseBill SET TaskID='' WHERE TaskID={0}", base.TaskID);
            ReturnCode rc = DataSource.Execute(sql);
            if (rc.Code == 100)
            {
                return "";
            }
            else
            {
                throw new NSBPMException("物料出库审批流程拒绝后更新出库单TaskID出错！");
            }
        }

        private bool SetStoreHouseBillStatus(XmlDocument doc, string TaskID, out string msg)
        {
            // SelectSingleNode on the document starts at the document node, so XForm must be the
            // root element. A missing node or empty text returns false with a message and does not
            // throw.
            XmlNode node = doc.SelectSingleNode("XForm/FormData/BPM_标准_物料申购审核/RecordID");
            if (node != null)
            {

                string innertext = node.InnerText;
                if (!string.IsNullOrEmpty(innertext))
                {
                    ParameterList pl = new ParameterList();
                    pl.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);
                    // Each ID gets its own parameter. For "12, 15" this gives @ID0="12" and
                    // @ID1="15", and the SQL becomes "WHERE ID IN (@ID0,@ID1)". IDs are trimmed
                    // first.
                    string[] ids = innertext.Split(',');
                    List<string> idNames = new List<string>();
                    for (int i = 0; i < ids.Length; i++)
                    {
                        string idName = "@ID" + i;
                        idNames.Add(idName);
                        pl.addParameter(idName, SqlDbType.VarChar, 50, ids[i].Trim());
                    }
                    string sql = string.Format("UPDATE SH_StoreHouseBill SET TaskID=@TaskID WHERE ID IN ({0})",
                    string.Join(",", idNames.ToArray()));
                    ReturnCode rc = DataSource.Execute(sql, pl);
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
                    msg = "出库单ID为空！";
                    return false;
                }
            }
            else
            {
                msg = "流程xml数据为空！";
                return false;
            }
        }

        private bool SetStoreHouseBillFinish(XmlDocument doc, string TaskID, out string msg)
        {
            if (!string.IsNullOrEmpty(TaskID))
            {
                // The checker is the current SystemUsers.UserID, and the date is the server's
                // local time, converted to text with the current culture and written into the SQL
                // text. Only TaskID is a parameter.
                string sql = string.Format("UPDATE SH_StoreHouseBill SET CheckUserID={0},CheckDate='{1}' WHERE TaskID=@TaskID",
                    COSystemLib.Ado.SystemUsers.UserID,System.DateTime.Now.ToString());
                ParameterList pl = new ParameterList();
                pl.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);
                ReturnCode rc = DataSource.Execute(sql, pl);
                if (rc.Code == 100)
                {
                    // The bills are read from the form XML only after the stamping UPDATE has
                    // returned 100.
                    XmlNode node = doc.SelectSingleNode("XForm/FormData/BPM_标准_物料申购审核/RecordID");
                    if (node != null)
                    {

                        string innertext = node.InnerText;
                        if (!string.IsNullOrEmpty(innertext))
                        {
                            //审核出库单
                            int result = 0;
                            // The loop stops at the first result of zero or less. For "5,6", if 5
                            // returns 1 and 6 returns -2, the message ends in -2. Bill 5 stays
                            // checked, because nothing here reverses it.
                            foreach (string billID in innertext.Split(','))
                            {
                                result = new StoreHouseBill().OutBillCheck(billID, 
                                    COSystemLib.Ado.SystemUsers.UserID.ToString(), COSystemLib.Ado.SystemUsers.UserID.ToString());
                                if (result <= 0) break;
                            }
                            // Success depends on the last bill processed. Since the text is
                            // non-empty, at least one call is made.
                            if (result > 0)
                            {
                                msg = "";
                                return true;
                            }
                            else
                            {
                                msg = "审核出库单出错,错误代码:" + result;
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
                    msg = rc.Summary;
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
        /// The parameterless overload throws plain Exception, and Approved wraps it. Unlike the XML
        /// overload, it fails only on a negative result, so a result of 0 passes. Finding no rows
        /// for the task is treated as an error.
        /// </summary>
        private bool SetStoreHouseBillFinish()
        {
            string sql = string.Format("select ID from SH_StoreHouseBill with (nolock) where TaskID={0}", base.TaskID);
            System.Data.DataTable dt = new System.Data.DataTable();
            ReturnCode rc = DataSource.Query(sql, null, dt);
            if (dt.Rows.Count > 0)
            {
                foreach (System.Data.DataRow row in dt.Rows)
                {
                string billID = PublicFuction.CNullToStr(row[0]);
                // Rows whose ID converts to an empty string are skipped without calling
                // OutBillCheck.
                if (!string.IsNullOrEmpty(billID))
                {
                    int result = new StoreHouseBill().OutBillCheck(billID,
                                COSystemLib.Ado.SystemUsers.UserID.ToString(), COSystemLib.Ado.SystemUsers.UserID.ToString());
                    if(result<0)
                    {
                        throw new Exception("审核出库单出错,错误代码:" + result);
                    }
                }
                }
            }
            else
            {
                throw new Exception("未找到对应的出库单据");
            }
            return true;
        }
    }
}
