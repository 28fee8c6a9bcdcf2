/*
 * Connects the asset-requisition out-stock bill to its BPM process. At the first step it checks
 * that the bill may be sent, then stamps it with the task ID and CheckStatus 2. At process end it
 * runs OutBillCheck with status 1 across bus types 9201 to 9208, and on reject it runs it with
 * status 4. Failures found by these checks surface as exceptions rather than return values.
 */
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using System;
using System.Data;
using System.Xml;
using WyglClass;

namespace PrideNex.Process.StoreHouse
{
    /// <summary>
    /// 物料领用管理流程
    /// </summary>
    public class MaterialOutStockProcess : CustomBPMHandler
    {
        public MaterialOutStockProcess()
            : base()
        {
            this.processName = "资产领用管理流程";
        }

        public MaterialOutStockProcess(int taskid)
            : base(taskid)
        {
            this.processName = "资产领用管理流程";
        }

        /// <summary>
        /// The processName argument goes to the base constructor but is then replaced, so every
        /// constructor ends with the same name.
        /// </summary>
        public MaterialOutStockProcess(int taskid, string processName)
            : base(taskid, processName)
        {
            this.processName = "资产领用管理流程";
        }

        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {

            // An empty StepID marks the first step; the BillNo node must exist at this path, or
            // node.InnerText throws.
            if (string.IsNullOrEmpty(StepID))//第一步骤
            {
                XmlNode node = doc.SelectSingleNode("XForm/FormData/BPM_资产领用管理流程/BillNo");
                string billno = node.InnerText.Trim();

                // CanSendBPM guards against resubmitting a bill; when it returns false, starting
                // the process is refused with an exception.
                if (new WyglClass.StoreHouseNew.InOutStock().CanSendBPM(billno))
                {
                    string sql;


                    // Links the bill to this task ID, passed as BigInt, and sets CheckStatus 2,
                    // the value the third-party handlers require before changing a bill.
                    sql = "update SH_AssetInOutStockBill set BPMIncident=@BPMIncident,CheckStatus=2 where BillNo=@BillNo";
                    ParameterList pl = new ParameterList();
                    pl.addParameter("@BPMIncident", SqlDbType.BigInt, 64, TaskID);
                    pl.addParameter("@BillNo", billno);

                    DataSource.Execute(sql, pl);
                }
                else
                {
                    throw new NSBPMException("流程发起失败:该单据已提交审核!");
                }

            }

            if (IsFinished == "1")//流程结束，流程完成操作
            {
                // Any exception from OutBillCheck is rethrown as a new NSBPMException carrying
                // only the message. This includes the NSBPMException thrown for a non-positive
                // code.
                try
                {
                    ReturnCode rc = new WyglClass.StoreHouseNew.InOutStock().OutBillCheck(1, TaskID, "9201,9202,9203,9204,9205,9206,9207,9208", null);
                    if (rc.Code <= 0)
                    {
                        throw new NSBPMException(rc.Summary);
                    }
                }
                catch (Exception ex)
                {
                    throw new NSBPMException(ex.Message);
                }
            }
            return "";
        }

        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            return true;
        }

        /// <summary>
        /// 流程中退回，操作自己的业务单据
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override bool BeforeReject(bool fromBPM)
        {
            // Rejection reverses the bill through the same check routine with status 4 and the
            // same bus-type list; a non-positive code throws a plain Exception, not an
            // NSBPMException.
            ReturnCode rc = new WyglClass.StoreHouseNew.InOutStock().OutBillCheck(4, this.TaskID.ToString(), "9201,9202,9203,9204,9205,9206,9207,9208", null);
            if (rc.Code > 0)
            {
                return true;
            }
            else
            {
                throw new Exception(rc.Summary);
            }
        }

    }
}
