/*
 * Runs the custom workflow steps for a non-purchase asset stock-in bill. On the first step it
 * reads the bill number from the form XML and asks InOutStock whether the bill may be sent. If so,
 * it stamps the bill with the task ID and sets CheckStatus 2. When the flow finishes it calls
 * UpdateCheckStatus(1), which also copies NC codes and writes stock balance rows. A rejection
 * calls UpdateCheckStatus(4). UpdateCheckStatus finds bills by the stored incident, so it only
 * affects bills stamped on launch.
 */
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using System;
using System.Linq;
using System.Web;
using System.Xml;
using WyglClass.StoreHouseNew;

namespace PrideNex.Process.StoreHouse
{
    public class UnBuyInStockProcess : COSystemLib.BPMWorkFlow.CustomBPMHandler
    {
        public UnBuyInStockProcess()
        {
            // Each constructor sets processName to the same fixed name, so the third overload
            // replaces whatever name it was given.
            this.processName = "资产非购置入库流程";
        }
        public UnBuyInStockProcess(int taskid)
            : base(taskid)
        {
            this.processName = "资产非购置入库流程";
        }
        public UnBuyInStockProcess(int taskid, string processName)
            : base(taskid, processName)
        {
            this.processName = "资产非购置入库流程";
        }
        /** 摘要: 
         *    定制BPM业务过程
         ** 说明: 
         *    （1）该方法在流程发起、暂存、审批的过程中被调用。
         *    （2）在该方法中写定制的业务过程，比如见证状态改变，SendBPM。
         *    （3）如果发生异常，该方法不需要做Error处理，会将异常交给TSBPM处理。
         *  参数：
         *      TaskID   流程实例ID
         *      StepID   流程步ID ：如果是第一步，则为null or ""
         *      Method   用户选择的审批方式名称
         *      IsFinished    流程是否已经完成： 1 为是 0 为否
         *      doc      表单数据XmlDocument对象
         *  返回值： 最后一次发送BPM的结果文件的流程名称
         * */
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            // An empty StepID means the first step, so the bill is linked to the workflow only
            // when the flow is launched.
            if (string.IsNullOrEmpty(StepID))
            {
                XmlNode node = doc.SelectSingleNode("XForm/FormData/BPM_资产非购置入库流程/BillNo");
                // If the BillNo node is missing, SelectSingleNode returns null and reading
                // InnerText throws.
                string BillNo = node.InnerText.Trim();
                //判断能否发送BPM
                if (new InOutStock().CanSendBPM(BillNo))
                {
                    //修改记录状态
                    string SQL = "update SH_AssetInOutStockBill set BPMIncident=@BPMIncident,CheckStatus=2 where BillNo=@BillNo";
                    ParameterList paramList = new ParameterList();
                    // TaskID is stored as a BigInt in BPMIncident, and the later status updates
                    // look bills up by this value.
                    paramList.addParameter("@BPMIncident", System.Data.SqlDbType.BigInt, 64, TaskID);
                    paramList.addParameter("@BillNo", BillNo);
                    ReturnCode rc = DataSource.Execute(SQL, paramList);
                    if (rc.Code < 0)
                    {
                        throw new NSBPMException("流程发起失败:" + rc.Summary);
                    }
                }
                else
                {
                    // Launch is aborted when CanSendBPM refuses the bill.
                    throw new NSBPMException("流程发起失败:该单据已提交审核!");
                }
            }
            // This check comes after the first-step block, so a call that both launches and
            // finishes does both in order.
            if (IsFinished == "1")
            {
                try
                {
                    ReturnCode rtnCode = UpdateCheckStatus(1);
                    if (rtnCode.Code < 0)
                    {
                        throw new Exception(rtnCode.Summary);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including a negative return code, reaches the workflow engine
                    // as an NSBPMException.
                    throw new NSBPMException(ex.Message);
                }
            }
            return "";
        }

        /** 摘要: 
         *    TSBPM完成该步骤之前被调用
         *    
         *  参数：
         *      isBatchApproved   是否批量审批
         *      Method   审批方式
         *      doc      表单数据的XML对象
         *  返回值： true/false  true代表可以结束模型   false则会提示用户结束步骤失败
         * *如果返回false,系统则会提示用户结束步骤失败
         *  注：不建议重写，如有其他校验在CheckFormData里面进行。
         * */
        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {

            return true;
        }

        /** 摘要: 
         *     TSBPM退回该步骤之前被调用
         *  返回值： true/false  true代表可以继续往下走   false则会提示用户结束步骤失败
         * * @param fromBPM 该退回请求是否来自BPM系统本身的处理
         */
        public override bool BeforeReject(bool fromBPM)
        {
            // The reject goes ahead only when Code is positive; a zero or negative code blocks it.
            ReturnCode rtnCode = UpdateCheckStatus(4);
            return rtnCode.Code > 0;
        }
        public ReturnCode UpdateCheckStatus(int CheckStatus)
        {
            // Only bills with this incident and a BusType from 9101 to 9106 change status.
            string strSql = "update SH_AssetInOutStockBill set CheckStatus=@CheckStatus where BPMIncident=@Incident and BusType in (9101,9102,9103,9104,9105,9106)\n";
            // Only approval (status 1) adds the detail and balance statements, which run in the
            // same batch after the status update.
            if (CheckStatus == 1)
            {

                // Copies NCCode from the workflow child table into the bill details by DetailID.
                // It must run before the insert below, which reads d.NCCode.
                strSql += @"UPDATE SH_AssetInOutStockBillDetail
SET NCCode=B.NCCode
FROM SH_AssetInOutStockBillDetail A 
INNER JOIN BPMDB..BPM_资产非购置入库流程_子表 B ON A.ID = B.DetailID
WHERE B.TaskID=@Incident ";

                // Inserts one balance row per detail line of the matching bills, with BatchNo
                // taken from BillNo, Amount from MinUnitAmount and AssetStatus 2.
                strSql += @"insert into SH_MaterialBalance(MaterialID,StoreHouseID,BatchNo,Amount,Price,Balance,UpdateDate,UpdateUserID,CreateDate,AssetCode,AssetStatus,RKDetailId,MaterialType,NCCode)
select d.MaterialID,b.StoreHouseId,b.BillNo,d.MinUnitAmount,d.StockPrice,d.TotalMoney,GETDATE(),b.CreateUserID,GETDATE(),d.AssetCode,2,d.ID,d.AssetClass,d.NCCode from SH_AssetInOutStockBillDetail d
left join SH_AssetInOutStockBill b on d.BillID=b.ID
where b.BPMIncident=@Incident  and B.BusType in (9101,9102,9103,9104,9105,9106)";
            }

            ParameterList parameterList = new ParameterList();
            parameterList.addParameter("@CheckStatus", CheckStatus.ToString());
            // The incident comes from the handler's TaskID, not from an argument.
            parameterList.addParameter("@Incident", System.Data.SqlDbType.VarChar, 50, base.TaskID);
            ReturnCode codeObj = DataSource.Execute(strSql, parameterList);
            return codeObj;

        }
    }
}
