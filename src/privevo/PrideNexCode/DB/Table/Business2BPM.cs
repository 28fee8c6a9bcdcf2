/*
 * Reads and writes the business-to-BPM configuration: business rows in WF_Business,
 * business-to-process mappings in WF_Business2BPM, per-process switches in WF_BusinessConfig, and
 * task and step rows in a separate BPM database. That database's name is read from
 * System_ParamValue (type '100801', value 2) or from BPMUtility.GetDbName. Each method builds its
 * own SQL text or stored-procedure parameter list and runs it through DataSource.Query, Execute or
 * RunProc. It then returns the filled DataTable, a ReturnCode or a derived flag. No state is kept
 * between calls, so the methods can be called in any order.
 */
using System;
using System.Collections;
using System.Text;
using System.Data;
using COSystemLib.Base;
using System.Drawing.Printing;
using COSystemLib;
using COSystemLib.Ado;
using COSystemLib.BPMWorkFlow;

namespace PrideNex
{
    /// <summary>
    /// 业务配置类
    /// </summary>
    public class Business2BPM : COSystemLib.BusinessBase
    {
        /// <summary>
        /// Hands the table name WF_Business to the BusinessBase constructor; the class adds no
        /// fields of its own.
        /// </summary>
        public Business2BPM()
            : base("WF_Business")
        {
        }

        /// <summary>
        /// 查询用户业务申请信息
        /// </summary>
        /// <param name="Condition"></param>
        /// <returns></returns>
        public DataTable Query(string Condition)
        {
            // BPMCount is the number of WF_Business2BPM rows per BusinessCode, and the left join
            // leaves it NULL for a business with no mapped processes. StyleName comes from
            // parameter type '100802'. "Where 1=1" lets a caller's filter be appended directly.
            string sql = @"Select A.*,P.ParamValueName StyleName,C.BPMCount From WF_Business A 
Left Join System_ParamValue P On P.ParamTypeID='100802' And A.StyleID=P.ParamValueID 
Left Join (
  Select A.BusinessCode,Count(*) BPMCount From WF_Business2BPM A Group By A.BusinessCode 
) C On A.BusinessCode=C.BusinessCode 
 Where 1=1 
";
            // Condition is pasted in as raw SQL before the Order By, so it must start with a
            // connector such as " And A.Status=1"; null means no filter.
            if (Condition != null)
                { sql = sql + Condition; };
            sql = sql + " Order By A.BusinessCode \n";
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            return dt;
        }
        /// <summary>
        /// 查询是否可执行批量审批
        /// </summary>
        /// <param name="BusinessCode"></param>
        /// <returns></returns>
        public static int IsRight(int BusinessCode)
        {
            // Returns 1 when a row exists for the code with Status=1 and 0 otherwise; for example,
            // a business whose Status is 0 gives 0. The static form needs no instance.
            string sql = @"Select A.* From WF_Business A 
 Where A.BusinessCode=" + BusinessCode + @" And A.Status=1 
";
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            if (dt.Rows.Count > 0)
            {
                return 1;
            }
            else { return 0; }
        }

        /// <summary>
        /// 查询是否可执行批量审批
        /// </summary>
        /// <param name="BusinessCode"></param>
        /// <returns></returns>
       
         public bool IsRights(int BusinessCode)
        {
            // Runs the same Status=1 test as IsRight but returns a bool.
            string sql = @"Select A.* From WF_Business A 
 Where A.BusinessCode=" + BusinessCode + @" And A.Status=1 
";
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            if (dt.Rows.Count > 0)
            {
                return true;
            }
            else { return false; }
        }

         /// <summary>
         /// 查询是否可执行批量审批
         /// </summary>
         /// <param name="BusinessCode"></param>
         /// <returns></returns>
         public DataTable IsRights(string BusinessCode)
         {
             // BusinessCode must be a non-empty comma-separated list such as "3,7", because it is
             // placed inside IN(...). Unlike the int overload, rows are returned whatever their
             // Status.
             string sql = @"Select A.* From WF_Business A 
 Where A.BusinessCode IN(" + BusinessCode + @") 
";
             DataTable dt = new DataTable();
             DataSource.Query(sql, null, dt);
             return dt;
         }

