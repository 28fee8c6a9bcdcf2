using System.Collections;
using System.Data;
using System.Linq;
using COSystemLib;
using COSystemLib.Base;

namespace ServiceLib.CallCenter
{
    /// <summary>
    /// 呼叫中心来电记录状态
    /// </summary>
    public enum RecordStatus
    {
        /// <summary>新建</summary>
        Created = 0,
        /// <summary>处理中</summary>
        Processing = 1,
        /// <summary>已完成</summary>
        Complete = 2
    }

    /// <summary>
    /// 呼叫中心来电记录：CRM_Record
    /// </summary>
    public class Record
    {
        /// <summary>
        /// 按字段表保存记录
        /// </summary>
        public ReturnCode Save(Hashtable ht, long ID)
        {
            ParameterList pl = PublicFunction.Hashtable2PlNoTrans(ht);
            pl.addParameter("@ID", SqlDbType.BigInt, 0, ID);
            return DataSource.Execute("UPDATE CRM_Record SET " + string.Join(",", ht.Keys.Cast<object>().Select(k => k + "=@" + k)) + " WHERE ID=@ID", pl);
        }
    }
}
