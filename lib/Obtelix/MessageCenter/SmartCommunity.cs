// Obtelix.MessageCenter：智慧社区（停车场）接口，地址取分库的 System_ParamValue 90100914/1
using System.Data;
using System.Data.SqlClient;
using COSystemLib;
using COSystemLib.Base;
using Newtonsoft.Json.Linq;
using Obtelix.Interface;

namespace Obtelix.MessageCenter.Bus
{
    public class SmartCommunity
    {
        private string connStr;

        /// <param name="ConnStr">分库连接串（加密）</param>
        public SmartCommunity(string ConnStr)
        {
            connStr = ConnStr;
        }

        /// <summary>
        /// 把 JSON 报文发到智慧社区的 api，对方返回错误时抛出异常
        /// </summary>
        public void Post2Community(string json, string method, string api)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@ParamTypeID", SqlDbType.BigInt, 0, 90100914);
            pl.addParameter("@ParamValueID", SqlDbType.BigInt, 0, 1);
            DataTable dt = new DataTable();
            DataSource.Query(new SqlConnection(PublicFuction.Decrypt(connStr)), "SELECT ParamValue FROM System_ParamValue WITH(NOLOCK) WHERE ParamTypeID = @ParamTypeID AND ParamValueID = @ParamValueID", pl, dt);
            string url = dt.Rows.Count > 0 ? PublicFuction.CNullToStr(dt.Rows[0]["ParamValue"]) : "";
            JObject data = JObject.Parse(json);
            data["method"] = method;
            WebPost.PostJson(url + api, data);
        }
    }
}

namespace Obtelix.MessageCenter.Model
{
    public class Erp2SmartCommunityHD
    {
        /// <summary>
        /// 车位在线收费
        /// </summary>
        public class chargeOnlineObj
        {
            public int money { get; set; }
            public string chargeType { get; set; }
            public int chargeNum { get; set; }
            public string carNum { get; set; }
            public string carportCode { get; set; }
            public string carportErpId { get; set; }
            public int chargeMode { get; set; }
            public string validEndTime { get; set; }
            public string validStartDate { get; set; }
            public string serialNumber { get; set; }
            public string courtId { get; set; }
            public string precinctShortName { get; set; }
            public string courtErpId { get; set; }
        }
    }
}