        /// <summary>
        ///  查询BPM业务流程
        /// </summary>
        /// <param name="Condition"></param>
        /// <returns></returns>
        public DataTable QueryBPM(string Condition)
        {
            // Lists process mappings, newest ID first, each with its business name. Condition
            // follows the same raw-append rule as Query, and BusinessName is NULL when no business
            // row matches.
            string sql = @"Select A.*,B.BusinessName From WF_Business2BPM A 
Left Join WF_Business B On A.BusinessCode=B.BusinessCode 
 Where 1=1 
";
            if (Condition != null)
            { sql = sql + Condition; };
            sql = sql + " Order By A.ID Desc \n";
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            return dt;
        }
        /// <summary>
        ///  查询BPM业务流程
        /// </summary>
        /// <param name="BusinessCode"></param>
        /// <returns></returns>
        public DataTable QueryBPMName(int BusinessCode)
        {
            // Returns every mapping of one business, newest ID first.
            string sql = @"Select A.* From WF_Business2BPM A 
 Where 1=1 And A.BusinessCode=" + BusinessCode + @" 
";
            sql = sql + " Order By A.ID Desc \n";
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            return dt;
        }
        /// <summary>
        /// 获取StepID
        /// </summary>
        /// <param name="TaskID"></param>
        /// <returns></returns>
        public int GetStepID(int TaskID)
        {

            // The row with the highest ID for the task supplies StepID. A result of 0 means either
            // no row or a StepID that CNullToInt turned into 0.
            string sql = @"Select A.* From WF_BusinessUserBPM A 
 Where 1=1 And A.TaskID="+TaskID+@" 
";
            sql = sql + " Order By A.ID Desc \n";
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            if (dt.Rows.Count > 0)
            {
                DataRow dr = dt.Rows[0];
                return PublicFuction.CNullToInt(dr["StepID"]);
            }
            else
                return 0;
        }
        public DataTable QueryBPM(int TaskID)
        {
            // The BPM database name cannot be passed as a parameter, so the query is assembled as
            // text and run with EXEC. TOP 1 combined with StepID DESC picks the task's highest
            // step, and TaskID is spliced into the string literal.
            string sql = @"DECLARE @BPMDB varchar(50) 
 DECLARE @sql VARCHAR(MAX) 
 Select @BPMDB=ParamValue From System_ParamValue WITH(NOLOCK) where ParamTypeID='100801' and ParamValueID=2 
 SELECT @sql='SELECT TOP 1 A.TaskID,A.State,B.StepID,B.OwnerAccount 
 FROM '+@BPMDB+'..BPMInstTasks A WITH(NOLOCK) 
 LEFT JOIN '+@BPMDB+'..BPMInstProcSteps B WITH(NOLOCK) ON A.TaskID=B.TaskID 
 WHERE A.TaskID= 
" + TaskID + @" ORDER BY A.TaskID,B.StepID DESC' 
 EXEC(@sql) 
";
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            return dt;
        }

