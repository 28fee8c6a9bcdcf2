using System.Data;
using COSystemLib.Base;

namespace COSystemLib.Ado
{
    /// <summary>
    /// 本系统所属公司（表 System_Company）
    /// </summary>
    public class SystemCompany
    {
        /// <summary>
        /// 当前公司
        /// </summary>
        public static SystemCompany Company
        {
            get { return new SystemCompany(); }
        }

        public int CompanyID
        {
            get
            {
                DataTable dt = new DataTable();
                DataSource.Query("SELECT TOP 1 CompanyID FROM System_Company WITH(NOLOCK)", null, dt);
                return dt.Rows.Count > 0 ? PublicFuction.CNullToInt(dt.Rows[0]["CompanyID"]) : 0;
            }
        }
    }
}
