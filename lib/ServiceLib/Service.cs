using System;
using System.Collections;
using System.Data;
using System.Linq;
using COSystemLib;
using COSystemLib.Base;

namespace ServiceLib
{
    /// <summary>
    /// 工单（报事）：SR_Services
    /// </summary>
    public class Service
    {
        /// <summary>
        /// 按条件查询工单
        /// </summary>
        /// <param name="strWhere">附加条件，如 " And A.ID=1"</param>
        public DataTable findService(string strWhere)
        {
            string strSql = "SELECT A.* FROM SR_Services A WITH(NOLOCK) WHERE 1=1 " + strWhere;
            DataTable dt = new DataTable();
            DataSource.Query(strSql, null, dt);
            return dt;
        }

        /// <summary>
        /// 新增工单，返回新工单ID（存储过程 SR_Services_Add 返回新ID）
        /// </summary>
        public long add(long PrecinctID, string CustomerID, string CustomerTypeID, string CustomerName, string CustomerRoomID,
            string CustomerRoomName, string ContactName, string ContactPhone, string ContactAddress, string AgentName,
            string AgentPhoto, int ServiceTypeID, string ServiceLevelID, string Sources, string Title, string Content,
            DateTime AppointDate, DateTime ExpectedDate, DateTime ReceptionDate, int ReceptionUserID, int CustomerManager,
            string Annex, string RecordingAnnex, decimal Costs, string IsRepeat, string RelatedServicesID, DateTime CreateDate,
            int CreateUserID, string Remark, string HouseType, string ItemTypeID, string FlowID, string LeaderRemark, string ServicesID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PrecinctID);
            pl.addParameter("@CustomerID", SqlDbType.VarChar, 50, CustomerID);
            pl.addParameter("@CustomerTypeID", SqlDbType.VarChar, 50, CustomerTypeID);
            pl.addParameter("@CustomerName", SqlDbType.NVarChar, 100, CustomerName);
            pl.addParameter("@CustomerRoomID", SqlDbType.VarChar, 50, CustomerRoomID);
            pl.addParameter("@CustomerRoomName", SqlDbType.NVarChar, 200, CustomerRoomName);
            pl.addParameter("@ContactName", SqlDbType.NVarChar, 50, ContactName);
            pl.addParameter("@ContactPhone", SqlDbType.VarChar, 50, ContactPhone);
            pl.addParameter("@ContactAddress", SqlDbType.NVarChar, 200, ContactAddress);
            pl.addParameter("@AgentName", SqlDbType.NVarChar, 50, AgentName);
            pl.addParameter("@AgentPhoto", SqlDbType.VarChar, 50, AgentPhoto);
            pl.addParameter("@ServiceTypeID", SqlDbType.Int, 0, ServiceTypeID);
            pl.addParameter("@ServiceLevelID", SqlDbType.VarChar, 50, ServiceLevelID);
            pl.addParameter("@Sources", SqlDbType.VarChar, 50, Sources);
            pl.addParameter("@Title", SqlDbType.NVarChar, 200, Title);
            pl.addParameter("@Content", SqlDbType.NVarChar, 4000, Content);
            pl.addParameter("@AppointDate", SqlDbType.DateTime, 0, AppointDate);
            pl.addParameter("@ExpectedDate", SqlDbType.DateTime, 0, ExpectedDate);
            pl.addParameter("@ReceptionDate", SqlDbType.DateTime, 0, ReceptionDate);
            pl.addParameter("@ReceptionUserID", SqlDbType.Int, 0, ReceptionUserID);
            pl.addParameter("@CustomerManager", SqlDbType.Int, 0, CustomerManager);
            pl.addParameter("@Annex", SqlDbType.VarChar, 500, Annex);
            pl.addParameter("@RecordingAnnex", SqlDbType.VarChar, 500, RecordingAnnex);
            pl.addParameter("@Costs", SqlDbType.Decimal, 0, Costs);
            pl.addParameter("@IsRepeat", SqlDbType.VarChar, 10, IsRepeat);
            pl.addParameter("@RelatedServicesID", SqlDbType.VarChar, 50, RelatedServicesID);
            pl.addParameter("@CreateDate", SqlDbType.DateTime, 0, CreateDate);
            pl.addParameter("@CreateUserID", SqlDbType.Int, 0, CreateUserID);
            pl.addParameter("@Remark", SqlDbType.NVarChar, 500, Remark);
            pl.addParameter("@HouseType", SqlDbType.VarChar, 50, HouseType);
            pl.addParameter("@ItemTypeID", SqlDbType.VarChar, 50, ItemTypeID);
            pl.addParameter("@FlowID", SqlDbType.VarChar, 50, FlowID);
            pl.addParameter("@LeaderRemark", SqlDbType.NVarChar, 500, LeaderRemark);
            pl.addParameter("@ServicesID", SqlDbType.VarChar, 50, ServicesID);

            DataTable dt = new DataTable();
            ReturnCode rc = DataSource.RunProc("SR_Services_Add", pl, dt);
            if (rc.Code < 0)
            {
                throw new Exception(rc.Summary);
            }
            return dt.Rows.Count > 0 ? PublicFuction.CNullToInt64(dt.Rows[0][0]) : 0;
        }

        /// <summary>
        /// 按字段表修改工单
        /// </summary>
        public ReturnCode UpdateService(long ID, Hashtable ht)
        {
            ParameterList pl = PublicFunction.Hashtable2PlNoTrans(ht);
            pl.addParameter("@ID", SqlDbType.BigInt, 0, ID);
            return DataSource.Execute("UPDATE SR_Services SET " + string.Join(",", ht.Keys.Cast<object>().Select(k => k + "=@" + k)) + " WHERE ID=@ID", pl);
        }
    }
}
