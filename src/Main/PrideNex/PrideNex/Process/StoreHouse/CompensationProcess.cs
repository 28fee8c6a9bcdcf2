using System;
using System.Data;
using System.Text;
using System.Xml;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;

namespace PrideNex.Process.StoreHouse
{
    /// <summary>
    /// 赔偿审批
    /// </summary>
    public class CompensationProcess:CustomBPMHandler
    {
        /// <summary>
        /// 自定义流程
        /// </summary>
        /// <param name="TaskID">任务ID</param>
        /// <param name="StepID">步骤ID</param>
        /// <param name="Method">操作类型</param>
        /// <param name="doc">页面XML</param>
        /// <param name="isSaved">是否保存过</param>
        /// <returns>返回提示信息</returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished,XmlDocument doc, string isSaved)
        {
            ReturnCode rc = new ReturnCode();
            rc.Code = 100;

            XmlNode FormDataNode = doc.SelectSingleNode("XForm/FormData");
            String CompensationID = GetNodeValueFromParentNode("CompensationID", FormDataNode);
            String DBID = GetNodeValueFromParentNode("DBID", FormDataNode);

            //流程第一步提交时更新领用明细
            if (StepName == "" || StepName == "发起人提交")
            {
                rc = new WyglClass.StoreHouseNew.Compensation().UpdatePlanTaskStatus(2,TaskID, CompensationID, DBID);
            }
            if (IsFinished == "1")
            {
                rc = new WyglClass.StoreHouseNew.Compensation().UpdatePlanTaskStatus(1, TaskID, CompensationID,DBID);
           
             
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

            string []strId=PublicFuction.CNullToStr(GetTaskPlanDetailID(this.TaskID)).Split(',');
            string CompensationID = strId[0];
            string DBID = strId[1];

            rc = new WyglClass.StoreHouseNew.Compensation().UpdatePlanTaskStatus(3, this.TaskID.ToString(), CompensationID, DBID);
            if (rc.Code < 0)
            {
                return rc.Summary;
            }


            return string.Empty;
        }

        /// <summary>
        /// 撤单状态更新
        /// </summary>
        /// <param name="fromBPM">工作流回调</param>
        /// <returns>返回执行结果</returns>
        public override string RecedeRestart(bool fromBPM)
        {
            ReturnCode rc = new ReturnCode();

            string[] strId = PublicFuction.CNullToStr(GetTaskPlanDetailID(this.TaskID)).Split(',');
            string CompensationID = strId[0];
            string DBID = strId[1];

            rc = new WyglClass.StoreHouseNew.Compensation().UpdatePlanTaskStatus(3, this.TaskID.ToString(), CompensationID, DBID);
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

            string[] strId = PublicFuction.CNullToStr(GetTaskPlanDetailID(this.TaskID)).Split(',');
            string CompensationID = strId[0];
            string DBID = strId[1];

            rc = new WyglClass.StoreHouseNew.Compensation().UpdatePlanTaskStatus(5, this.TaskID.ToString(), CompensationID, DBID);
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

            string[] strId = PublicFuction.CNullToStr(GetTaskPlanDetailID(this.TaskID)).Split(',');

            string CompensationID = strId[0];
            string DBID = strId[1];


            rc = new WyglClass.StoreHouseNew.Compensation().UpdatePlanTaskStatus(4, this.TaskID.ToString(), CompensationID, DBID);

            if (rc.Code < 0)
            {
                return rc.Summary;
            }
           
            return string.Empty;

        }

        public override string Approved()
        {
            ReturnCode rc = new ReturnCode();

            string[] strId = PublicFuction.CNullToStr(GetTaskPlanDetailID(this.TaskID)).Split(',');
      
            string CompensationID = strId[0];
            string DBID = strId[1];

            rc = new WyglClass.StoreHouseNew.Compensation().UpdatePlanTaskStatus(1, this.TaskID.ToString(), CompensationID, DBID);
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

        private string GetTaskPlanDetailID(int taskID)
        {
            StringBuilder strSql = new StringBuilder();
            string retvalue = string.Empty;

            strSql.Append("SELECT pc.CompensationID,pc.DBID  \r\n");

            strSql.Append("FROM " + BPMDBSetting.DBName + "..BPM_赔偿审批流程 pc WITH (NOLOCK) \r\n");
            strSql.Append("WHERE TaskID = @TaskID");
            ParameterList parame = new ParameterList();
            parame.addParameter("@TaskID", taskID.ToString());
            DataTable userDT = new DataTable();
            ReturnCode rc = COSystemLib.DataSource.Query(strSql.ToString(), parame, userDT);

            if (userDT != null && userDT.Rows.Count > 0)
            {
                retvalue = PublicFuction.CNullToStr(userDT .Rows [0][0]) + "," + PublicFuction.CNullToStr(userDT .Rows [0][1]);
            }


            return retvalue;
        }

    }
}
