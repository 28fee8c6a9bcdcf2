/*
 * Keeps warehouse material return bills (SH_Material_Returned) in step with their return approval
 * workflow. When the workflow starts, the bills whose IDs are in the form XML's RecordID node get
 * the task id. When it finishes or is approved, each linked bill is passed to
 * MaterialReturned.ReturnedBillCheck with flag 1, and abort, delete and reject clear the bills'
 * TaskID again. Private helpers report failure through a bool and a message, and the public
 * overrides turn failures into NSBPMException so the workflow engine shows the message. The two
 * finish helpers differ in where the bill IDs come from: the form XML, or a lookup of bills by
 * TaskID.
 */
using System;
using System.Data;
using System.Web;
using System.Xml;

using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado;
using COSystemLib.BPMWorkFlow;
using WyglClass.StoreHouse;

namespace PrideNex.Process
{
    /// <summary>
    /// 仓库物料退货审批
    /// </summary>
    public class MaterialReturnBill : CustomBPMHandler
    {
        public MaterialReturnBill()
            : base()
        {
            base.processName = "物料退货审批流程";
        }

        public MaterialReturnBill(int taskid)
            : base(taskid)
        {
            base.processName = "物料退货审批流程";
        }

        /// <summary>
        /// The processName from the caller is replaced by the fixed name, as in the other
        /// constructors.
        /// </summary>
        public MaterialReturnBill(int taskid, string processName)
            : base(taskid, processName)
        {
            base.processName = "物料退货审批流程";
        }

        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            // Start branch: StepID is empty or the current step is named 开始, and the task is real
            // (not "-1"). Because the finish branch is an else-if, a call that meets the start
            // condition never runs the finish logic.
            if ((StepID == "" || base.StepName == "开始") && TaskID != "-1")
            {
                try
                {
                    string msg = "";
                    bool ret = SetMaterialReturnBillStatus(doc, TaskID, out msg);
                    if (ret == false) {
                        throw new NSBPMException(msg);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, including the NSBPMException raised just above, is rethrown
                    // as a new NSBPMException that carries only its message.
                    throw new NSBPMException(ex.Message);
                }
            }
            else if (IsFinished == "1" && TaskID != "-1") {
                string msg = "";
                bool ret = SetMaterialReturnBillFinish(doc, TaskID, out msg);
                if (!ret)
                {
                    throw new NSBPMException(msg);
                }
            }

            return "";
        }

        /// <summary>
        /// 批准
        /// </summary>
        /// <returns></returns>
        public override string Approved()
        {
            try
            {
                // Uses the parameterless overload, which finds the bills by this.TaskID. That
                // overload either returns true or throws, so its result needs no check.
                bool ret = SetMaterialReturnBillFinish();
            }
            catch (Exception ex)
            {
                throw new NSBPMException(ex.Message);
            }

            return "";
        }

        public override string Abort(bool fromBPM)
        {
            // TaskID is formatted directly into the SQL. Abort accepts any positive code, whereas
            // TaskDelete and Reject require exactly 100.
            string sqlString = string.Format("UPDATE SH_Material_Returned SET TaskID='' WHERE TaskID={0}", this.TaskID);
            ReturnCode rc = DataSource.Execute(sqlString, null);
            if (rc.Code > 0)
                return "";
            throw new NSBPMException("物料退货审批流程撤销后更新退货单TaskID出错！");
        }

        public override string RecedeRestart(bool fromBPM)
        {
            // Nothing is reset here, so the bills keep the TaskID they were given when the
            // workflow started.
            return "";
        }

        public override string TaskDelete(bool fromBPM)
        {
            string sqlString = string.Format("UPDATE SH_Material_Returned SET TaskID='' WHERE TaskID={0}", this.TaskID);
            ReturnCode rc = DataSource.Execute(sqlString, null);
            if (rc.Code == 100)
                return "";
            throw new NSBPMException("物料退货审批流程删除后更新退货单TaskID出错！");
        }

        public override string Reject(bool fromBPM)
        {
            string sqlString = string.Format("UPDATE SH_Material_Returned SET TaskID='' WHERE TaskID={0}", this.TaskID);
            ReturnCode rc = DataSource.Execute(sqlString, null);
            if (rc.Code == 100)
                return "";
            throw new NSBPMException("物料退货审批流程拒绝后更新退货单TaskID出错！"); 
        }

