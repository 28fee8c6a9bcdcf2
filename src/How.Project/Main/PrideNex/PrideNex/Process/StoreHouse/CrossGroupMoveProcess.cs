using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using System;
using System.Data;
using System.Text;
using System.Xml;

namespace PrideNex.Process.StoreHouse
{
    public class CrossGroupMoveProcess : CustomBPMHandler
    {

        #region 审批方法
        /// <summary>
        /// 自定义流程
        /// </summary>
        /// <param name="TaskID">任务ID</param>
        /// <param name="StepID">步骤ID</param>
        /// <param name="Method">操作类型</param>
        /// <param name="doc">页面XML</param>
        /// <param name="isSaved">是否保存过</param>
        /// <returns>返回提示信息</returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            ReturnCode rc = new ReturnCode();
            rc.Code = 100;

            XmlNode FormDataNode = doc.SelectSingleNode("XForm/FormData");
            String billId = GetNodeValueFromParentNode("billId", FormDataNode);
            String DBID = GetNodeValueFromParentNode("DBID", FormDataNode);
            //流程第一步提交时更新
            if (StepName == "" || StepName == "发起人提交")
            {
                rc = new WyglClass.StoreHouseNew.InOutStock().UpdateCrossGroupMoveStatus(2, TaskID, billId, DBID);
            }
            if (IsFinished == "1" && rc.Code >= 0)
            {
                //工作流审批完成时，将单据状态修改为审核
                rc = new WyglClass.StoreHouseNew.InOutStock().UpdateCrossGroupMoveStatus(1, TaskID, billId, DBID);
                //记录出库单
                if (rc.Code >= 0)
                    new WyglClass.StoreHouseNew.InOutStock().RecordCrossGroupOutBill(billId, DBID);
            }

            if (rc.Code < 0)
            {
                return rc.Summary;
            }
            return string.Empty;
        }
        /// <summary>
        /// 拒绝状态更新
        /// </summary>
        /// <param name="fromBPM">工作流回调</param>
        /// <returns>返回执行结果</returns>
        public override string PickBackRestart(bool fromBPM)
        {
            ReturnCode rc = new ReturnCode();
            string[] strId = PublicFuction.CNullToStr(GetTaskDetailID(this.TaskID)).Split(',');
            string billId = strId[0];
            string DBID = strId[1];
            rc = new WyglClass.StoreHouseNew.InOutStock().UpdateCrossGroupMoveStatus(3, this.TaskID.ToString(), billId, DBID);
            if (rc.Code < 0)
            {
                return rc.Summary;
            }
            return string.Empty;
        }
        /// <summary>
        /// 拒绝执行
        /// </summary>
        /// <param name="fromBPM">工作流回调</param>
        /// <returns>返回执行结果</returns>
        public override string Reject(bool fromBPM)
        {
            ReturnCode rc = new ReturnCode();
            string[] strId = PublicFuction.CNullToStr(GetTaskDetailID(this.TaskID)).Split(',');
            string billId = strId[0];
            string DBID = strId[1];
            //更新系统对应单据状态和流程状态 修改为拒绝
            rc = new WyglClass.StoreHouseNew.InOutStock().UpdateCrossGroupMoveStatus(4, this.TaskID.ToString(), billId, DBID);
            if (rc.Code < 0)
            {
                return rc.Summary;
            }
            return string.Empty;
        }
        /// <summary>
        /// 流程删除更新
        /// </summary>
        /// <param name="fromBPM">工作流回调</param>
        /// <returns>返回执行结果</returns>
        public override string TaskDelete(bool fromBPM)
        {
            ReturnCode rc = new ReturnCode();
            string[] strId = PublicFuction.CNullToStr(GetTaskDetailID(this.TaskID)).Split(',');
            string billId = strId[0];
            string DBID = strId[1];
            rc = new WyglClass.StoreHouseNew.InOutStock().UpdateCrossGroupMoveStatus(5, this.TaskID.ToString(), billId, DBID);
            if (rc.Code < 0)
            {
                return rc.Summary;
            }
            return string.Empty;
        }
        /// <summary>
        /// 通过
        /// </summary>
        public override string Approved()
        {
            ReturnCode rc = new ReturnCode();
            string[] strId = PublicFuction.CNullToStr(GetTaskDetailID(this.TaskID)).Split(',');
            string billId = strId[0];
            string DBID = strId[1];
            rc = new WyglClass.StoreHouseNew.InOutStock().UpdateCrossGroupMoveStatus(1, this.TaskID.ToString(), billId, DBID);
            //记录出库单
            if (rc.Code >= 0)
                new WyglClass.StoreHouseNew.InOutStock().RecordCrossGroupOutBill(billId, DBID);
            if (rc.Code < 0)
            {
                return rc.Summary;
            }
            return string.Empty;
        }
        /// <summary>
        /// 获取XML节点值
        /// </summary>
        /// <param name="nodeName">节点</param>
        /// <param name="parentNode">父节点</param>
        /// <returns>返回节点值</returns>
        private string GetNodeValueFromParentNode(string nodeName, XmlNode parentNode)
        {
            string nodeValue = "";
            if (parentNode != null)
            {
                foreach (XmlNode node in parentNode.ChildNodes)
                {
                    XmlNode tempNode = node.SelectSingleNode(nodeName);
                    if (tempNode != null)
                    {
                        string tempValue = tempNode.InnerText;
                        if (tempValue.Length > 0)
                        {
                            nodeValue = tempValue;
                            break;
                        }
                    }
                }
            }
            return nodeValue;
        }

        private string GetTaskDetailID(int taskID)
        {
            StringBuilder strSql = new StringBuilder();
            string retvalue = string.Empty;

            strSql.Append("SELECT billId,DBID  \r\n");

            strSql.Append("FROM " + BPMDBSetting.DBName + "..BPM_跨集团调拨出库审批流程 r\n");
            strSql.Append("WHERE TaskID = @TaskID");
            ParameterList parame = new ParameterList();
            parame.addParameter("@TaskID", taskID.ToString());
            DataTable userDT = new DataTable();
            ReturnCode rc = COSystemLib.DataSource.Query(strSql.ToString(), parame, userDT);

            if (userDT != null && userDT.Rows.Count > 0)
            {
                retvalue = PublicFuction.CNullToStr(userDT.Rows[0][0]) + "," + PublicFuction.CNullToStr(userDT.Rows[0][1]);
            }
            return retvalue;
        }

        /// <summary>
        /// 执行业务前，流程进入下一步骤前
        /// </summary>
        /// <param name="isBatchApproved"></param>
        /// <param name="Method">流程审批结果</param>
        /// <param name="doc">入参XML文档</param>
        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            return true;
        }

        public override bool BeforeReject(bool fromBPM)
        {
            return true;
        }
        #endregion
    }
}
