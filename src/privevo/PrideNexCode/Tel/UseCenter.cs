/*
 * Wraps a BPMAttach.Attach web-service client for call-center reporting and attendance figures.
 * The constructor reads the service URL from parameter "90100582", value "1". If the URL is empty,
 * it shows a setup message and leaves Url unset. The report methods pass dates and a work group or
 * agent ID straight to the client. TotalSatisfyRate rescales its result, and CallDuration replaces
 * any failure with 0.
 */
using System;
using System.Data;
using COSystemLib;
using COSystemLib.Ado;
using COSystemLib.Base;
using Newtonsoft.Json;

namespace PrideNex
{
    /// <summary>
    /// 电话中心
    /// </summary>
    public class CallCenter
    {
        /// <summary>
        /// 工单记录
        /// </summary>
        public BPMAttach.Attach Attach = new BPMAttach.Attach();

        public CallCenter()
        {
            string strURL = new SystemParamValue().getParamValue("90100582", "1");

            if (string.IsNullOrEmpty(strURL))
            {
                // Returns before Url is assigned, so the object is still created but the client
                // has no address from this parameter.
                PublicFuction.PopMsg("系统还没有配置对应的Web服务地址！请到设置中心->系统设置->参数设置中配置相关参数！");
                return;
            }                
            Attach.Url = strURL;
        }

        #region 300报表数据抽取

        /// <summary>
        /// 第一类叫修总评价满意度
        /// </summary>
        /// <param name="BeginDate"></param>
        /// <param name="EndDate"></param>
        public double TotalSatisfyRate(DateTime BeginDate, DateTime EndDate, string strWGId)
        {
            // The service's fraction is multiplied by 100 to give a percentage, so 0.875 becomes
            // 87.5.
            return Attach.TotalSatisfyRate(BeginDate, EndDate, strWGId) * 100;
        }

        /// <summary>
        /// 客户总通话时间
        /// </summary>
        /// <param name="BeginDate"></param>
        /// <param name="EndDate"></param>
        /// <param name="strWGId"></param>
        /// <returns></returns>
        public int CallDuration(DateTime BeginDate, DateTime EndDate, string strWGId)
        {
            try
            {
                // Any exception from the service, including an unset Url, returns 0, which cannot
                // be told apart from a real zero duration.
                return Attach.CallDuration(BeginDate, EndDate, strWGId);        
            }
            catch
            {
                return 0;
            }            
        }


        /// <summary>
        /// 需求290日期 //按时间段计算工单数
        /// </summary>
        /// <param name="BeginDate"></param>
        /// <param name="EndDate"></param>
        public DataSet CallPeriodNum(DateTime BeginDate, DateTime EndDate, string strWGId)
        {
            return Attach.CallPeriodNum(BeginDate, EndDate, strWGId);
        }

        /// <summary>
        /// 每天工单个数
        /// </summary>
        /// <param name="BeginDate"></param>
        /// <param name="EndDate"></param>
        public DataSet CallEveryDayNum(DateTime BeginDate, DateTime EndDate, string strWGId)
        {
            return Attach.CallEveryDayNum(BeginDate, EndDate, strWGId);
        }

        #endregion

        #region

        /// <summary>
        /// 考勤统计(去重启,正常的考勤统计)
        /// 需求220
        /// </summary>
        /// <param name="BeginDate"></param>
        /// <param name="EndDate"></param>
        public DataSet AgentOpAttendCheck(string BeginDate, string EndDate, string AgentID)
        {
            // Dates are passed as strings here, unlike the DateTime reports above.
            return Attach.AgentOpAttendCheck(BeginDate, EndDate, AgentID);
        }
        
        
        #endregion
           
    }
}
