using System.Data;
using COSystemLib.Base;

namespace COSystemLib.Ado
{
    /// <summary>
    /// 系统参数（表 System_ParamValue：ParamTypeID, ParamValueID, ParamValueName, ParamValue）
    /// </summary>
    public class SystemParamValue
    {
        /// <summary>
        /// 取参数值，没有时为空串
        /// </summary>
        public string getParamValue(string typeID, string valueID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@ParamTypeID", SqlDbType.BigInt, 0, typeID);
            pl.addParameter("@ParamValueID", SqlDbType.BigInt, 0, valueID);
            DataTable dt = new DataTable();
            DataSource.Query("SELECT ParamValue FROM System_ParamValue WITH(NOLOCK) WHERE ParamTypeID = @ParamTypeID AND ParamValueID = @ParamValueID", pl, dt);
            return dt.Rows.Count > 0 ? PublicFuction.CNullToStr(dt.Rows[0]["ParamValue"]) : "";
        }

        public string GetParamValue(long typeID, int valueID)
        {
            return getParamValue(typeID.ToString(), valueID.ToString());
        }

        /// <summary>
        /// 某类型的全部参数
        /// </summary>
        public DataTable findByType(string typeID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@ParamTypeID", SqlDbType.BigInt, 0, typeID);
            DataTable dt = new DataTable();
            DataSource.Query("SELECT * FROM System_ParamValue WITH(NOLOCK) WHERE ParamTypeID = @ParamTypeID ORDER BY OrderId", pl, dt);
            return dt;
        }

        public DataTable queryParam(long typeID)
        {
            return findByType(typeID.ToString());
        }

        /// <summary>
        /// 按条件查询参数，条件以 " and ..." 开头
        /// </summary>
        public DataTable queryParam(string condition)
        {
            DataTable dt = new DataTable();
            DataSource.Query("SELECT * FROM System_ParamValue WITH(NOLOCK) WHERE 1=1 " + condition, null, dt);
            return dt;
        }
    }
}