        /// <summary>
        /// 删除业务流程
        /// </summary>
        ///  <param name="ID"></param>
        /// <returns></returns>
        public ReturnCode DelBPMName(int ID)
        {
            // Removes one mapping row by ID; the WF_Business row is left untouched.
            string sql = @"Delete From WF_Business2BPM  
 Where ID=" + ID;
            return DataSource.Execute(sql, null);
        }
        /// <summary>
        /// 编辑BPM业务信息
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="dllName"></param>
        /// <param name="fullClassName"></param>
        /// <returns></returns>
        public ReturnCode EditBPMInfo(int ID, string dllName, string fullClassName)
        {
            // The ID goes into the text, while the two names are sent as VarChar(200) parameters.
            string sql = "UPDATE WF_Business2BPM SET DllName=@DllName,FullClassName=@FullClassName WHERE ID=" + ID;
            ParameterList pl = new ParameterList();
            pl.addParameter("@DllName", SqlDbType.VarChar, 200, dllName);
            pl.addParameter("@FullClassName", SqlDbType.VarChar, 200, fullClassName);
            return DataSource.Execute(sql, pl);
        }
        /// <summary>
        /// 停用启用流程
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="Status"></param>
        /// <returns></returns>
        public ReturnCode StopBPMName(int ID, string Status)
        {
            // Status is sent as text. CheckRepeat treats a mapping as active when its Status is
            // NULL or 0.
            string sql = @"Update WF_Business2BPM set Status=@Status 
 Where ID=" + ID;
            ParameterList pl = new ParameterList();
            pl.addParameter("@Status", SqlDbType.VarChar, 50, Status);
            return DataSource.Execute(sql, pl);
        }
        /// <summary>
        /// 保存流程
        /// </summary>
        /// <param name="BusinessCode"></param>
        /// <param name="BPMName"></param>
        /// <returns></returns>
        public ReturnCode AddBPMName(int BusinessCode, string BPMName)
        {
            // Names are split on '§', and each piece becomes its own guarded insert in a single
            // batch. For example, "A§B" produces two statements, and a name already mapped to the
            // business is skipped. DllName and FullClassName are copied from the WF_Business row,
            // so nothing is inserted if that business does not exist. A trailing '§' yields an
            // empty name piece.
            string[] bpmnamelist = BPMName.Split(new char[] { '§' });
            StringBuilder sbsql = new StringBuilder();
            for (int i = 0; i < bpmnamelist.Length; i++)
            {
                sbsql.Append(@"IF Not Exists(Select 1 From WF_Business2BPM Where BusinessCode=@BusinessCode And BPMName='" + PublicFuction.CStrToSqlStr(bpmnamelist[i]) + @"') 
Insert Into WF_Business2BPM(BusinessCode,BPMName,DllName,FullClassName) 
Select BusinessCode,'" + PublicFuction.CStrToSqlStr(bpmnamelist[i]) + @"',DllName,FullClassName From WF_Business Where BusinessCode=@BusinessCode 
");
            }

            ParameterList pl = new ParameterList();
            // The single @BusinessCode parameter serves every statement in the batch.
            pl.addParameter("@BusinessCode", SqlDbType.Int, 0, BusinessCode);
            ReturnCode rc = new ReturnCode();
            rc = DataSource.Execute(sbsql.ToString(), pl);
            pl.clare();
            return rc;
        }
        /// <summary>
        /// 配置业务状态
        /// </summary>
        /// <returns></returns>
        public ReturnCode SaveStatus(int BusinessCode, int Status)
        {
            // Both values are concatenated into the text. Status=1 is the value IsRight, IsRights
            // and CheckRepeat treat as enabled.
            string sql = @"Update WF_Business 
 Set Status=" + Status + @" 
  Where BusinessCode=" + BusinessCode + @"
";
            return DataSource.Execute(sql, null);
        }
        /// <summary>
        /// 查询未执行的任务
        /// noAudit      是否只查询未审批流程｛2代表未审批，1代表已经审批｝
        /// </summary>
        /// <returns></returns>
        public DataTable QueryUnexecuted(Hashtable ht)
        {
            // Caller filters from the hashtable become procedure parameters, and the current
            // user's ID is added, so results depend on the signed-in user.
            ParameterList pl = PublicFunction.Hashtable2Pl(ht);
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            DataTable dt = new DataTable();
            DataSource.RunProc("BPM_TaskUnexecutedQuery", pl, dt);
            return dt;
        }
        /// <summary>
        /// 没有发送邮件的任务重新执行
        /// </summary>
        public ReturnCode Execute(string TaskID)
        {
            ParameterList pl = new ParameterList();
            // TaskID arrives as a string but is declared BigInt, so it must hold digits.
            pl.addParameter("@TaskID", SqlDbType.BigInt, 0, TaskID);
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            ReturnCode rc = new ReturnCode();
            rc = DataSource.RunProc("BPM_TaskReExecuted", pl);
            return rc;
        }
        /// <summary>
        /// 查询业务配置
        /// </summary>
        /// <returns></returns>
        public DataTable QueryBPMConfig(string BPMName)
        {
            DataTable dt = new DataTable();
            // An empty or null BPMName returns an empty DataTable with no columns, and no query is
            // run.
            if (!string.IsNullOrEmpty(BPMName))
            {
                // Lists every parameter of type '10087005' in OrderId order. A WF_BusinessConfig
                // value for this process overrides the default ParamValue when present.
                string sql = @"select P.ParamValueName,P.ParamValueID,(case when W.ParamValue is null then P.ParamValue else W.ParamValue end) as ParamValue from System_ParamValue P 
 Left join  WF_BusinessConfig  W ON W.ParamValueID=P.ParamValueID and W.BPMName=@BPMName 
 where P.ParamTypeID='10087005' order by P.OrderId 
";
                ParameterList pl = new ParameterList();
                pl.addParameter("@BPMName", SqlDbType.VarChar, 200, BPMName);
                DataSource.Query(sql, pl, dt);
            }

            return dt;
        }
        /// <summary>
        /// 保存业务配置
        /// BPMName  业务名称
        /// </summary>
        /// <returns></returns>
        public ReturnCode SaveConfig(string ParamValueID, int ParamValue, string BPMName)
        {
            StringBuilder sbSql = new StringBuilder();
            // Performs an upsert keyed on (ParamValueID, BPMName): it inserts when no row exists
            // and updates otherwise, stamping the user and GETDATE() either way.
            sbSql.Append("IF Not Exists(select 1 from WF_BusinessConfig where ParamValueID=@ParamValueID and BPMName=@BPMName) \n");
            sbSql.Append(" Begin \n");
            sbSql.Append("   insert into WF_BusinessConfig(BPMName,ParamValueID,ParamValue,UpdateUserid,UpdateTime) \n");
            sbSql.Append("   values(@BPMName,@ParamValueID,@ParamValue,@UpdateUserid,GETDATE()) \n");
            sbSql.Append(" End \n");
            sbSql.Append("Else \n");
            sbSql.Append(" update WF_BusinessConfig set ParamValue=@ParamValue,UpdateUserid=@UpdateUserid,UpdateTime=GETDATE() where BPMName=@BPMName and ParamValueID=@ParamValueID ");
            ParameterList pl = new ParameterList();
            pl.addParameter("@BPMName", SqlDbType.VarChar, 200, BPMName);
            pl.addParameter("@ParamValueID", SqlDbType.VarChar, 20, ParamValueID);
            // ParamValue is sent as TinyInt, so only 0–255 fits the declared type.
            pl.addParameter("@ParamValue", SqlDbType.TinyInt, 0, ParamValue);
            pl.addParameter("@UpdateUserid", SqlDbType.BigInt, 0, SystemUsers.UserID);
            ReturnCode rc = new ReturnCode();
            rc = DataSource.Execute(sbSql.ToString(), pl);
            pl.clare();
            return rc;
        }
        /// <summary>
        /// 判断用户是否允许操作
        /// </summary>
        /// <param name="TaskId"></param>
        /// <param name="OperateType"></param>
        /// <returns></returns>
        public bool AllowOperate(int TaskId,int OperateType)
        {
            // Starts as allowed, so a missing config row or any exception caught below leaves the
            // operation permitted.
            bool allowOperate = true;
            #region 判断是否锁定了
            DataTable dt = new DataTable();
            try
            {
                string PDBN = new SystemParamValue().getParamValue("100801", "2");
                // The task's ProcessName from the BPM database is used as a LIKE pattern against
                // BPMName, and OperateType selects the ParamValueID.
                string sql = @"select ParamValue from WF_BusinessConfig where BPMName like (select ProcessName from "+PDBN+@"..BPMInstTasks where TaskID="+TaskId+") and ParamValueID="+OperateType+@"";
                 DataSource.Query(sql, null, dt);
                 if (dt.Rows.Count > 0)
                 {
                     // Operation is allowed only when the stored value is 0; for example, a stored
                     // 1 gives false.
                     allowOperate=PublicFuction.CNullToInt(dt.Rows[0][0]).Equals(0);
                 }
            }
            catch (Exception)
            {
            }
            return allowOperate;
            #endregion
        }

        /// <summary>
        /// 操作日志查询
        /// TaskName           流程名称
        /// TaskID             流程ID
        /// OperatorName       用户名称
        /// OperateRemark      操作日志
        /// beginDate          开始时间
        /// endDate            结束时间
        /// </summary>
        /// <param name="ht"></param>
        /// totalCount递归查询总数
        /// <returns></returns>
        public DataTable OperLogQuery(Hashtable ht, out int totalCount)
        {
            DataSet ds = new DataSet();
            ParameterList pl = PublicFunction.Hashtable2PlNoTrans(ht);
            // The procedure returns two result sets. The first cell of the first holds the total
            // count, and the second holds the rows.
            DataSource.RunProc("BPM_Bus_OperLog_Query", pl, ds);
            // Expects at least one row in the first result set; otherwise indexing Rows[0] throws.
            totalCount = PublicFuction.CNullToInt(ds.Tables[0].Rows[0][0]);
            return ds.Tables[1];
        }

        /// <summary>
        /// 重转交后，考核时间和经办人不会重新复制   任务关联的所有工作联系单的经办人（是否考核表）的经办人未被修改
        /// 经办人增加处理。
        /// </summary>
        /// <param name="StepID"></param>
        /// <param name="MemberFullName"></param>
        public void AssignownerHandle(int StepID, string MemberFullName)
        {
            DataTable dt = new DataTable();
            try
            {
                // Everything below runs inside the try, and the empty catch means failures return
                // silently with nothing updated.
                string PDBName = BPMUtility.GetDbName(false);

                //任务
                string getTaskSql = @"select TaskID,ProcessName,NodeName,OwnerAccount from " + PDBName + @"..BPMInstProcSteps with(nolock) where StepID = @StepID";
                ParameterList pl = new ParameterList();
                pl.addParameter("@StepID", SqlDbType.BigInt, 0, StepID);
                DataSource.Query(getTaskSql, pl, dt);
                if (dt.Rows.Count > 0)
                {
                    string ProcessName = PublicFuction.CNullToStr(dt.Rows[0]["ProcessName"]);
                    int TaskID = PublicFuction.CNullToInt(dt.Rows[0]["TaskID"]);
                    string NodeName = PublicFuction.CNullToStr(dt.Rows[0]["NodeName"]);
                    string assignOwnerAcct = PublicFuction.CNullToStr(dt.Rows[0]["OwnerAccount"]);

                    //工作联系单
                    if ((ProcessName == "02.01.02 工作联系单") && (NodeName == "签收回复"))
                    {
                        // The account is the text after the last '/', so "a/b/c" gives "c". A name
                        // with no '/' is used whole, since LastIndexOf returns -1.
                        string NewAccount = MemberFullName.Substring(MemberFullName.LastIndexOf("/") + 1);
                        //更新人名称
                        DataTable userNameDt = new DataTable();
                        string userNameSql = @"select UserName from  System_Users with(nolock) where Account = @NewAccount";
                        ParameterList pl2 = new ParameterList();
                        pl2.addParameter("@NewAccount", SqlDbType.VarChar, 200, NewAccount);
                        DataSource.Query(userNameSql, pl2, userNameDt);
                        // An account not found in System_Users leaves the sign list unchanged.
                        if (userNameDt.Rows.Count > 0)
                        {
                            string NewUserName = PublicFuction.CNullToStr(userNameDt.Rows[0]["UserName"]);
                            // Moves the task's sign-list rows from the step's OwnerAccount to the
                            // new account and user name.
                            string updateOwnerSql = @"update " + PDBName + "..BPM_WorkContact_SignList set SignAccout = @NewAccount,SignPerson= @NewUserName where TaskID = @TaskID and SignAccout = @OwnerAccount";
                            ParameterList pl3 = new ParameterList();
                            pl3.addParameter("@NewAccount", SqlDbType.VarChar, 200, NewAccount);
                            pl3.addParameter("@NewUserName", SqlDbType.VarChar, 200, NewUserName);
                            pl3.addParameter("@OwnerAccount", SqlDbType.VarChar, 200, assignOwnerAcct);
                            pl3.addParameter("@TaskID", SqlDbType.BigInt, 0, TaskID);
                            DataSource.Execute(updateOwnerSql, pl3);
                        }
                    }

                }


            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// 检测是否业务流程配置已经配置或者配置已经停用 true---存在
        /// </summary>
        /// <param name="BusinessCode"></param>
        /// <param name="BPMName"></param>
        /// <returns></returns>
        public bool CheckRepeat(string BusinessCode, string BPMName)
        {
            bool res = false;
            DataTable dt = new DataTable();
            //流程名称拼接
            string strBPM = PublicFuction.FormatStrIN(BPMName.Replace('§', ','));

            // Counts active mappings (Status NULL or 0) with these names under another enabled
            // business (Status=1). The B.Status test in WHERE drops mappings with no business row.
            string sql = @"SELECT
COUNT(1) Num FROM WF_Business2BPM A WITH (NOLOCK) LEFT JOIN WF_Business B WITH (NOLOCK) ON A.BusinessCode = B.BusinessCode 
WHERE  A.BPMName in (" + strBPM + @") AND  ISNULL(A.Status,0) = 0  AND B.Status  = 1 AND B.BusinessCode <> @BusinessCode";
            ParameterList pl = new ParameterList();
            pl.addParameter("@BusinessCode", SqlDbType.VarChar, 50, BusinessCode);
            ReturnCode rc = new ReturnCode();
            rc = DataSource.Query(sql.ToString(), pl, dt);
            // True means at least one such name is already in use elsewhere.
            if (dt != null && PublicFuction.CNullToInt(dt.Rows[0]["Num"]) > 0)
            {
                res = true;
            }
            return res;
        }
    }
}
