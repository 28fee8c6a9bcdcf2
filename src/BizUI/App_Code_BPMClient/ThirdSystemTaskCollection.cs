/*
 * Gathers to-do items from outside the workflow engine and appends them to a task list. The
 * sources are items from InterfaceHelper, items from HotentInterface (mobile requests only) and
 * unfinished rows of the ThirdSystemTasks table. FromMobile, set through the constructor, decides
 * which sources and row filters apply, while the static IsAddThirdSystemTask flag and per-user
 * menu rights gate the interface sources. AddTask inserts rows into that table, UpdateThirdTask
 * marks them done and logs the change, and QueryHistory and QueryLog read past records through
 * stored procedures. The list and count methods always work for the signed-in user taken from
 * SystemUsers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Data;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado;
using COSystemLib.BPMWorkFlow;
using BPM;
using Obtelix.Interface.CloudCustomerPlatform;
using COSystemLib.Log;
using Obtelix.Interface;


namespace PrideNex.Client
{

    /// <summary>
    /// 第三方表单
    /// </summary>
    public class ThirdSystemTaskCollection
    {

        /// <summary>
        /// Shared by every instance because it is static; AddThirdSystemTask writes the FromMobile
        /// value to it on each call.
        /// </summary>
        private static ILogger dbLog = new DBLogger();
        /// <summary>
        /// Read once, when the type is first initialized, from system parameter "90100900" with "1"
        /// as the default; a later change to that parameter does not reach this flag until the
        /// application domain restarts.
        /// </summary>
        static System.Boolean IsAddThirdSystemTask = (new SystemParamValue().getParamValue("90100900", "1") == "1") ? true : false;
        /// <summary>
        /// 1 selects the mobile behaviour; the code tests only for == 1, so any other value takes
        /// the desktop paths.
        /// </summary>
        private int _fromMobile = 0;
        public ThirdSystemTaskCollection()
        {
            // The parameterless constructor always uses the desktop paths.
            FromMobile = 0;
        }
        public ThirdSystemTaskCollection(int ISFromMobile)
        {
            // Pass 1 for mobile requests; this changes the sources, the row filters and the choice
            // of DealUrl in AddThirdSystemTask and GetThirdSystemTaskCount.
            FromMobile = ISFromMobile;
        }

        public int FromMobile
        {
            get
            {
                return _fromMobile;
            }
            set
            {
                _fromMobile = value;
            }
        }
        #region  业务相关逻辑
        /// <summary>
        /// 增加一个任务
        /// </summary>
        public ReturnCode AddTask(Hashtable ht)
        {
            // Each key of ht becomes a column of ThirdSystemTasks and each value becomes an
            // NVarChar parameter. The hashtable must hold at least one entry: with none, the
            // Substring(0, -1) calls below throw ArgumentOutOfRangeException. A null value throws
            // at Value.ToString().
            string sqlstr = string.Empty;
            StringBuilder columnStr = new StringBuilder();
            StringBuilder valueStr = new StringBuilder();
            ParameterList parms = new ParameterList();
            int index = 0;

            IDictionaryEnumerator dics = ht.GetEnumerator();
            while (dics.MoveNext())
            {
                // The column name and its @p placeholder are appended in the same pass, so columns
                // and values stay aligned whatever order the hashtable yields. Any "]" left after
                // CStrToSqlStr is doubled so the name stays inside its brackets.
                columnStr.Append("[" + PublicFuction.CStrToSqlStr(dics.Key.ToString()).Replace("]", "]]") + "],");
                valueStr.Append("@p" + index + ",");
                parms.addParameter("@p" + index, SqlDbType.NVarChar, 0, dics.Value.ToString());
                index++;

            }
            // Trims the trailing comma from both lists. For example, {Title, DealAccount} gives
            // "Insert into ThirdSystemTasks ([Title],[DealAccount]) Values(@p0,@p1)", with the
            // column order following hashtable enumeration.
            sqlstr = "Insert into ThirdSystemTasks (" + columnStr.ToString().Substring(0, columnStr.ToString().Length - 1) + ") Values(" + valueStr.ToString().Substring(0, valueStr.ToString().Length - 1) + ")";
            return DataSource.Execute(sqlstr, parms);
        }

        /// <summary>
        /// 获取当前人的何天待办列表(ThirdSystemTasks表中的未处理记录)
        /// </summary>
        /// <param name="Account">账号</param>
        /// <returns></returns>
        protected DataTable GetTaskLists(string Account)
        {
            DataSet ds = new DataSet();
            // Mobile list: unfinished rows (Status=0) of this account, leaving out rows flagged
            // IsMobileNotShow.
            string sqlstr = "select * from  ThirdSystemTasks with(nolock) where DealAccount='" + PublicFuction.CStrToSqlStr(Account) + "' and Status=0 and IsMobileNotShow = 0 ";
            DataSource.Query(sqlstr, ds);
            return ds.Tables[0];
        }

        /// <summary>
        /// 总的个数
        /// </summary>
        /// <param name="Account"></param>
        /// <returns></returns>
        protected int GetTaskListsCount(string Account)
        {
            DataSet ds = new DataSet();
            string sqlstr = "select count(1) from  ThirdSystemTasks with(nolock) where DealAccount='" + PublicFuction.CStrToSqlStr(Account) + "' and Status=0 and IsMobileNotShow = 0 ";
            DataSource.Query(sqlstr, ds);
            // Reads the single count cell; GetTaskListsCount uses the same WHERE clause as
            // GetTaskLists so that count and list agree.
            return PublicFuction.CNullToInt(ds.Tables[0].Rows[0][0]);
        }

        /// <summary>
        /// 获取当前人的何天待办列表(ThirdSystemTasks表中的未处理记录)
        /// </summary>
        /// <param name="Account">账号</param>
        /// <returns></returns>
        protected DataTable GetTaskListsAll(string Account)
        {
            DataSet ds = new DataSet();
            // Desktop list: the same as GetTaskLists but without the IsMobileNotShow filter, so it
            // can return more rows.
            string sqlstr = "select * from  ThirdSystemTasks with(nolock) where DealAccount='" + PublicFuction.CStrToSqlStr(Account) + "' and Status=0 ";
            DataSource.Query(sqlstr, ds);
            return ds.Tables[0];
        }

        /// <summary>
        /// 总的条数
        /// </summary>
        /// <param name="Account"></param>
        /// <returns></returns>
        protected int GetTaskListsAllCount(string Account)
        {
            DataSet ds = new DataSet();
            string sqlstr = "select count(1) from  ThirdSystemTasks with(nolock) where DealAccount='" + PublicFuction.CStrToSqlStr(Account) + "' and Status=0 ";
            DataSource.Query(sqlstr, ds);
            // Count that matches GetTaskListsAll, used by GetThirdSystemTaskCount on the desktop
            // path.
            return PublicFuction.CNullToInt(ds.Tables[0].Rows[0][0]);
        }

        /// <summary>
        /// 获取任务列表集合
        /// </summary>
        /// <param name="mytasklistNew">当前任务列表</param>
        /// <returns></returns>
        public NSBPMTaskListCollection AddThirdSystemTask(NSBPMTaskListCollection mytasklistNew)
        {
            // Items are appended in a fixed order: InterfaceHelper items, then HotentInterface
            // items, then table rows. The collection passed in is changed in place and also
            // returned.
            if (IsAddThirdSystemTask)
            {
                // A menu-right check for the current user; without right "6027", InterfaceHelper
                // is not called at all.
                if ((new SystemMenu()).IsMenuRightByUserID(SystemUsers.UserID, "6027"))
                {
                    List<InterfaceHelper.DataItem> listItem = new List<InterfaceHelper.DataItem>();
                    listItem = (new InterfaceHelper()).GetWaitTaskList();
                    for (int i = 0; i < listItem.Count; i++)
                    {
                        NSBPMTaskListItem item = new NSBPMTaskListItem();
                        item.CreateAt = Convert.ToDateTime(listItem[i].beginTime);
                        item.ReceiveAt= Convert.ToDateTime(listItem[i].beginTime);
                        item.Description = listItem[i].Title;
                        item.StepName = listItem[i].curNodeName;
                        item.OwnerPosition = listItem[i].createUser;
                        item.AgentAccount = "";
                        // Each third-party item gets TaskID 1, so TaskID cannot tell these items
                        // apart.
                        item.TaskID = 1;
                        item.ProcessName = listItem[i].workType;
                        item.SerialNum = "";
                        // Maps warningType to urgency: a number above 2 becomes 2, and anything
                        // else, including 0 to 2, becomes 1. For example, "3" gives 2 and "2"
                        // gives 1.
                        item.Extend.UrgentLevel = COSystemLib.Base.PublicFuction.CNullToInt(listItem[i].warningType) > 2 ? 2 : 1; //紧急程度设定high
                        item.Extend.TaskSource = "客诉工单"; //任务来源自定义
                        // The external URL is URL-encoded into the reurl query value, so its own
                        // "&" and "?" do not split the MenuProxy query string.
                        item.Extend.DealUrl = "/MainUI/MenuProxy.aspx?SystemFlag=CloudCustomer&reurl=" + System.Web.HttpUtility.UrlEncode(listItem[i].dealUrl);
                        mytasklistNew.InterAdd(item);
                    }
                }
            }

            dbLog.LogMessage("FromMobile=" + FromMobile);
            // HotentInterface items are added only for mobile requests from users holding menu
            // right "77100".
            if (FromMobile == 1)
            {
                if ((new SystemMenu()).IsMenuRightByUserID(SystemUsers.UserID, "77100"))
                {
                    dbLog.LogMessage( "进入宏天待办获取");
                    HotentInterface ei = new HotentInterface();
                    List<HotentInterface.RowItem> listItem = ei.getTodo();
                    for (int i = 0; i < listItem.Count; i++)
                    {
                        NSBPMTaskListItem item = new NSBPMTaskListItem();
                        // Convert.ToDateTime throws on an unparseable createTime, which stops the
                        // whole method before the table rows are added.
                        item.CreateAt = Convert.ToDateTime(listItem[i].createTime);
                        item.ReceiveAt = Convert.ToDateTime(listItem[i].createTime);
                        item.Description = listItem[i].subject;
                        item.StepName = listItem[i].name;
                        item.OwnerPosition = listItem[i].creator;
                        item.AgentAccount = "";
                        item.TaskID = 1;
                        item.ProcessName = listItem[i].procDefName;
                        item.SerialNum = "";
                        // Every item from this source gets urgency 2, whatever its data says.
                        item.Extend.UrgentLevel =  2; //紧急程度设定high
                        item.Extend.TaskSource = "宏天待办"; //任务来源自定义宏天流程
                        // mbUrl is used as given, with no MenuProxy wrapping or encoding, unlike
                        // the InterfaceHelper items.
                        item.Extend.DealUrl = listItem[i].mbUrl;
                        mytasklistNew.InterAdd(item);
                    }
                }
            }
            DataTable dt;
            // Mobile reads the filtered list and desktop reads every unfinished row of the
            // account.
            if (FromMobile == 1)
            {
                dt = this.GetTaskLists(SystemUsers.Account);
            }
            else
            {
                dt = this.GetTaskListsAll(SystemUsers.Account);
            }
            foreach (DataRow row in dt.Rows)
            {
                NSBPMTaskListItem item = new NSBPMTaskListItem();
                // CNullToStr turns the column into a string before conversion; a value
                // Convert.ToDateTime cannot parse throws here.
                item.CreateAt = Convert.ToDateTime(PublicFuction.CNullToStr(row["CreateTime"]));
                item.ReceiveAt = Convert.ToDateTime(PublicFuction.CNullToStr(row["CreateTime"]));
                item.Description = PublicFuction.CNullToStr(row["Title"]);
                item.StepName = PublicFuction.CNullToStr(row["CurStep"]);
                item.OwnerPosition = PublicFuction.CNullToStr(row["CreateUser"]);
                item.AgentAccount = "";
                item.TaskID = 1;
                item.ProcessName = PublicFuction.CNullToStr(row["ProcessName"]);
                item.SerialNum = PublicFuction.CNullToStr(row["SerialNum"]);
                item.Extend.UrgentLevel = PublicFuction.CNullToInt(row["UrgentLevel"]);//紧急程度
                item.Extend.TaskSource = "NC";

                if (FromMobile == 1)
                {
                    // On mobile, DealUrl falls back to the desktop DealUrl when MobileDealUrl is
                    // empty.
                    item.Extend.DealUrl = PublicFuction.CNullToStr(row["MobileDealUrl"]) == "" ? PublicFuction.CNullToStr(row["DealUrl"]) : PublicFuction.CNullToStr(row["MobileDealUrl"]);//任务待办处理地址
                }
                else
                {
                    item.Extend.DealUrl = PublicFuction.CNullToStr(row["DealUrl"]);//任务待办处理地址
                }
                
                mytasklistNew.InterAdd(item);
            }
            return mytasklistNew;
        }

        /// <summary>
        /// 获取列表
        /// </summary>
        /// <returns></returns>
        public int GetThirdSystemTaskCount()
        {
            // Totals only the InterfaceHelper items and the table rows. Unlike AddThirdSystemTask,
            // no HotentInterface items are counted on mobile, so this number can differ from the
            // length of the mobile list.
            int Taskcount = 0;
            if (IsAddThirdSystemTask)
            {
                if ((new SystemMenu()).IsMenuRightByUserID(SystemUsers.UserID, "6027"))
                {
                    List<InterfaceHelper.DataItem> listItem = new List<InterfaceHelper.DataItem>();

                    // Fetches the whole list only to read its Count.
                    listItem = (new InterfaceHelper()).GetWaitTaskList();
                    Taskcount = listItem.Count;
                }
            }
            if (FromMobile == 1)
            {
                Taskcount = Taskcount + GetTaskListsCount(SystemUsers.Account);
            }
            else
            {
                Taskcount = Taskcount + GetTaskListsAllCount(SystemUsers.Account);
            }
            return Taskcount;
        }

        /// <summary>
        /// 查询历史记录
        /// </summary>
        /// <param name="processName">流程名</param>
        /// <param name="taskTitle">标题</param>
        /// <param name="serialNum">流水号</param>
        /// <param name="createDateBegin">开始时间</param>
        /// <param name="createDateEnd">结束时间</param>
        /// <param name="finishDateBegin">处理开始</param>
        /// <param name="finishDateEnd">处理结束</param>
        /// <param name="orderByType">排序方式</param>
        /// <param name="PageIndex">页数</param>
        /// <param name="PageSize">页记录数</param>
        /// <param name="Conn">连接</param>
        /// <param name="opAccount">操作人员账号</param>
        /// <param name="OwnerUserName">操作人员</param>
        /// <returns></returns>
        public NSList<NSTaskEntity> QueryHistory(string processName, string taskTitle, string serialNum, string createDateBegin, string createDateEnd, string finishDateBegin, string finishDateEnd, int orderByType, int PageIndex, int PageSize, System.Data.SqlClient.SqlConnection Conn, string opAccount, string OwnerUserName)
        {
            // Same query with IsFromMobile fixed at 0.
            return QueryHistory( processName,  taskTitle, serialNum, createDateBegin,  createDateEnd, finishDateBegin, finishDateEnd, orderByType, PageIndex, PageSize, Conn, opAccount, OwnerUserName, 0);
        }

        /// <summary>
        /// 查询历史记录，加入参数 是否移动端查询
        /// </summary>
        /// <param name="processName">流程名</param>
        /// <param name="taskTitle">标题</param>
        /// <param name="serialNum">流水号</param>
        /// <param name="createDateBegin">开始时间</param>
        /// <param name="createDateEnd">结束时间</param>
        /// <param name="finishDateBegin">处理开始</param>
        /// <param name="finishDateEnd">处理结束</param>
        /// <param name="orderByType">排序方式</param>
        /// <param name="PageIndex">页数</param>
        /// <param name="PageSize">页记录数</param>
        /// <param name="Conn">连接</param>
        /// <param name="opAccount">操作人员账号</param>
        /// <param name="OwnerUserName">操作人员</param>
        /// <param name="IsFromMobile">是否为移动端查询</param>
        /// <returns></returns>
        public NSList<NSTaskEntity> QueryHistory(string processName, string taskTitle, string serialNum, string createDateBegin, string createDateEnd, string finishDateBegin, string finishDateEnd, int orderByType, int PageIndex, int PageSize, System.Data.SqlClient.SqlConnection Conn, string opAccount, string OwnerUserName,int IsFromMobile)
        {
            ParameterList parms = new ParameterList();
            parms.addParameter("@PageIndex", SqlDbType.Int, 0, PageIndex);
            parms.addParameter("@PageSize", SqlDbType.Int, 0, PageSize);
            parms.addParameter("@ProcessName", SqlDbType.NVarChar, 100, processName);
            parms.addParameter("@Title", SqlDbType.NVarChar, 100, taskTitle);
            parms.addParameter("@SerialNum", SqlDbType.NVarChar, 100, serialNum);
            // Date bounds are passed as VarChar(20) text, so any parsing is left to the stored
            // procedure.
            parms.addParameter("@CreateDateBegin", SqlDbType.VarChar, 20, createDateBegin);
            parms.addParameter("@CreateDateEnd", SqlDbType.VarChar, 20, createDateEnd);
            parms.addParameter("@FinishDateBegin", SqlDbType.VarChar, 20, finishDateBegin);
            parms.addParameter("@FinishDateEnd", SqlDbType.VarChar, 20, finishDateEnd);
            parms.addParameter("@OrderByType", SqlDbType.Int, 0, orderByType);
            parms.addParameter("@OpAccount", SqlDbType.NVarChar, 100, opAccount);
            parms.addParameter("@OwnerUserName", SqlDbType.NVarChar, 100, OwnerUserName);
            parms.addParameter("@IsFromMobile", SqlDbType.Int, 0, IsFromMobile);//是否来自手机端请求
            DataSet ds = new DataSet();
            // Runs on the caller's connection when one is given, otherwise through DataSource's
            // own connection.
            if (Conn != null)
            {
                DataSource.RunProc(Conn, "BPM_ThirdSystemTaskQuery", parms, ds);
            }
            else
            {
                DataSource.RunProc("BPM_ThirdSystemTaskQuery", parms, ds);
            }
            // The procedure is expected to return two tables: the page of rows, then a single
            // total-count cell that fills RecodeCount. Any other number of tables returns null, so
            // callers must handle null.
            if (ds.Tables.Count == 2)
            {
                return new NSList<NSTaskEntity>(ds.Tables[0]) { RecodeCount = PublicFuction.CNullToInt(ds.Tables[1].Rows[0][0]) };
            }
            else return null;
        }
        /// <summary>
        /// IDs is a comma-separated list of negated ids: F1*(-1) turns "-5,-7" into rows 5 and 7.
        /// Rows whose Status is already 1 are skipped, so a repeated call changes nothing.
        /// </summary>
        public ReturnCode UpdateThirdTask(string IDs)
        {
            ParameterList parms = new ParameterList();
            parms.addParameter("@IDs", SqlDbType.NVarChar, 0, IDs);
            parms.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);

            ReturnCode rs = new ReturnCode();
            // The log insert and the System_TimeMessage delete come before the UPDATE because all
            // three share the Status<>1 filter; once Status is set to 1, the earlier steps would
            // match no rows.
            string sqlstr = " INSERT INTO ThirdSystemTasks_Log(ThirdID,CreateUserID,CreateTime) \n " +
                            " SELECT A.ID,@UserID,GetDate() FROM ThirdSystemTasks A \n " +
                            " WHERE A.ID IN (SELECT F1*(-1) FROM f_splitstr(@IDs,',')) AND ISNULL(A.Status,0)<>1 \n " +
                            " DELETE FROM System_TimeMessage \n"+
                            " WHERE ID IN(SELECT MessageID FROM ThirdSystemTasks A WITH(NOLOCK) \n" +
                            " WHERE A.ID IN (SELECT F1*(-1) FROM f_splitstr(@IDs,',')) AND ISNULL(A.Status,0)<>1) \n" +
                            " UPDATE A SET Status=1 FROM ThirdSystemTasks A \n " +
                            " WHERE A.ID IN (SELECT F1*(-1) FROM f_splitstr(@IDs,',')) AND ISNULL(A.Status,0)<>1 ";
            rs = DataSource.Execute(sqlstr, parms);
            return rs;
        }
        public DataTable QueryLog(Hashtable ht)
        {
            ReturnCode rs = new ReturnCode();
            DataTable dt = new DataTable();
            ParameterList pl = new ParameterList();
            // The hashtable entries become procedure parameters, and @OpAccount is always added
            // from the signed-in user, so callers cannot query another account's log through ht.
            pl = PublicFunction.Hashtable2Pl(ht);
            pl.addParameter("@OpAccount", SqlDbType.VarChar, 0, SystemUsers.Account);
            // The ReturnCode is not examined; the caller gets the DataTable filled by the
            // procedure.
            rs = DataSource.RunProc("BPM_ThirdSystemTaskLogQuery", pl, dt);
            return dt;
        }


        #endregion
    }
}
