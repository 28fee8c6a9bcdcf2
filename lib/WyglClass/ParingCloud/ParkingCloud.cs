using System.Data;
using System.Data.SqlClient;
using COSystemLib;
using COSystemLib.Base;

namespace WyglClass.ParingCloud
{
    /// <summary>
    /// 停车云：把车位收费数据记入分区库的停车系统同步（由 Wygl_ParkingCloud_PostData 排队推送）
    /// </summary>
    public class ParkingCloud
    {
        private readonly string connStr;

        /// <param name="ConnStr">分区库连接串（加密）</param>
        public ParkingCloud(string ConnStr)
        {
            connStr = ConnStr;
        }

        /// <summary>
        /// 推送开发商车位数据
        /// </summary>
        public ReturnCode PostDataToParkingSystemDevelop(int PostType, long HouseID, int ChargeType, int IsDelete, long BusinessID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@PostType", SqlDbType.Int, 0, PostType);
            pl.addParameter("@HouseID", SqlDbType.BigInt, 0, HouseID);
            pl.addParameter("@ChargeType", SqlDbType.Int, 0, ChargeType);
            pl.addParameter("@IsDelete", SqlDbType.Int, 0, IsDelete);
            pl.addParameter("@BusinessID", SqlDbType.BigInt, 0, BusinessID);
            return DataSource.RunProc(new SqlConnection(PublicFuction.Decrypt(connStr)), "Wygl_ParkingCloud_PostData", pl, new DataTable());
        }
    }
}
