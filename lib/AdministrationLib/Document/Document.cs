using System.Collections;
using System.Data;
using COSystemLib;
using COSystemLib.Base;

namespace AdministrationLib.Document
{
    /// <summary>
    /// 公文
    /// </summary>
    public class Document
    {
        /// <summary>
        /// 发文：保存公文并按主送、抄送人员和部门生成接收记录（存储过程 Office_Document_Send，返回公文ID）
        /// </summary>
        /// <param name="ht">公文字段</param>
        /// <param name="ChiefRelateUserID">主送人ID，逗号分隔</param>
        /// <param name="ChiefRelateDepID">主送部门ID，逗号分隔</param>
        /// <param name="MinorRelateUserID">抄送人ID，逗号分隔</param>
        /// <param name="MinorRelateDepID">抄送部门ID，逗号分隔</param>
        /// <param name="DraftID">公文ID</param>
        public ReturnCode Send(Hashtable ht, string ChiefRelateUserID, string ChiefRelateDepID, string MinorRelateUserID, string MinorRelateDepID, out long DraftID)
        {
            DraftID = 0;
            ParameterList pl = PublicFunction.Hashtable2PlNoTrans(ht);
            pl.addParameter("@ChiefRelateUserID", SqlDbType.VarChar, 4000, ChiefRelateUserID);
            pl.addParameter("@ChiefRelateDepID", SqlDbType.VarChar, 4000, ChiefRelateDepID);
            pl.addParameter("@MinorRelateUserID", SqlDbType.VarChar, 4000, MinorRelateUserID);
            pl.addParameter("@MinorRelateDepID", SqlDbType.VarChar, 4000, MinorRelateDepID);
            DataTable dt = new DataTable();
            ReturnCode rc = DataSource.RunProc("Office_Document_Send", pl, dt);
            if (rc.Code >= 0 && dt.Rows.Count > 0)
            {
                DraftID = PublicFuction.CNullToInt64(dt.Rows[0][0]);
            }
            return rc;
        }
    }
}
