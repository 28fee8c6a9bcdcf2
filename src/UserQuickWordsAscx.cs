/*
 * Reads and writes per-user quick phrases. UserQuickWords works on the BPM_Sys_UserQuickWords
 * table, using the NSDAOBase query helper for reads and hand-written parameterized SQL for updates
 * and inserts. UserQuickWordsEntity holds one row's values as returned by Query. Callers pass user
 * and row IDs as longs, and write methods return the ReturnCode from DataSource.Execute unchanged.
 */
using System;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using System.Data;
using COSystemLib;

namespace PrideNex
{

    /// <summary>
    /// 用户常用语
    /// </summary>
    public class UserQuickWords : NSDAOBase
    {
        public UserQuickWords()
        {
            // The database prefix from BPMDBSetting is part of TableName, which the base class
            // query and the SQL in UpdateContent and Add both use.
            this.TableName = BPMDBSetting.DBNameSql + "BPM_Sys_UserQuickWords";
        }

        /// <summary>
        /// 根据用户查询
        /// </summary>
        /// <param name="userID"></param>
        /// <returns></returns>
        public NSList<UserQuickWordsEntity> Query(long userID)
        {
            // userID is a long, so concatenating it yields a plain number in the condition. The
            // phrases come back ordered by CreateDate.
            string conditionSql = " and a.CreateUserID=" + userID;
            string orderSql = " CreateDate";
            return QueryByCondition<UserQuickWordsEntity>(conditionSql, orderSql);
        }

        /// <summary>
        /// 修改内容
        /// </summary>
        /// <param name="id"></param>
        /// <param name="content"></param>
        /// <returns></returns>
        public ReturnCode UpdateContent(long id, string content)
        {
            string sql = "update " + TableName + " set Content=@Content where ID=@ID";
            ParameterList list = new ParameterList();
            // Content is sent as NVarChar with size 500 and the ID as BigInt; the update touches
            // only the row with that ID.
            list.addParameter("@Content", SqlDbType.NVarChar, 500, content);
            list.addParameter("@ID", SqlDbType.BigInt, 0, id);
            return DataSource.Execute(sql, list);
        }

        /// <summary>
        /// 增加
        /// </summary>
        /// <param name="content"></param>
        /// <param name="userID"></param>
        /// <returns></returns>
        public ReturnCode Add(string content, long userID)
        {
            // New phrases always start with OrderID 0, and the insert supplies no CreateDate
            // value.
            string sql = "insert into " + TableName + "(Content,OrderID,CreateUserID)values(@Content,0,@CreateUserID)";
            ParameterList list = new ParameterList();
            list.addParameter("@Content", SqlDbType.NVarChar, 500, content);
            list.addParameter("@CreateUserID", SqlDbType.BigInt, 0, userID);

            return DataSource.Execute(sql, list);
        }
    }

    /// <summary>
    /// 用户常用语实体
    /// </summary>
    public class UserQuickWordsEntity : NSEntityBase
    {
        /// <summary>
        /// This class is a plain holder for one phrase row; each property just stores and returns
        /// its backing field with no validation.
        /// </summary>
        private string _ProcessName;
        /// <summary>
        /// 流程名称
        /// </summary>
        public string ProcessName
        {
            get { return _ProcessName; }
            set { _ProcessName = value; }
        }

        private string _Content;
        /// <summary>
        /// 内容
        /// </summary>
        public string Content
        {
            get { return _Content; }
            set { _Content = value; }
        }

        private int _OrderID;
        /// <summary>
        /// 排序
        /// </summary>
        public int OrderID
        {
            get { return _OrderID; }
            set { _OrderID = value; }
        }

        private DateTime _CreateDate;
        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreateDate
        {
            get { return _CreateDate; }
            set { _CreateDate = value; }
        }

        private long _CreateUserID;
        /// <summary>
        /// 创建人
        /// </summary>
        public long CreateUserID
        {
            get { return _CreateUserID; }
            set { _CreateUserID = value; }
        }
    }
}
