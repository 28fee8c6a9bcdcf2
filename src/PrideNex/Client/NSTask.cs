/*
 * Reads BPM workflow task data for one account: pending human steps, shared tasks, paged task
 * history, tasks by ID, and timeliness checks on selected workflow nodes. Pending-step queries
 * union the steps an account owns with no agent set and the steps it holds as agent. QueryMyTask
 * with a process name and QueryMyTaskCount then merge third-party tasks through
 * ThirdSystemTaskCollection. The QueryHistory and WaringQueryHistory overloads only fill defaults
 * and pass down to one overload each, which binds every parameter and runs a stored procedure that
 * must return a rows table and a count table. The App region opens a BPMConnection with server
 * settings from SystemParamValue and joins the process names from that server with those from
 * YzInterface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using COSystemLib.Ado;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;

using BPM;
using BPM.Client;
using COSystemLib;
using Obtelix.Interface;
using System.Collections;

namespace PrideNex.Client
{
    /// <summary>
    /// Holds no fields, so every method stands alone: each builds its own SQL, ParameterList and
    /// result table, and no order of calls is required between them.
    /// </summary>
    public class NSTask
    {
        #region 获取已经导入移动端流程图的流程

        /// <summary>
        /// 获取已经导入移动端流程图的流程
        /// </summary>
        /// <returns></returns>
        public DataTable QueryProcessMobileMap()
        {
            // Returns only the ProcessName column of rows whose IsNewMobile equals '1'; when none
            // match, the caller gets an empty table, not null.
            string strSql = @"select ProcessName
                        from BPM_ProcessMobileMap with(nolock)
                        where IsNewMobile ='1'";
            DataTable dt = new DataTable();
            // The list stays empty because the statement has no parameters, but DataSource.Query
            // still takes one.
            ParameterList Parms = new ParameterList();
            DataSource.Query(strSql, Parms, dt);
            return dt;
        }

        #endregion

        #region 获取当前人的待办任务列表

        /// <summary>
        /// 获取当前人的待办任务列表
        /// </summary>
        /// <param name="account">帐号</param>
        /// <returns>任务列表</returns>
        public NSBPMTaskListCollection QueryMyTask(string account)
        {
            // An empty processName is the no-filter case in the two-argument overload, so this
            // returns every pending step for the account plus the third-party tasks.
            return QueryMyTask(account, String.Empty);
        }

        /// <summary>
        /// 获取当前人的待办任务数量
        /// </summary>
        /// <param name="account">帐号</param>
        /// <returns>任务列表</returns>
        public int QueryMyTaskCount(string account)
        {
            // The BPM count comes first and the third-party count is added to it; for example, 5
            // pending steps plus 2 third-party tasks gives 7.
            int resultCount = GetTaskCountByAccount(account);

            //第三方系统接入
            ThirdSystemTaskCollection thirdItems = new ThirdSystemTaskCollection(1);
            resultCount += thirdItems.GetThirdSystemTaskCount();

            return resultCount;
        }


        /// <summary>
        /// Counts the unfinished human steps of running tasks held by the account: either it owns
        /// the step and no agent is set, or it is the step's agent. A step owned by A with agent B
        /// is counted for B only, which matches the split used by the list queries below.
        /// </summary>
        public int GetTaskCountByAccount(string account)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.Append("  SELECT  count(1) ");
            sb.Append("  FROM " + BPMDBSetting.DBNameSql + "BPMInstProcSteps ps With(NOLOCK) ");
            // The WHERE clause tests t.State, so a step with no matching task row cannot pass, and
            // the left join acts as an inner join.
            sb.Append("  LEFT JOIN  " + BPMDBSetting.DBNameSql + "BPMInstTasks t With(NOLOCK) ON ps.TaskID = t.TaskID ");
            sb.Append("  WHERE t.State='Running' AND ps.FinishAt IS NULL ");
            // The two OR branches exclude each other on whether AgentAccount is null, so one step
            // is never counted twice.
            sb.Append("  AND ps.HumanStep=1 AND (");
            sb.Append("  (ps.AgentAccount IS NULL AND ps.OwnerAccount=@Account) ");
            sb.Append("  OR (ps.AgentAccount IS NOT NULL AND ps.AgentAccount=@Account)");
            sb.Append("  ) ");

            ParameterList Parms = new ParameterList();
            // The account goes in as a parameter; only the configured table prefix is spliced into
            // the SQL text.
            Parms.addParameter("@Account", SqlDbType.VarChar, 100, account);
            System.Data.DataTable dataTable = new System.Data.DataTable();
            DataSource.Query(sb.ToString(), Parms, dataTable);

            // COUNT without GROUP BY yields one row, so the first cell is read and converted with
            // PublicFuction.CNullToInt.
            if (dataTable != null && dataTable.Rows.Count > 0)
            {
                return PublicFuction.CNullToInt(dataTable.Rows[0][0]);
            }
            // Reached only when the table is null or has no rows.
            return 0;
        }


        /// <summary>
        /// 获取当前人的待办任务列表
        /// </summary>
        /// <param name="account">帐号</param>
        /// <param name="processName">流程名称</param>
        /// <returns>任务列表</returns>
        public NSBPMTaskListCollection QueryMyTask(string account, string processName)
        {
            NSBPMTaskListCollection coll = new NSBPMTaskListCollection();
            // Read fills the collection from the pending-step table built by QueryMyTaskTable,
            // newest StepID first.
            coll.Read(QueryMyTaskTable(account, processName));

            //第三方系统流程添加
            ThirdSystemTaskCollection thirdItems = new ThirdSystemTaskCollection(1);
            // AddThirdSystemTask returns a collection and the method returns that result, so the
            // caller sees what it produced from the BPM rows plus the third-party tasks.
            coll = thirdItems.AddThirdSystemTask(coll);

            return coll;
        }

        /// <summary>
        /// 获取待办任务列表作为首页待办显示
        /// </summary>
        /// <param name="account"></param>
        /// <returns></returns>
        public NSBPMTaskListCollection QueryMyTaskForIndex(string account)
        {
            // Unlike QueryMyTask, this adds no third-party tasks, and the table it reads has no
            // HandlerRead column and no ExtYear limit.
            NSBPMTaskListCollection coll = new NSBPMTaskListCollection();
            coll.Read(QueryMyTaskTableForIndex(account, String.Empty));
            return coll;
        }

        /// <summary>
        /// 获取当前人的待办任务列表
        /// </summary>
        /// <param name="account">帐号</param>
        /// <param name="processName">流程名称</param>
        /// <returns>任务列表</returns>
        public DataTable QueryMyTaskTableForIndex(string account, string processName)
        {
            // The same IsNullOrEmpty test guards both this SQL fragment and the @processName
            // parameter further down, so the statement uses the parameter only when it has been
            // added; change the two together.
            string cond = string.Empty;
            if (!String.IsNullOrEmpty(processName))
            {
                cond = " And t.ProcessName=@processName ";
            }
            // The inner derived table unions two branches, each forced onto its own index: steps
            // owned by the account with no agent, and steps whose agent is the account. UNION
            // drops duplicate rows across the branches. Outer joins add the position name, user
            // name and department. OwnerAccount and CreateAt come from the task row, so
            // OwnerFullName and CreatDepartment describe the task's owner, not the step's. Rows
            // come back newest StepID first.
            string sql = $@"
            Select 
                s.TaskID,s.StepID,
                s.NodeName as StepName,
                s.ReceiveAt,s.Share,
                s.TimeoutFirstNotifyDate,
                s.TimeoutDeadline,s.TimeoutNotifyCount,
                s.NodePath,
                s.OwnerPositionID,
                s.State,
                s.ProcessName,
                s.OwnerAccount,s.AgentAccount,
                s.CreateAt,s.Description,
                s.SerialNum,s.UrgentLevel,
                p.MemberFullName  as OwnerPosition,
                u.UserName as OwnerFullName,
                w.DepartmentName as CreatDepartment,s.Context
                From (
                    SELECT s.TaskID,s.StepID,
                    s.NodeName,
                    s.ReceiveAt,s.Share,t.State,
                    s.TimeoutFirstNotifyDate,
                    s.TimeoutDeadline,s.TimeoutNotifyCount,
                    s.NodePath,
                    s.OwnerPositionID,
                    t.ProcessName,
                    t.OwnerAccount,t.AgentAccount,
                    t.CreateAt,t.Description,
                    t.SerialNum,t.UrgentLevel,s.Context
                    FROM {BPMDBSetting.DBNameSql}BPMInstProcSteps s with(nolock,INDEX(YZIX_BPMInstProcSteps_OwnerAccount))
                    LEFT JOIN {BPMDBSetting.DBNameSql}BPMInstTasks t with(nolock) ON s.TaskID = t.TaskID 
                    WHERE t.State='Running' {cond}
                    AND s.FinishAt IS NULL 
                    AND s.HumanStep=1
                    AND s.AgentAccount IS NULL 
		            AND s.OwnerAccount=@Account
                   -- And S.ExtYear>=YEAR(GetDate())-3  --注意这里只查近3年的待办因索引需要年度信息
	                Union
                    SELECT s.TaskID,s.StepID,
                    s.NodeName,
                    s.ReceiveAt,s.Share,t.State,
                    s.TimeoutFirstNotifyDate,
                    s.TimeoutDeadline,s.TimeoutNotifyCount,
                    s.NodePath,
                    s.OwnerPositionID,
                    t.ProcessName,
                    t.OwnerAccount,t.AgentAccount,
                    t.CreateAt,t.Description,
                    t.SerialNum,t.UrgentLevel,s.Context
                    FROM {BPMDBSetting.DBNameSql}BPMInstProcSteps s with(nolock,INDEX(YZIX_BPMInstProcSteps_AgentAccount))
                    LEFT JOIN {BPMDBSetting.DBNameSql}BPMInstTasks t with(nolock) ON s.TaskID = t.TaskID 
                    WHERE t.State='Running' {cond}
                    AND s.FinishAt IS NULL 
                    AND s.HumanStep=1                
		            AND s.AgentAccount=@Account
                    --And S.ExtYear>=YEAR(GetDate())-3  --注意这里只查近3年的待办因索引需要年度信息
                ) s
                LEFT JOIN {BPMDBSetting.DBNameSql}BPMSysMemberIDMap p with(nolock) ON s.OwnerPositionID = p.ID 
                left join System_Users u  with(nolock) on s.OwnerAccount = u.Account
                left join System_Department w with(nolock) on u.DepartmentID = w.DepartmentID                
                ORDER BY s.StepID DESC";
            ParameterList Parms = new ParameterList();
            // @Account is always bound; @processName is added under the same condition that added
            // cond above.
            Parms.addParameter("@Account", SqlDbType.NVarChar, 50, account);
            if (!string.IsNullOrEmpty(processName))
                Parms.addParameter("@processName", SqlDbType.NVarChar, 300, processName);
            DataTable dt = new System.Data.DataTable();
            DataSource.Query(sql, Parms, dt);

            // Returned as a raw table; QueryMyTaskForIndex turns it into a collection.
            return dt;
        }


        /// <summary>
        /// 获取当前人的待办任务列表(注意：同时查询代办和受托的任务)
        /// </summary>
        /// <param name="account">帐号</param>
        /// <param name="processName">流程名称</param>
        /// <returns>任务列表</returns>
        public DataTable QueryMyTaskTable(string account, string processName)
        {
            // Pairs the guard the same way as QueryMyTaskTableForIndex: cond and the @processName
            // parameter are added under the same test.
            string cond = string.Empty;
            if (!String.IsNullOrEmpty(processName))
            {
                cond = " And t.ProcessName=@processName ";
            }
            // Same shape as the index query, with two differences. HandlerRead is carried through
            // both branches to the result. Each branch keeps only steps whose ExtYear is at least
            // the current year minus three, so with a current year of N a step with ExtYear N-3
            // stays and one with N-4 is dropped.
            string sql = $@"
            Select 
                s.TaskID,s.StepID,
                s.NodeName as StepName,
                s.ReceiveAt,s.Share,
                s.TimeoutFirstNotifyDate,
                s.TimeoutDeadline,s.TimeoutNotifyCount,
                s.NodePath,
                s.OwnerPositionID,
                s.State,
                s.ProcessName,
                s.OwnerAccount,s.AgentAccount,
                s.CreateAt,s.Description,
                s.SerialNum,s.UrgentLevel,
                p.MemberFullName  as OwnerPosition,
                u.UserName as OwnerFullName,
                w.DepartmentName as CreatDepartment,s.Context,
                s.HandlerRead
                From (
                    SELECT s.TaskID,s.StepID,
                    s.NodeName,
                    s.ReceiveAt,s.Share,t.State,
                    s.TimeoutFirstNotifyDate,
                    s.TimeoutDeadline,s.TimeoutNotifyCount,
                    s.NodePath,
                    s.OwnerPositionID,
                    t.ProcessName,
                    t.OwnerAccount,t.AgentAccount,
                    t.CreateAt,t.Description,
                    t.SerialNum,t.UrgentLevel,s.Context,
                    s.HandlerRead
                    FROM {BPMDBSetting.DBNameSql}BPMInstProcSteps s with(nolock,INDEX(YZIX_BPMInstProcSteps_OwnerAccount))
                    LEFT JOIN {BPMDBSetting.DBNameSql}BPMInstTasks t with(nolock) ON s.TaskID = t.TaskID 
                    WHERE t.State='Running' {cond}
                    AND s.FinishAt IS NULL 
                    AND s.HumanStep=1
                    AND s.AgentAccount IS NULL 
		            AND s.OwnerAccount=@Account
                    And S.ExtYear>=YEAR(GetDate())-3--注意这里只查近3年的待办因索引需要年度信息
	                Union
                    SELECT s.TaskID,s.StepID,
                    s.NodeName,
                    s.ReceiveAt,s.Share,t.State,
                    s.TimeoutFirstNotifyDate,
                    s.TimeoutDeadline,s.TimeoutNotifyCount,
                    s.NodePath,
                    s.OwnerPositionID,
                    t.ProcessName,
                    t.OwnerAccount,t.AgentAccount,
                    t.CreateAt,t.Description,
                    t.SerialNum,t.UrgentLevel,s.Context,
                    s.HandlerRead
                    FROM {BPMDBSetting.DBNameSql}BPMInstProcSteps s with(nolock,INDEX(YZIX_BPMInstProcSteps_AgentAccount))
                    LEFT JOIN {BPMDBSetting.DBNameSql}BPMInstTasks t with(nolock) ON s.TaskID = t.TaskID 
                    WHERE t.State='Running' {cond}
                    AND s.FinishAt IS NULL 
                    AND s.HumanStep=1                
		            AND s.AgentAccount=@Account
                    And S.ExtYear>=YEAR(GetDate())-3--注意这里只查近3年的待办因索引需要年度信息
                ) s
                LEFT JOIN {BPMDBSetting.DBNameSql}BPMSysMemberIDMap p with(nolock) ON s.OwnerPositionID = p.ID 
                left join System_Users u  with(nolock) on s.OwnerAccount = u.Account
                left join System_Department w with(nolock) on u.DepartmentID = w.DepartmentID                
                ORDER BY s.StepID DESC";
            ParameterList Parms = new ParameterList();
            // The account is bound as NVarChar of size 50.
            Parms.addParameter("@Account", SqlDbType.NVarChar, 50, account);
            if (!string.IsNullOrEmpty(processName))
                Parms.addParameter("@processName", SqlDbType.NVarChar, 300, processName);
            DataTable dt = new System.Data.DataTable();
            DataSource.Query(sql, Parms, dt);

            // QueryMyTask(account, processName) reads this table into its collection before adding
            // the third-party tasks.
            return dt;
        }

        #endregion

        #region 获取当前人的待办任务列表

        /// <summary>
        /// 获取当前人的待办任务列表
        /// </summary>
        /// <param name="account">帐号</param>
        /// <param name="BPMConn">BPM数据库连接</param>
        /// <returns>任务列表</returns>
        public NSBPMTaskListCollection QueryMyTask(string account, SqlConnection BPMConn)
        {
            // Runs on the caller's connection with unprefixed table names, so it reads whatever
            // database that connection points at. The task join is inner, and there are no user or
            // department joins, no year limit and no third-party merge. The agent branch needs no
            // IS NOT NULL test, because equality with @Account already fails for a null
            // AgentAccount.
            string sql = @"SELECT s.TaskID,s.StepID,
                t.ProcessName,p.MemberFullName  as OwnerPosition,
                t.OwnerAccount,t.AgentAccount,
                t.CreateAt,t.Description,s.NodeName as StepName,
                s.ReceiveAt,s.Share,t.State,
                t.SerialNum,s.TimeoutFirstNotifyDate,
                s.TimeoutDeadline,s.TimeoutNotifyCount,
                s.NodePath,t.UrgentLevel,
                s.HandlerRead
                FROM BPMInstProcSteps s with(nolock)
                INNER JOIN BPMInstTasks t with(nolock) ON s.TaskID = t.TaskID 
                LEFT JOIN BPMSysMemberIDMap p with(nolock) ON s.OwnerPositionID = p.ID 
                WHERE t.State='Running' 
                AND s.FinishAt IS NULL 
                AND s.HumanStep=1
                AND 
                (
	                (
		                s.AgentAccount IS NULL 
		                AND s.OwnerAccount=@Account
	                ) 
	                OR 
	                (		                
		                s.AgentAccount=@Account
	                )
                ) 
                ORDER BY s.StepID DESC";

            ParameterList Parms = new ParameterList();
            Parms.addParameter("@Account", SqlDbType.NVarChar, 50, account);
            DataTable dt = new System.Data.DataTable();
            // Uses the Query overload that takes a connection; the other list queries use
            // DataSource's default.
            DataSource.Query(BPMConn, sql, Parms, dt);

            NSBPMTaskListCollection coll = new NSBPMTaskListCollection();
            coll.Read(dt);
            // The collection is read straight from the table; no third-party tasks are added.
            return coll;
        }

        #endregion

        #region 查看我的委托、被委托任务

        /// <summary>
        /// 查看我的委托、被委托任务
        /// </summary>
        /// <param name="account">帐号</param>
        /// <returns>任务列表</returns>
        public NSBPMTaskListCollection QueryMyShareTask(string account)
        {
            // Reads shared-task rows from the YZV_ShareTask view for one user. An inner join to
            // the task supplies its Context. Left joins add the owner's user name and department
            // name and AncestorName, so a missing user or department leaves those columns null and
            // does not drop the row.
            string sql = @"
                        SELECT t.*,d.AncestorName as OwnterDepartmentFullName,d.DepartmentName as CreatDepartment,
                        u.UserName as OwnerFullName,s.Context
                        FROM " + BPMDBSetting.DBNameSql + @"YZV_ShareTask t  with(nolock) 
                        INNER JOIN  " + BPMDBSetting.DBNameSql + @"BPMInstTasks s with(nolock) on t.TaskID = s.TaskID
                        LEFT JOIN dbo.System_Users u  with(nolock) ON t.OwnerAccount=u.Account
                        LEFT JOIN dbo.System_Department d  with(nolock) ON u.DepartmentID = d.DepartmentID
                        WHERE UserAccount=@UserAccount";

            ParameterList Parms = new ParameterList();
            Parms.addParameter("@UserAccount", SqlDbType.NVarChar, 100, account);
            DataTable dt = new System.Data.DataTable();
            DataSource.Query(sql, Parms, dt);

            // This collection is built with the true flag, unlike the pending-step collections,
            // before it reads the shared rows.
            NSBPMTaskListCollection coll = new NSBPMTaskListCollection(true);
            coll.Read(dt);
            return coll;
        }

        #endregion

        #region CollagtePost

        /// <summary>
        /// 查询已办任务
        /// </summary>
        /// <param name="processName">流程名称</param>
        /// <param name="taskTitle">任务标题</param>
        /// <param name="taskState">任务状态</param>
        /// <param name="ownerAccount">发起人</param>
        /// <param name="createDateBegin">发起日期始</param>
        /// <param name="createDateEnd">发起日期止</param>
        /// <param name="finishDateBegin">结束日期始</param>
        /// <param name="finishDateEnd">结束日期止</param>
        /// <param name="nodeName">结点名</param>
        /// <param name="opAccount">操作帐户</param>
        /// <param name="opUserID">操作用户</param>
        /// <param name="isMyHistoryOnly">仅查找我流程历史参与的任务</param>
        /// <param name="PageIndex">分页索引</param>
        /// <param name="PageSize">分页大小</param>
        /// <param name="orderByType">排序类型0时间降序1时间升序</param>
        /// <returns>任务历史列表，含总数</returns>
        public NSList<NSTaskEntity> QueryHistory(
             string processName, string taskTitle, string taskState, string serialNum, string ownerAccount, string currHandlerAccount,
             string createDateBegin, string createDateEnd, string finishDateBegin, string finishDateEnd,
             string nodeName, string opAccount, long opUserID, bool isMyHistoryOnly,
            string exceptAccount,
            int BindType,
             int orderByType, int PageIndex, int PageSize
            )
        {
            // Fills DepartmentID with an empty string and ExcludeHanding with false, then reaches
            // the 21-argument overload, which adds a null connection and empty name filters.
            return QueryHistory(processName, taskTitle, taskState, serialNum, ownerAccount, currHandlerAccount,
            createDateBegin, createDateEnd, finishDateBegin, finishDateEnd,
            nodeName, opAccount, opUserID, isMyHistoryOnly,
            exceptAccount,
            BindType, orderByType, PageIndex, PageSize, "", false);
        }

        /// <summary>
        /// 查询已办任务
        /// </summary>
        /// <param name="processName">流程名称</param>
        /// <param name="taskTitle">任务标题</param>
        /// <param name="taskState">任务状态</param>
        /// <param name="ownerAccount">发起人</param>
        /// <param name="createDateBegin">发起日期始</param>
        /// <param name="createDateEnd">发起日期止</param>
        /// <param name="finishDateBegin">结束日期始</param>
        /// <param name="finishDateEnd">结束日期止</param>
        /// <param name="nodeName">结点名</param>
        /// <param name="opAccount">操作帐户</param>
        /// <param name="opUserID">操作用户</param>
        /// <param name="isMyHistoryOnly">仅查找我流程历史参与的任务</param>
        /// <param name="PageIndex">分页索引</param>
        /// <param name="PageSize">分页大小</param>
        /// <param name="orderByType">排序类型0时间降序1时间升序</param>
        /// <returns>任务历史列表，含总数</returns>
        public NSList<NSTaskEntity> QueryHistory(
             string processName, string taskTitle, string taskState, string serialNum, string ownerAccount, string currHandlerAccount,
             string createDateBegin, string createDateEnd, string finishDateBegin, string finishDateEnd,
             string nodeName, string opAccount, long opUserID, bool isMyHistoryOnly,
            string exceptAccount,
            int BindType,
             int orderByType, int PageIndex, int PageSize,
            SqlConnection Conn
            )
        {
            // Keeps the caller's connection and passes an empty DepartmentID, empty name filters
            // and false for ExcludeHanding straight to the full overload.
            return QueryHistory(processName, taskTitle, taskState, serialNum, ownerAccount, currHandlerAccount,
            createDateBegin, createDateEnd, finishDateBegin, finishDateEnd,
            nodeName, opAccount, opUserID, isMyHistoryOnly,
            exceptAccount, BindType,
            orderByType, PageIndex, PageSize, "", false, Conn, "", "", "");
        }

        /// <summary>
        /// 查询已办任务
        /// </summary>
        /// <param name="processName">流程名称</param>
        /// <param name="taskTitle">任务标题</param>
        /// <param name="taskState">任务状态</param>
        /// <param name="ownerAccount">发起人</param>
        /// <param name="createDateBegin">发起日期始</param>
        /// <param name="createDateEnd">发起日期止</param>
        /// <param name="finishDateBegin">结束日期始</param>
        /// <param name="finishDateEnd">结束日期止</param>
        /// <param name="nodeName">结点名</param>
        /// <param name="opAccount">操作帐户</param>
        /// <param name="opUserID">操作用户</param>
        /// <param name="isMyHistoryOnly">仅查找我流程历史参与的任务</param>
        /// <param name="PageIndex">分页索引</param>
        /// <param name="PageSize">分页大小</param>
        /// <param name="orderByType">排序类型0时间降序1时间升序</param>
        /// <returns>任务历史列表，含总数</returns>
        public NSList<NSTaskEntity> QueryHistory(
             string processName, string taskTitle, string taskState, string serialNum, string ownerAccount, string currHandlerAccount,
             string createDateBegin, string createDateEnd, string finishDateBegin, string finishDateEnd,
             string nodeName, string opAccount, long opUserID, bool isMyHistoryOnly,

             int orderByType, int PageIndex, int PageSize
            )
        {
            // Supplies an empty exceptAccount and DepartmentID; the overload it calls then sets
            // BindType to 1.
            return QueryHistory(processName, taskTitle, taskState, serialNum, ownerAccount, currHandlerAccount,
            createDateBegin, createDateEnd, finishDateBegin, finishDateEnd,
            nodeName, opAccount, opUserID, isMyHistoryOnly,
            "",
            orderByType, PageIndex, PageSize, "");
        }

        /// <summary>
        /// 查询已办任务
        /// </summary>
        /// <param name="processName">流程名称</param>
        /// <param name="taskTitle">任务标题</param>
        /// <param name="taskState">任务状态</param>
        /// <param name="ownerAccount">发起人</param>
        /// <param name="createDateBegin">发起日期始</param>
        /// <param name="createDateEnd">发起日期止</param>
        /// <param name="finishDateBegin">结束日期始</param>
        /// <param name="finishDateEnd">结束日期止</param>
        /// <param name="nodeName">结点名</param>
        /// <param name="opAccount">操作帐户</param>
        /// <param name="opUserID">操作用户</param>
        /// <param name="isMyHistoryOnly">仅查找我流程历史参与的任务</param>
        /// <param name="PageIndex">分页索引</param>
        /// <param name="PageSize">分页大小</param>
        /// <param name="orderByType">排序类型0时间降序1时间升序</param>
        /// <returns>任务历史列表，含总数</returns>
        public NSList<NSTaskEntity> QueryHistory(
             string processName, string taskTitle, string taskState, string serialNum, string ownerAccount, string currHandlerAccount,
             string createDateBegin, string createDateEnd, string finishDateBegin, string finishDateEnd,
             string nodeName, string opAccount, long opUserID, bool isMyHistoryOnly,
            string exceptAccount,
             int orderByType, int PageIndex, int PageSize, string DepartmentID = "")
        {
            // BindType is always 1 on this path, and ExcludeHanding is false.
            return QueryHistory(processName, taskTitle, taskState, serialNum, ownerAccount, currHandlerAccount,
            createDateBegin, createDateEnd, finishDateBegin, finishDateEnd,
            nodeName, opAccount, opUserID, isMyHistoryOnly,
            exceptAccount, 1,
            orderByType, PageIndex, PageSize, DepartmentID, false);
        }

        /// <summary>
        /// 查询已办任务
        /// </summary>
        /// <param name="processName">流程名称</param>
        /// <param name="taskTitle">任务标题</param>
        /// <param name="taskState">任务状态</param>
        /// <param name="ownerAccount">发起人</param>
        /// <param name="createDateBegin">发起日期始</param>
        /// <param name="createDateEnd">发起日期止</param>
        /// <param name="finishDateBegin">结束日期始</param>
        /// <param name="finishDateEnd">结束日期止</param>
        /// <param name="nodeName">结点名</param>
        /// <param name="opAccount">操作帐户</param>
        /// <param name="opUserID">操作用户</param>
        /// <param name="isMyHistoryOnly">仅查找我流程历史参与的任务</param>
        /// <param name="PageIndex">分页索引</param>
        /// <param name="PageSize">分页大小</param>
        /// <param name="orderByType">排序类型0时间降序1时间升序</param>
        /// <param name="ExcludeHanding">是否屏蔽处理中状态</param>
        /// <returns>任务历史列表，含总数</returns>
        public NSList<NSTaskEntity> QueryHistory(
             string processName, string taskTitle, string taskState, string serialNum, string ownerAccount, string currHandlerAccount,
             string createDateBegin, string createDateEnd, string finishDateBegin, string finishDateEnd,
             string nodeName, string opAccount, long opUserID, bool isMyHistoryOnly,
            string exceptAccount,
            int BindType,
             int orderByType, int PageIndex, int PageSize, string DepartmentID, bool ExcludeHanding
            )
        {
            // A null connection makes the full overload run the procedure on the default data
            // source; the three name filters are empty.
            return QueryHistory(processName, taskTitle, taskState, serialNum, ownerAccount, currHandlerAccount,
            createDateBegin, createDateEnd, finishDateBegin, finishDateEnd,
            nodeName, opAccount, opUserID, isMyHistoryOnly,
            exceptAccount,
            BindType, orderByType, PageIndex, PageSize, DepartmentID, ExcludeHanding, null, "", "", "");
        }

        /// <summary>
        /// 查询已办任务
        /// </summary>
        /// <param name="processName">流程名称</param>
        /// <param name="taskTitle">任务标题</param>
        /// <param name="taskState">任务状态</param>
        /// <param name="ownerAccount">发起人</param>
        /// <param name="createDateBegin">发起日期始</param>
        /// <param name="createDateEnd">发起日期止</param>
        /// <param name="finishDateBegin">结束日期始</param>
        /// <param name="finishDateEnd">结束日期止</param>
        /// <param name="nodeName">结点名</param>
        /// <param name="opAccount">操作帐户</param>
        /// <param name="opUserID">操作用户</param>
        /// <param name="isMyHistoryOnly">仅查找我流程历史参与的任务</param>
        /// <param name="PageIndex">分页索引</param>
        /// <param name="PageSize">分页大小</param>
        /// <param name="orderByType">排序类型0时间降序1时间升序</param>
        /// <param name="ExcludeHanding">是否屏蔽处理中状态</param>
        /// <returns>任务历史列表，含总数</returns>
        public NSList<NSTaskEntity> QueryHistory(
             string processName, string taskTitle, string taskState, string serialNum, string ownerAccount, string currHandlerAccount,
             string createDateBegin, string createDateEnd, string finishDateBegin, string finishDateEnd,
             string nodeName, string opAccount, long opUserID, bool isMyHistoryOnly,
            string exceptAccount,
            int BindType,
             int orderByType, int PageIndex, int PageSize, string DepartmentID, bool ExcludeHanding,
            SqlConnection Conn, string DepartmentName, string OwnerUserName, string CurrHandlerUserName
            )
        {
            // Every filter is bound even when it is empty, so BPM_TaskQuery decides whether an
            // empty value means no filter. Dates travel as strings of up to 20 characters and are
            // not parsed here.
            ParameterList Parms = new ParameterList();
            Parms.addParameter("@PageIndex", SqlDbType.Int, 0, PageIndex);
            Parms.addParameter("@PageSize", SqlDbType.Int, 0, PageSize);
            Parms.addParameter("@ProcessName", SqlDbType.NVarChar, 100, processName);
            Parms.addParameter("@Title", SqlDbType.NVarChar, 100, taskTitle);
            Parms.addParameter("@State", SqlDbType.VarChar, 10, taskState);
            Parms.addParameter("@SerialNum", SqlDbType.NVarChar, 100, serialNum);
            Parms.addParameter("@OwnerAccount", SqlDbType.NVarChar, 100, ownerAccount);
            Parms.addParameter("@CurrHandlerAccount", SqlDbType.NVarChar, 100, currHandlerAccount);
            Parms.addParameter("@CreateDateBegin", SqlDbType.VarChar, 20, createDateBegin);
            Parms.addParameter("@CreateDateEnd", SqlDbType.VarChar, 20, createDateEnd);
            Parms.addParameter("@FinishDateBegin", SqlDbType.VarChar, 20, finishDateBegin);
            Parms.addParameter("@FinishDateEnd", SqlDbType.VarChar, 20, finishDateEnd);
            Parms.addParameter("@NodeName", SqlDbType.NVarChar, 100, nodeName);
            // Booleans are sent as 0 or 1 integers; for example, isMyHistoryOnly true becomes
            // @IsMyHistoryOnly = 1.
            Parms.addParameter("@IsMyHistoryOnly", SqlDbType.Int, 0, isMyHistoryOnly ? 1 : 0);
            Parms.addParameter("@OrderByType", SqlDbType.Int, 0, orderByType);
            // opUserID is a long but is bound as VarChar of size 20, which leaves the conversion
            // to the parameter layer.
            Parms.addParameter("@OpUserID", SqlDbType.VarChar, 20, opUserID);
            Parms.addParameter("@OpAccount", SqlDbType.NVarChar, 100, opAccount);
            Parms.addParameter("@ExceptAccount", SqlDbType.NVarChar, 100, exceptAccount);
            Parms.addParameter("@BindType", SqlDbType.Int, 100, BindType);
            Parms.addParameter("@DepartmentID", SqlDbType.NVarChar, 200, DepartmentID);
            Parms.addParameter("@ExcludeHanding", SqlDbType.Int, 0, ExcludeHanding ? 1 : 0);

            Parms.addParameter("@DepartmentName", SqlDbType.NVarChar, 100, DepartmentName);
            Parms.addParameter("@OwnerUserName", SqlDbType.NVarChar, 100, OwnerUserName);
            Parms.addParameter("@CurrHandlerUserName", SqlDbType.NVarChar, 100, CurrHandlerUserName);
            DataSet ds = new DataSet();
            // A supplied connection is used as given; with null, the procedure runs through
            // DataSource's own connection.
            if (Conn != null)
                DataSource.RunProc(Conn, "BPM_TaskQuery", Parms, ds);
            else
                DataSource.RunProc("BPM_TaskQuery", Parms, ds);

            // The procedure must return exactly two tables: the page of rows, then a table whose
            // first cell holds the total count stored in RecodeCount. Any other number of tables
            // gives null, so callers must test for null. The count table must hold at least one
            // row, or Rows[0] throws.
            if (ds.Tables.Count == 2)
            {
                return new NSList<NSTaskEntity>(ds.Tables[0])
                {
                    RecodeCount = PublicFuction.CNullToInt(ds.Tables[1].Rows[0][0])
                };
            }
            return null;
        }


        /// <summary>
        /// Same procedure and result handling as QueryHistory, except that the parameter list comes
        /// from the caller's Hashtable through PublicFunction.Hashtable2PlNoTrans. The Hashtable,
        /// not typed arguments, decides which procedure parameters are sent.
        /// </summary>
        public NSList<NSTaskEntity> QueryHistory1(Hashtable ht, SqlConnection Conn)
        {
            ParameterList Parms = PublicFunction.Hashtable2PlNoTrans(ht);

            DataSet ds = new DataSet();
            if (Conn != null)
                DataSource.RunProc(Conn, "BPM_TaskQuery", Parms, ds);
            else
                DataSource.RunProc("BPM_TaskQuery", Parms, ds);

            // Needs the same two tables as QueryHistory; otherwise the method returns null.
            if (ds.Tables.Count == 2)
            {
                return new NSList<NSTaskEntity>(ds.Tables[0])
                {
                    RecodeCount = PublicFuction.CNullToInt(ds.Tables[1].Rows[0][0])
                };
            }
            return null;
        }


        /// <summary>
        /// 查询已办任务
        /// </summary>
        /// <param name="processName">流程名称</param>
        /// <param name="taskTitle">任务标题</param>
        /// <param name="taskState">任务状态</param>
        /// <param name="ownerAccount">发起人</param>
        /// <param name="createDateBegin">发起日期始</param>
        /// <param name="createDateEnd">发起日期止</param>
        /// <param name="finishDateBegin">结束日期始</param>
        /// <param name="finishDateEnd">结束日期止</param>
        /// <param name="nodeName">结点名</param>
        /// <param name="PageIndex">分页索引</param>
        /// <param name="PageSize">分页大小</param>
        /// <param name="orderByType">排序类型0时间降序1时间升序</param>
        /// <returns>任务历史列表，含总数</returns>
        public NSList<NSTaskEntity> WaringQueryHistory(
            string processName, string taskTitle, string taskState, string serialNum, string ownerAccount, string currHandlerAccount,
            string createDateBegin, string createDateEnd, string finishDateBegin, string finishDateEnd,
            string nodeName, string exceptAccount,
            int BindType,
            int orderByType, int PageIndex, int PageSize
            )
        {
            // Passes an empty DepartmentID to the next overload.
            return WaringQueryHistory(processName, taskTitle, taskState, serialNum, ownerAccount, currHandlerAccount,
            createDateBegin, createDateEnd, finishDateBegin, finishDateEnd,
            nodeName, exceptAccount,
            BindType,
            orderByType, PageIndex, PageSize, "");
        }

        /// <summary>
        /// 查询已办任务
        /// </summary>
        /// <param name="processName">流程名称</param>
        /// <param name="taskTitle">任务标题</param>
        /// <param name="taskState">任务状态</param>
        /// <param name="ownerAccount">发起人</param>
        /// <param name="createDateBegin">发起日期始</param>
        /// <param name="createDateEnd">发起日期止</param>
        /// <param name="finishDateBegin">结束日期始</param>
        /// <param name="finishDateEnd">结束日期止</param>
        /// <param name="nodeName">结点名</param>
        /// <param name="PageIndex">分页索引</param>
        /// <param name="PageSize">分页大小</param>
        /// <param name="orderByType">排序类型0时间降序1时间升序</param>
        /// <returns>任务历史列表，含总数</returns>
        public NSList<NSTaskEntity> WaringQueryHistory(
            string processName, string taskTitle, string taskState, string serialNum, string ownerAccount, string currHandlerAccount,
            string createDateBegin, string createDateEnd, string finishDateBegin, string finishDateEnd,
            string nodeName, string exceptAccount,
            int BindType,
            int orderByType, int PageIndex, int PageSize, string DepartmentID
            )
        {
            // Adds empty department and user name filters and a null connection before reaching
            // the overload that runs the procedure.
            return WaringQueryHistory(processName, taskTitle, taskState, serialNum, ownerAccount, currHandlerAccount,
            createDateBegin, createDateEnd, finishDateBegin, finishDateEnd,
            nodeName, exceptAccount,
            BindType,
            orderByType, PageIndex, PageSize, DepartmentID, "", "", "", null);
        }

        /// <summary>
        /// 查询已办任务
        /// </summary>
        /// <param name="processName">流程名称</param>
        /// <param name="taskTitle">任务标题</param>
        /// <param name="taskState">任务状态</param>
        /// <param name="ownerAccount">发起人</param>
        /// <param name="createDateBegin">发起日期始</param>
        /// <param name="createDateEnd">发起日期止</param>
        /// <param name="finishDateBegin">结束日期始</param>
        /// <param name="finishDateEnd">结束日期止</param>
        /// <param name="nodeName">结点名</param>
        /// <param name="PageIndex">分页索引</param>
        /// <param name="PageSize">分页大小</param>
        /// <param name="orderByType">排序类型0时间降序1时间升序</param>
        /// <returns>任务历史列表，含总数</returns>
        public NSList<NSTaskEntity> WaringQueryHistory(
            string processName, string taskTitle, string taskState, string serialNum, string ownerAccount, string currHandlerAccount,
            string createDateBegin, string createDateEnd, string finishDateBegin, string finishDateEnd,
            string nodeName, string exceptAccount,
            int BindType,
            int orderByType, int PageIndex, int PageSize, string DepartmentID,
            string DepartmentName, string OwnerUserName, string CurrHandlerUserName,
            SqlConnection Conn
            )
        {
            // Binds the same paging, text, date, node, ExceptAccount, BindType, department and
            // name parameters as QueryHistory. It leaves out IsMyHistoryOnly, OpUserID, OpAccount
            // and ExcludeHanding, and it calls BPM_TaskQuery_WaringTask instead.
            ParameterList Parms = new ParameterList();
            Parms.addParameter("@PageIndex", SqlDbType.Int, 0, PageIndex);
            Parms.addParameter("@PageSize", SqlDbType.Int, 0, PageSize);
            Parms.addParameter("@ProcessName", SqlDbType.NVarChar, 100, processName);
            Parms.addParameter("@Title", SqlDbType.NVarChar, 100, taskTitle);
            Parms.addParameter("@State", SqlDbType.VarChar, 10, taskState);
            Parms.addParameter("@SerialNum", SqlDbType.NVarChar, 100, serialNum);
            Parms.addParameter("@OwnerAccount", SqlDbType.NVarChar, 100, ownerAccount);
            Parms.addParameter("@CurrHandlerAccount", SqlDbType.NVarChar, 100, currHandlerAccount);
            Parms.addParameter("@CreateDateBegin", SqlDbType.VarChar, 20, createDateBegin);
            Parms.addParameter("@CreateDateEnd", SqlDbType.VarChar, 20, createDateEnd);
            Parms.addParameter("@FinishDateBegin", SqlDbType.VarChar, 20, finishDateBegin);
            Parms.addParameter("@FinishDateEnd", SqlDbType.VarChar, 20, finishDateEnd);
            Parms.addParameter("@NodeName", SqlDbType.NVarChar, 100, nodeName);
            Parms.addParameter("@OrderByType", SqlDbType.Int, 0, orderByType);


            Parms.addParameter("@ExceptAccount", SqlDbType.NVarChar, 100, exceptAccount);

            Parms.addParameter("@BindType", SqlDbType.Int, 100, BindType);
            Parms.addParameter("@DepartmentID", SqlDbType.NVarChar, 200, DepartmentID);

            Parms.addParameter("@DepartmentName", SqlDbType.NVarChar, 100, DepartmentName);
            Parms.addParameter("@OwnerUserName", SqlDbType.NVarChar, 100, OwnerUserName);
            Parms.addParameter("@CurrHandlerUserName", SqlDbType.NVarChar, 100, CurrHandlerUserName);

            DataSet ds = new DataSet();
            if (Conn != null)
                DataSource.RunProc(Conn, "BPM_TaskQuery_WaringTask", Parms, ds);
            else
                DataSource.RunProc("BPM_TaskQuery_WaringTask", Parms, ds);
            // Same two-table rule: the rows, plus a count in the second table's first cell; any
            // other result gives null.
            if (ds.Tables.Count == 2)
            {
                return new NSList<NSTaskEntity>(ds.Tables[0])
                {
                    RecodeCount = PublicFuction.CNullToInt(ds.Tables[1].Rows[0][0])
                };
            }
            return null;
        }


        #endregion

        /// <summary>
        /// 根据TaskID列表查询Task信息
        /// </summary>
        /// <param name="taskIDs">TaskID列表：逗号分隔的字符串</param>
        /// <returns></returns>
        public NSList<NSTaskEntity> QueryByTaskIDs(string taskIDs)
        {
            // Strips one leading and one trailing comma, so ",12,34," becomes "12,34" and ","
            // becomes empty. taskIDs must not be null, since StartsWith is called on it first.
            if (taskIDs.StartsWith(","))
            {
                taskIDs = taskIDs.Substring(1);
            }
            if (taskIDs.EndsWith(","))
            {
                taskIDs = taskIDs.Substring(0, taskIDs.Length - 1);
            }
            DataTable resultTable = new DataTable();
            // An empty list skips the query and returns an NSList over an empty table.
            if (!String.IsNullOrEmpty(taskIDs))
            {
                // Each ID gets its own parameter named by position. "12, 34" binds @TaskID0 = "12"
                // and @TaskID1 = "34" after Trim and produces IN(@TaskID0,@TaskID1). An empty
                // entry, such as the middle of "1,,2", is bound as an empty string.
                string[] ids = taskIDs.Split(',');
                ParameterList Parms = new ParameterList();
                List<string> paramNames = new List<string>();
                for (int i = 0; i < ids.Length; i++)
                {
                    string paramName = "@TaskID" + i;
                    paramNames.Add(paramName);
                    Parms.addParameter(paramName, SqlDbType.NVarChar, 50, ids[i].Trim());
                }
                // Only the generated parameter names and the configured table prefix are
                // concatenated into the SQL; the ID values stay in parameters. A task with no
                // matching user still appears, with a null OwnerUserName.
                string sql = "select a.*,u.UserName as OwnerUserName from " + BPMDBSetting.DBNameSql + $@"BPMInstTasks a " +
                    $@" with(nolock) left join  System_Users u "
                 + " with(nolock) on a.OwnerAccount=u.Account "
                 + " where a.TaskID in(" + string.Join(",", paramNames) + ")";
                DataSource.Query(sql, Parms, resultTable);
            }
            return new NSList<NSTaskEntity>(resultTable);
        }

        /// <summary>
        /// 工程指挥平台 处理在线质询提醒
        /// </summary>
        /// <param name="Account"></param>
        /// <returns></returns>
        public DataTable GetZxzgTixing(string Account,string bpmConn)
        {
            // Only tasks created in the last six months count. The cutoff is formatted yyyy-MM-dd
            // and bound as a 10-character string that is compared with CreateAt.
            string beginDate = DateTime.Now.AddMonths(-6).ToString("yyyy-MM-dd");
            // Selects the unfinished human steps of running tasks in a fixed list of process
            // names, using unprefixed table names.
            string condition = " select a.TaskID,a.StepID,a.NodeName from BPMInstProcSteps a with(nolock) inner join BPMInstTasks b with(nolock) ON a.TaskID = b.TaskID where b.State='Running' and a.FinishAt is null  and a.HumanStep=1  and b.ProcessName in ('投诉单','意见单','其他单','表扬单','园区服务单','APP投诉单','鹰眼单') ";

            // Each step must also be addressed to Account through ExtRecipient.
            string sql = condition + " AND ExtRecipient=@Account and b.CreateAt >= @BeginDate ";
            ParameterList Parms = new ParameterList();
            Parms.addParameter("@Account", SqlDbType.NVarChar, 0, Account);
            Parms.addParameter("@BeginDate", SqlDbType.NVarChar, 10, beginDate);
            DataTable dt = new DataTable();
            // A new connection is built from the bpmConn string passed in, so this query targets
            // that database rather than the default data source.
            SqlConnection cnn = new SqlConnection(bpmConn);
            DataSource.Query(cnn, sql, Parms, dt);
            return dt;
        }

        /// <summary>
        ///  获取在线质询单是否在72小时内处理
        /// </summary>
        /// <param name="TaskID"></param>
        /// <returns></returns>
        public string IsTimeliness(string TaskID)
        {
            // For the given task, pairs each step at the first named review node (A) with the
            // first later step at the handler node (B); NOT EXISTS rejects any B that has another
            // handler step between A and B. DATEDIFF(HH) counts the hour boundaries crossed from
            // A's FinishAt to B's, and MAX takes the longest such gap over all A steps. The filter
            // on b.NodeName makes the left join act as an inner join.
            string sql = "SELECT MAX(DATEDIFF(HH,a.FinishAt,b.FinishAt)) AS Hours  FROM " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBNameSql + "BPMInstProcSteps A  with(nolock)  LEFT JOIN " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBNameSql + "BPMInstProcSteps B  with(nolock) ON A.TaskID = B.TaskID  WHERE A.TaskID=@TaskID AND A.NodeName='呼叫中心主管审核'  AND b.NodeName='区域负责人处理' AND (B.StepID - A.StepID)>0 AND  NOT EXISTS(SELECT 1 FROM " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBNameSql + "BPMInstProcSteps D with(nolock)  WHERE D.NodeName='区域负责人处理' AND (D.StepID - B.StepID)<0 and D.TaskID = B.TaskID AND (D.StepID - A.StepID)>0) ";
            ParameterList Parms = new ParameterList();
            Parms.addParameter("@TaskID", SqlDbType.NVarChar, 0, TaskID);
            DataTable dt = new DataTable();
            DataSource.Query(sql, Parms, dt);
            decimal Hours = 0;
            decimal Hours2 = 0;
            // An aggregate without GROUP BY always yields one row, so this branch runs. When
            // nothing matches, the cell is NULL and Hours takes whatever CNullToDec returns for
            // it.
            if (dt.Rows.Count > 0)
            {
                Hours = PublicFuction.CNullToDec(dt.Rows[0]["Hours"]);
            }
            // The second measure counts only when A is the return-visit review node and its
            // SelAction is sysRecedeBack. B is the first handler step after A with no handler or
            // return-visit step in between.
            string sql2 = "SELECT MAX(DATEDIFF(HH,a.FinishAt,b.FinishAt)) AS Hours  FROM " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBNameSql + "BPMInstProcSteps A  with(nolock)  LEFT JOIN " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBNameSql + "BPMInstProcSteps B  with(nolock) ON A.TaskID = B.TaskID  WHERE A.TaskID=@TaskID AND A.NodeName='呼叫中心主管审核回访' AND A.SelAction='sysRecedeBack'  AND b.NodeName='区域负责人处理' AND (B.StepID - A.StepID)>0 AND  NOT EXISTS(SELECT 1 FROM " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBNameSql + "BPMInstProcSteps D  with(nolock)  WHERE (D.NodeName='区域负责人处理' OR D.NodeName='呼叫中心主管审核回访') AND (D.StepID - B.StepID)<0 and D.TaskID = B.TaskID AND (D.StepID - A.StepID)>0) ";
            ParameterList Parms2 = new ParameterList();
            Parms2.addParameter("@TaskID", SqlDbType.NVarChar, 0, TaskID);
            DataTable dt2 = new DataTable();
            DataSource.Query(sql2, Parms2, dt2);
            if (dt2.Rows.Count > 0)
            {
                Hours2 = PublicFuction.CNullToDec(dt2.Rows[0]["Hours"]);
            }

            // The larger of the two gaps decides: gaps of 30 and 80 hours give 80, which is 72 or
            // more, so the result is "2".
            if (Hours < Hours2)
            {
                Hours = Hours2;
            }
            // Under 72 hours returns "1" and 72 or more returns "2"; exactly 72 counts as late.
            if (Hours < 72)
            {
                return "1";
            }
            else
            {
                return "2";
            }
        }

        /// <summary>
        /// Same rule as IsTimeliness with a single measure. It runs from each step at the first
        /// named node to the first later step at the branch handler node, and returns "1" under 72
        /// hours and "2" otherwise.
        /// </summary>
        public string IsTimelinessYY(string TaskID)
        {
            string sql = "SELECT MAX(DATEDIFF(HH,a.FinishAt,b.FinishAt)) AS Hours  FROM " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBNameSql + "BPMInstProcSteps A  with(nolock)  LEFT JOIN " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBNameSql + "BPMInstProcSteps B  with(nolock) ON A.TaskID = B.TaskID  WHERE A.TaskID=@TaskID AND A.NodeName='送审'  AND b.NodeName='分子公司负责人处理' AND (B.StepID - A.StepID)>0 AND  NOT EXISTS(SELECT 1 FROM " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBNameSql + "BPMInstProcSteps D  with(nolock) WHERE D.NodeName='分子公司负责人处理' AND (D.StepID - B.StepID)<0 and D.TaskID = B.TaskID AND (D.StepID - A.StepID)>0) ";
            ParameterList Parms = new ParameterList();
            Parms.addParameter("@TaskID", SqlDbType.NVarChar, 0, TaskID);
            DataTable dt = new DataTable();
            DataSource.Query(sql, Parms, dt);
            decimal Hours = 0;
            if (dt.Rows.Count > 0)
            {
                Hours = PublicFuction.CNullToDec(dt.Rows[0]["Hours"]);
            }
            if (Hours < 72)
            {
                return "1";
            }
            else
            {
                return "2";
            }


        }


        #region App

        /// <summary>
        /// Returns the BPM server's process names followed by the names from YzInterface, with no
        /// deduplication, so a name present in both appears twice. The connection logs in as
        /// SystemUsers.Account.
        /// </summary>
        public List<MobileProcessNameEntity> GetProcessNames(string account)
        {
            List<MobileProcessNameEntity> list = new List<MobileProcessNameEntity>();

            #region BPM接口
            BPMConnection processConn = new BPMConnection();

            SystemParamValue pv = new SystemParamValue();

            #region 建立BPM连接

            // The server host and port come from system parameters; the port string is converted
            // with CNullToInt.
            string bpmServer = pv.getParamValue("100801", "5");
            int BPMServerPort = PublicFuction.CNullToInt(pv.getParamValue("100801", "6"));

            //BPM连接参数
            CnnData bpm_data = new CnnData(
                bpmServer,
                SystemUsers.Account,
                string.Empty,
                BPMServerPort
            );
            #endregion

            BPMObjectNameCollection ameCollection = new BPMObjectNameCollection();
            // Close in finally runs even if Open, the name fetch or the YzInterface call throws,
            // and the exception still reaches the caller.
            try
            {
                processConn.Open(bpm_data);

                ameCollection = ProcessNameManager.GetProcessNames(processConn);

                string[] narr = ameCollection.ToArray();
                MobileProcessNameEntity entity;
                foreach (string dr in narr)
                {
                    entity = new MobileProcessNameEntity();
                    entity.ProcessName = PublicFuction.CNullToStr(dr);

                    list.Add(entity);
                }
                YzInterface client = new YzInterface();
                YzInterface.SearchProcessDetail processTreeDS = client.QueryBPMProcessByName();
                // Names from YzInterface are appended only when its total is positive. Their
                // ProcessName is copied as is, while the BPM names pass through CNullToStr.
                if (processTreeDS.total > 0)
                {
                    foreach (YzInterface.SearchProcessChildrenItem dr in processTreeDS.children)
                    {
                        entity = new MobileProcessNameEntity();
                        entity.ProcessName = dr.ProcessName;

                        list.Add(entity);
                    }
                }
            }
            finally
            {
                // Closes the BPMConnection that the try block opened.
                processConn.Close();
            }
            #endregion
            return list;
        }

        /// <summary>
        /// 获取委托类型流程
        /// </summary>
        /// <returns></returns>
        public List<MobileProcessNameEntity> GetProcessType()
        {
            // Builds the same list in the same steps as GetProcessNames: BPM server names first,
            // then YzInterface names when its total is positive, with the connection closed in
            // finally.
            List<MobileProcessNameEntity> list = new List<MobileProcessNameEntity>();
            #region BPM接口
            BPMConnection processConn = new BPMConnection();

            SystemParamValue pv = new SystemParamValue();

            #region 建立BPM连接

            string bpmServer = pv.getParamValue("100801", "5");
            int BPMServerPort = PublicFuction.CNullToInt(pv.getParamValue("100801", "6"));

            //BPM连接参数
            CnnData bpm_data = new CnnData(
                bpmServer,
                SystemUsers.Account,
                string.Empty,
                BPMServerPort
            );
            #endregion

            BPMObjectNameCollection ameCollection = new BPMObjectNameCollection();
            try
            {
                processConn.Open(bpm_data);

                ameCollection = ProcessNameManager.GetProcessNames(processConn);

                string[] narr = ameCollection.ToArray();
                MobileProcessNameEntity entity;
                foreach (string dr in narr)
                {
                    entity = new MobileProcessNameEntity();
                    entity.ProcessName = PublicFuction.CNullToStr(dr);
                    list.Add(entity);
                }
                YzInterface client = new YzInterface();
                YzInterface.SearchProcessDetail processTreeDS = client.QueryBPMProcessByName();
                if (processTreeDS.total > 0)
                {
                    foreach (YzInterface.SearchProcessChildrenItem dr in processTreeDS.children)
                    {
                        entity = new MobileProcessNameEntity();
                        entity.ProcessName = dr.ProcessName;
                        list.Add(entity);
                    }
                }
            }
            finally
            {
                processConn.Close();
            }
            #endregion
            return list;
        }

        /// <summary>
        /// 获取我的待办
        /// </summary>
        /// <returns></returns>
        public BPMTaskListCollection GetMyTask()
        {
            #region BPM接口
            // Reads the current user's rows from the YZV_TaskList view through BPMDataSource,
            // matching ExtRecipient to SystemUsers.Account, and maps each row into a
            // BPMTaskListItem in the order the view returns them.
            string sql = @"select * from YZV_TaskList where ExtRecipient = @ExtRecipient";

            ParameterList Parms = new ParameterList();
            // This addParameter form takes only a name and a value, with no explicit type or size.
            Parms.addParameter("@ExtRecipient", SystemUsers.Account);
            DataTable dt = new DataTable();
            BPMDataSource.Query(sql, Parms, dt);
            BPMTaskListCollection list = new BPMTaskListCollection();
            BPMTaskListItem item;
            foreach (DataRow dr in dt.Rows)
            {
                item = new BPMTaskListItem();
                item.TaskID = PublicFuction.CNullToInt(dr["TaskID"]);
                item.StepID = PublicFuction.CNullToInt(dr["StepID"]);
                item.ProcessName = PublicFuction.CNullToStr(dr["ProcessName"]);
                item.OwnerPositionID = PublicFuction.CNullToInt(dr["OwnerPositionID"]);
                item.OwnerAccount = PublicFuction.CNullToStr(dr["OwnerAccount"]);
                item.AgentAccount = PublicFuction.CNullToStr(dr["AgentAccount"]);
                item.CreateAt = PublicFuction.CNullToDate(dr["CreateAt"]);
                item.Description = PublicFuction.CNullToStr(dr["Description"]);
                // StepPath and StepName are read from the view's NodePath and NodeName columns.
                item.StepPath = PublicFuction.CNullToStr(dr["NodePath"]);
                item.StepName = PublicFuction.CNullToStr(dr["NodeName"]);
                item.ReceiveAt = PublicFuction.CNullToDate(dr["ReceiveAt"]);
                // Share is cast directly, so it must be a non-null bit; a DBNull value throws
                // InvalidCastException.
                item.Share = (bool)dr["Share"];
                // GetTaskState below turns the state text into the enum.
                item.TaskState = GetTaskState(PublicFuction.CNullToStr(dr["State"]));
                item.SerialNum = PublicFuction.CNullToStr(dr["SerialNum"]);

                item.TimeoutFirstNotifyDate = PublicFuction.CNullToDate(dr["TimeoutFirstNotifyDate"]);
                item.TimeoutDeadline = PublicFuction.CNullToDate(dr["TimeoutDeadline"]);
                item.TimeoutNotifyCount = PublicFuction.CNullToInt(dr["TimeoutNotifyCount"]);
                item.ParentTaskID = PublicFuction.CNullToInt(dr["ParentTaskID"]);
                item.ParentStepID = PublicFuction.CNullToInt(dr["ParentStepID"]);
                item.ParentStepName = PublicFuction.CNullToStr(dr["ParentStepName"]);

                list.Add(item);
            }
            #endregion
            // Returns an empty collection when the view has no rows for the user.
            return list;
        }

        /// <summary>
        /// Trims the name and matches it, case-sensitively, against the listed state names;
        /// anything else, such as "running" in lower case, falls back to Unknow. A null stateName
        /// throws on Trim.
        /// </summary>
        public TaskState GetTaskState(string stateName)
        {
            TaskState state = TaskState.Unknow;
            switch (stateName.Trim())
            {
                case "Running":
                    state = TaskState.Running;
                    break;
                case "Pause":
                    state = TaskState.Pause;
                    break;
                case "Stopped":
                    state = TaskState.Stopped;
                    break;
                case "Aborted":
                    state = TaskState.Aborted;
                    break;
                case "Approved":
                    state = TaskState.Approved;
                    break;
                case "Rejected":
                    state = TaskState.Rejected;
                    break;
                case "Deleted":
                    state = TaskState.Deleted;
                    break;
                case "Unknow":
                    state = TaskState.Unknow;
                    break;
            }
            return state;
        }
        #endregion
    }

}
