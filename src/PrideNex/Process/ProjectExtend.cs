/*
 * Acts as the BPM handler for the project-expansion approval process and keeps the status of a row
 * in ProjectExpand_Recommend in step with the approval task. GetRecInfo assembles the
 * recommendation's JSON for the form that starts the approval, using the base query plus four
 * child queries, each keyed by RecID. DoCustomBusiness runs when the form is submitted. The form's
 * ProjectID carries the RecID, and the method either marks the recommendation PASS or sets it to
 * AUDIT and records the BPM TaskID on it. TaskDelete and Reject later find the same row through
 * that stored TaskID, so they only take effect after DoCustomBusiness has saved it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Data;

using COSystemLib;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Ado;
using COSystemLib.Base;
using System.Xml;

namespace PrideNex.Process
{
    /// <summary>
    /// 项目拓展审批流程业务代理
    /// </summary>
    public class ProjectExtend : CustomBPMHandler
    {
        public ProjectExtend() { this.processName = "项目拓展审批流程"; }
        public ProjectExtend(int taskid) : base(taskid) { this.processName = "项目拓展审批流程"; }
        public ProjectExtend(int taskid, string processName) : base(taskid, processName) { }
        #region BPM对应函数

        /// <summary>
        /// 当BPM发起项目拓展审批时取推荐信息
        /// </summary>
        /// <param name="recID"></param>
        /// <returns></returns>
        public string GetRecInfo(int recID)
        {
            // Only a recommendation with exactly one matching row gets expanded. Otherwise nothing
            // comes before the closing characters appended at the end.
            DataTable dt = GetRecBaseInfo(recID);
            StringBuilder jsonSb = new StringBuilder();
            if (dt.Rows.Count == 1)
            {
                jsonSb.Append(PublicFunction.Data2Json(dt.Rows[0]));
                if (jsonSb.Length >= 2)
                {
                    // Drops the last two characters of the row's JSON so that extra properties can
                    // be appended inside the same object. The closing "}]" is written back after
                    // the child sections.
                    jsonSb.Remove(jsonSb.Length - 2, 2);
                }
                DataTable dtPosition = GetMapPoint(recID);
                if (dtPosition.Rows.Count > 0)
                {
                    // Each child section is added only when it has rows, so empty collections are
                    // left out of the JSON entirely.
                    jsonSb.Append(",MapPoints:");
                    jsonSb.Append(PublicFunction.Data2Json(dtPosition));
                }
                DataTable dtAttach = GetRecAttach(recID);
                if (dtAttach.Rows.Count > 0)
                {
                    jsonSb.Append(",Files:");
                    jsonSb.Append(PublicFunction.Data2Json(dtAttach));
                }
                DataTable dtNearBy = GetRecRegion(recID);
                if (dtNearBy.Rows.Count > 0)
                {
                    jsonSb.Append(",Regions:");
                    jsonSb.Append(PublicFunction.Data2Json(dtNearBy));
                }
                DataTable dtMarkets = GetRecAroundMarketInfo(recID);
                if (dtMarkets.Rows.Count > 0)
                {
                    jsonSb.Append(",Markets:");
                    jsonSb.Append(PublicFunction.Data2Json(dtMarkets));
                }
            }
            jsonSb.Append("}]");
            return jsonSb.ToString();
        }

        /// <summary>
        /// 获得基础推荐信息
        /// </summary>
        /// <param name="recID"></param>
        /// <returns></returns>
        public DataTable GetRecBaseInfo(int recID)
        {
            // The left joins keep the recommendation even when an area code or parameter value has
            // no match; the lookup name columns are then null. The two ParamTypeID filters pick
            // which parameter list translates Type and projectType.
            string sql = @"select r.*,ap.AreaName as ProvinceName,ac.AreaName as CityName,ad.AreaName as DistrictName, 
lk.ParamValueName as LandKindName,pt.ParamValueName as ProjectTypeName
from ProjectExpand_Recommend r 
left join System_Area ap on r.ProvinceID = ap.AreaCode
left join System_Area ac on r.CityID = ac.AreaCode
left join System_Area ad on r.CountyID = ad.AreaCode
left join System_ParamValue lk on lk.ParamTypeID='60501001' and lk.ParamValue = r.Type
left join System_ParamValue pt on pt.ParamTypeID='60501002' and pt.ParamValue = r.projectType 
where RecID= @RecID";
            ParameterList myParam = new ParameterList();
            myParam.addParameter("@RecID", SqlDbType.Int, 0, recID);
            DataTable dt = new DataTable();
            DataSource.Query(sql, myParam, dt);
            return dt;
        }

        /// <summary>
        /// 获得定位点
        /// </summary>
        /// <param name="recID"></param>
        /// <returns></returns>
        public DataTable GetMapPoint(int recID)
        {
            string sql = @"select Longitude,Latitude,[Type],Tips from ProjectExpand_RecommendPosition where RecID= @RecID";
            ParameterList myParam = new ParameterList();
            myParam.addParameter("@RecID", SqlDbType.Int, 0, recID);
            DataTable dt = new DataTable();
            DataSource.Query(sql, myParam, dt);
            return dt;
        }

        /// <summary>
        /// 获得附件
        /// </summary>
        /// <param name="recID"></param>
        /// <returns></returns>
        public DataTable GetRecAttach(int recID)
        {
            // The left join keeps attachment links whose file row is missing, with FileName and
            // URL null.
            string sql = @"select recf.*,f.FileName,f.URL from ProjectExpand_RecommendFiles  recf left join System_File f on recf.FileID = f.ID where recf.RecID=@RecID ";
            ParameterList myParam = new ParameterList();
            myParam.addParameter("@RecID", SqlDbType.Int, 0, recID);
            DataTable dt = new DataTable();
            DataSource.Query(sql, myParam, dt);
            return dt;
        }

        /// <summary>
        /// 获得周边配套表
        /// </summary>
        /// <param name="recID"></param>
        /// <returns></returns>
        public DataTable GetRecRegion(int recID)
        {
            // Rows with Status DELETE are soft-deleted and are excluded here and in the land query
            // below.
            string sql = @"select Title,Removing,Remark from ProjectExpand_FacilityNearby fn where fn.Status<>'DELETE' and fn.RecID = @RecID";
            ParameterList myParam = new ParameterList();
            myParam.addParameter("@RecID", SqlDbType.Int, 0, recID);
            DataTable dt = new DataTable();
            DataSource.Query(sql, myParam, dt);
            return dt;
        }

        /// <summary>
        /// 获得周边市场
        /// </summary>
        /// <param name="recID"></param>
        /// <returns></returns>
        public DataTable GetRecAroundMarketInfo(int recID)
        {
            string sql = @"select Title,Removing,LandArea,UseType,FAR,PriceTransfer,ToPriceStarting,ConstructionArea,Remark from ProjectExpand_LandNearby ln where Status<>'DELETE' and RecID = @RecID";
            ParameterList myParam = new ParameterList();
            myParam.addParameter("@RecID", SqlDbType.Int, 0, recID);
            DataTable dt = new DataTable();
            DataSource.Query(sql, myParam, dt);
            return dt;
        }

        public DataTable QueryByTaskID(int taskID)
        {            
            // The BPM database name prefix comes from BPMDBSetting and is concatenated in front of
            // the table name, so the form table can live in another database.
            string sql = @"select * from  " + BPMDBSetting.DBNameSql + "BPM_ProjectExpandApproval where TaskID = @TaskID";
            ParameterList paramList = new ParameterList();
            paramList.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, taskID);
            System.Data.DataTable dt = new System.Data.DataTable();
            COSystemLib.DataSource.Query(sql, paramList, dt);
            return dt;
        }

        /// <summary>
        /// 审批完成回过来改变推荐的状态
        /// </summary>
        /// <param name="TaskID"></param>
        /// <param name="StepID"></param>
        /// <param name="Method"></param>
        /// <param name="IsFinished"></param>
        /// <param name="doc"></param>
        /// <param name="isSaved"></param>
        /// <returns></returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            // ProjectID in the form data holds the RecID of the recommendation being approved.
            XmlNode node = doc.SelectSingleNode("XForm/FormData/BPM_ProjectExpandApproval/ProjectID");
            int projID;
            // IsFinished "1" with a non-empty ProjectID means the task has passed. Convert.ToInt32
            // throws if the text is not numeric.
            if (IsFinished.Equals("1") && node != null && !node.InnerText.Equals(""))//通过
            {
                projID = Convert.ToInt32(node.InnerText);
                return WorkFlowFinish(projID);

            }
            else //被审核打回重做
            {
                // The recommendation is moved to AUDIT only when the step is unfinished and TaskID
                // is neither empty nor -1, because the TaskID saved here is what TaskDelete and
                // Reject search by later.
                if (IsFinished.Equals("0") && node != null && !node.InnerText.Equals("") && !TaskID.Equals("") && !TaskID.Equals("-1"))
                {
                    projID = Convert.ToInt32(node.InnerText);
                    ReturnCode rc = UpdateRecInfo(projID, Convert.ToInt32(TaskID));
                    // A return code of 100 is treated as success. Any other code sends the message
                    // back to BPM, and an empty string is returned on success.
                    if (rc.Code != 100)
                    {
                        return rc.Message;
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// 把BPM的TaskID更新到推荐中
        /// </summary>
        /// <param name="id"></param>
        /// <param name="tid"></param>
        /// <returns></returns>
        private ReturnCode UpdateRecInfo(int id, int tid)
        {
            // Records the TaskID on the recommendation along with the status change so that later
            // callbacks can locate it without the form.
            string sql = @"update ProjectExpand_Recommend set RecStatus='AUDIT', TaskID = @TaskID where RecID = @RecID";
            ParameterList myParam = new ParameterList();
            myParam.addParameter("@RecID", SqlDbType.Int, 0, id);
            myParam.addParameter("@TaskID", SqlDbType.Int, 0, tid);
            return DataSource.Execute(sql, myParam);
        }

        /// <summary>
        /// Sets the status of every recommendation that carries the given BPM TaskID. It returns ""
        /// when the code is 100 and the summary text otherwise.
        /// </summary>
        private string UpdateRecState(string state, int taskID)
        {
            string sql = @"update ProjectExpand_Recommend set RecStatus=@RecStatus where TaskID = @TaskID";
            ParameterList myParam = new ParameterList();
            myParam.addParameter("@TaskID", SqlDbType.Int, 0, taskID);
            myParam.addParameter("@RecStatus", SqlDbType.VarChar, 50, state);
            ReturnCode rc = DataSource.Execute(sql, myParam);
            if (rc.Code == 100)
            {
                return "";
            }
            else
            {
                return rc.Summary;
            }
        }

        /// <summary>
        /// 根据推荐的进度变化而变化产品推荐的状态
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        private string WorkFlowFinish(int id)
        {
            // Selected by RecID rather than TaskID because the finished form provides the RecID
            // directly.
            string sql = @"update ProjectExpand_Recommend set RecStatus='PASS' where RecID = @RecID";
            ParameterList myParam = new ParameterList();
            myParam.addParameter("@RecID", SqlDbType.Int, 0, id);
            ReturnCode rc = DataSource.Execute(sql, myParam);
            if (rc.Code == 100)
            { return ""; }
            else
            {
                return rc.Summary;
            }
        }
        /// <summary>
        /// 在审批删除任务的时候产品推荐的状态达到初稿
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {
            // Uses the handler's own TaskID, so the task must already have been written to the
            // recommendation through UpdateRecInfo.
            return UpdateRecState("INITIALIZE", TaskID);
        }
        /// <summary>
        /// 被打回重做的时候保持产品推荐的状态为已提交
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string Reject(bool fromBPM)
        {

            return UpdateRecState("LOCK", TaskID);
        }
        
        #endregion
    }
}