        //创建退货单状态
        private bool SetMaterialReturnBillStatus(XmlDocument doc, string TaskID, out string msg)
        {
            // A missing node means the form XML lacks the expected section, and the start fails
            // with a message.
            XmlNode xNode = doc.SelectSingleNode("XForm/FormData/BPM_标准_物料申购审核/RecordID");
            if (xNode != null) {
                string refIDs = xNode.InnerText;// 对应单据的ID or IDs
                if (!string.IsNullOrEmpty(refIDs))
                {
                    ReturnCode rc = new ReturnCode();
                    // f_splitstr turns the comma list into rows (column F1), so RecordID "12,15"
                    // gives bills 12 and 15 this TaskID. Only code 100 counts as success; any
                    // other code returns rc.Summary as the message.
                    string sqlString = "UPDATE SH_Material_Returned SET TaskID=@TaskID WHERE ID IN (SELECT F1 FROM f_splitstr(@IDs,','))";
                    ParameterList param = new ParameterList();
                    param.addParameter("@TaskID", System.Data.SqlDbType.VarChar, 50, PublicFuction.CNullToStr(TaskID));
                    param.addParameter("@IDs", System.Data.SqlDbType.VarChar, 0, refIDs);
                    rc = DataSource.Execute(sqlString, param);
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
                    msg = "退货单ID为空！";
                    return false;
                }
            }
            else
            {
                msg = "流程xml数据为空！";
                return false;
            }
        }

        private bool SetMaterialReturnBillFinish(XmlDocument doc, string TaskID, out string msg)
        {
            if (!string.IsNullOrEmpty(TaskID))
            {
                XmlNode xNode = doc.SelectSingleNode("XForm/FormData/BPM_标准_物料申购审核/RecordID");
                if (xNode != null)
                {
                    string refIDs = xNode.InnerText;// 对应单据的ID or IDs
                    if (!string.IsNullOrEmpty(refIDs))
                    {
                        MaterialReturned materialReturn = new MaterialReturned();
                        int intRes = 0;
                        // RemoveEmptyEntries drops blank pieces, so "12,,15," checks bills 12 and
                        // 15; each piece is trimmed before it is converted to Int64.
                        foreach (string refID in refIDs.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            // Checking stops at the first code of zero or less, and intRes keeps
                            // the last code seen. Codes 100 then -2 stop the loop with a message
                            // ending in ":-2". If the list holds only commas, the loop never runs,
                            // intRes stays 0 and the method fails with code 0.
                            intRes = materialReturn.ReturnedBillCheck(PublicFuction.CNullToInt64(refID.Trim()), 1).Code;
                            if (intRes <= 0)
                                break;
                        }
                        if (intRes > 0)
                        {
                            msg = "";
                            return true;
                        }
                        else
                        {
                            msg = "审核退货单出错,错误代码:" + intRes;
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
            else {
                msg = "TaskID为空！";
                return false;
            }
        }

        private bool SetMaterialReturnBillFinish()
        {
            string sql = string.Format("select ID from SH_Material_Returned with (nolock) where TaskID={0}",this.TaskID);
            DataTable dt = new DataTable();
            ReturnCode rc = DataSource.Query(sql, null, dt);
            // Finding no bill with this TaskID is an error, so approval fails when the start step
            // stamped no bill.
            if (dt.Rows.Count >= 1) {
                foreach (DataRow row in dt.Rows)
                {
                string refIDs = PublicFuction.CNullToStr(row[0]);
                if (!string.IsNullOrEmpty(refIDs))
                {
                    MaterialReturned materialReturn = new MaterialReturned();
                    int intRes = materialReturn.ReturnedBillCheck(PublicFuction.CNullToInt64(refIDs), 1).Code;
                    // Only negative codes throw here, so a code of 0 passes, unlike the XML-based
                    // overload where 0 fails. An empty ID is skipped without a message.
                    if (intRes < 0)
                    {
                        throw new Exception("审核退货单出错,错误代码:" + intRes);
                    }
                }
                }
            }
            else
            {
                throw new Exception("未找到对应的退货单据");
            }
            
            return true;
        }
    }
}
