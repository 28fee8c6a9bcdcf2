/*
 * Keeps a table of scheduled automatic process launches and runs the ones that are due. Add,
 * Update, Delete and Query, plus the IsRepeat and IsExist checks, maintain BPM_ProcessAutoPost
 * rows. Execute selects due rows through GetWaitPostTasks and runs TaskHandle for each on its own
 * Task. All tasks share one BPMConnection, which is closed once every task ends. TaskHandle stamps
 * the row as posted and finds the receivers from the configured roles. It then builds one form XML
 * per receiver, posts it over HTTP through PostSingleProcess and DoHttpPost, and bulk-inserts one
 * result row per receiver into BPM_ProcessAutoPostDetail.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using COSystemLib;
using COSystemLib.Ado;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using System.Net;
using System.IO;
using BPM.WF;
using BPM;
using BPM.Client;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using System.Web;

namespace PrideNex
{
    /// <summary>
    /// 发起流程
    /// </summary>
    public class AutoPostTask : BusinessBase
    {
        /// <summary>
        /// Base URL placed before the posting endpoint. Execute fills it from a system parameter,
        /// so PostSingleProcess relies on it being set before any post.
        /// </summary>
        public string iPath = "";
        public string NWExID = "";

        /// <summary>
        /// 新增自动发起任务
        /// </summary>
        /// <param name="Ht"></param>
        /// <returns></returns>
        public ReturnCode Add(Hashtable Ht)
        {
            string sqlStr = string.Empty;
            ReturnCode rtn = new ReturnCode();

            string[] pts = PublicFuction.CNullToStr(Ht["ProcessType"]).Split(',');

            int index = 0;
            // Builds one INSERT per comma-separated process type, each with its own @ProcessType_n
            // placeholder, while all other columns share the same values. For P1,P2 the batch
            // holds two INSERTs using @ProcessType_0 and @ProcessType_1.
            foreach (string pt in pts)
            {
                sqlStr += @"INSERT INTO BPM_ProcessAutoPost(ProcessType,MainTableName,FirstApprovalAccountField,FirstApprovalPersonField,FrequencyM,FrequencyD,FrequencyW,DateUnit,DatePoint,ReceiverRoles,ReceiverRoleNames,IsEnable,CreateUserID,CreateDate)     
                          VALUES(@ProcessType_" + index + @",@MainTableName,@FirstApprovalAccountField,@FirstApprovalPersonField,@FrequencyM,@FrequencyD,@FrequencyW,@DateUnit,@DatePoint,@ReceiverRoles,@ReceiverRoleNames,@IsEnable,@CreateUserID,@CreateDate)";
                index++;
            }
            // The shared placeholders must be supplied by the list built from Ht. The indexed ones
            // are added below in split order, so index i always pairs with pts[i].
            ParameterList pl = PublicFunction.Hashtable2PlNoTrans(Ht);
            for (int i = 0; i < pts.Length; i++)
            {
                pl.addParameter("@ProcessType_" + i, pts[i]);
            }
            return DataSource.Execute(sqlStr, pl);
        }

        /// <summary>
        /// 删除自动发起任务
        /// </summary>
        /// <param name="ids">iD</param>
        /// <returns></returns>
        public ReturnCode Delete(string ids)
        {
            string sqlStr = string.Empty;
            ReturnCode rtn = new ReturnCode();

            // ids is a comma-separated list expanded by dbo.f_splitstr, whose F1 column holds each
            // item, so 3,7 deletes rows 3 and 7 in one statement.
            sqlStr = @"DELETE BPM_ProcessAutoPost
                    WHERE ID in (select F1 from dbo.f_splitstr(@ID,','))";

            ParameterList pl = new ParameterList();
            pl.addParameter("@ID", ids);
            return DataSource.Execute(sqlStr, pl);
        }

        /// <summary>
        ///修改自动发起任务
        /// </summary>
        /// <param name="Ht">参数</param>
        /// <returns></returns>
        public ReturnCode Update(Hashtable Ht)
        {
            string sqlStr = string.Empty;
            ReturnCode rtn = new ReturnCode();

            // ProcessType is not in the SET list, so a row keeps the type it was added with and is
            // located by the @ID taken from Ht.
            sqlStr = @"
UPDATE BPM_ProcessAutoPost
SET MainTableName = @MainTableName
,FirstApprovalAccountField = @FirstApprovalAccountField
,FirstApprovalPersonField = @FirstApprovalPersonField
,FrequencyM =@FrequencyM
,FrequencyD =@FrequencyD
,FrequencyW =@FrequencyW
,DateUnit = @DateUnit
,DatePoint = @DatePoint
,ReceiverRoles = @ReceiverRoles
,ReceiverRoleNames = @ReceiverRoleNames
,IsEnable = @IsEnable
,UpdateUserID = @UpdateUserID
,UpdateDate = @UpdateDate
WHERE ID=@ID";
            ParameterList pl = PublicFunction.Hashtable2PlNoTrans(Ht);
            return DataSource.Execute(sqlStr, pl);

        }

        /// <summary>
        ///分页进度查询
        /// </summary>
        /// <param name="Ht"></param>
        /// <returns></returns>
        public DataTable Query(Hashtable Ht, out long totalCount)
        {
            DataSet ds = new DataSet();
            ParameterList pl = PublicFunction.Hashtable2PlNoTrans(Ht);
            // The procedure must return two result sets: the first row's first column is the total
            // count for paging, and the second table is the page of rows. An empty first set makes
            // Rows[0] throw.
            DataSource.RunProc("Proc_BPMProcessAutoPost_Query", pl, ds);
            totalCount = PublicFuction.CNullToInt(ds.Tables[0].Rows[0][0]);
            return ds.Tables[1];
        }

        /// <summary>
        ///检查流程编号是否重复
        /// </summary>
        /// <param name="ProcessTypes"></param>
        /// <returns></returns>
        public int IsRepeat(string ProcessTypes)
        {
            DataTable dt = new DataTable();
            ParameterList pl = new ParameterList();
            string sqlStr = "";
            // Returns 1 if any one of the comma-separated types already has a row, so a single
            // existing type is enough to flag the whole list.
            sqlStr = @"
SELECT 1
FROM BPM_ProcessAutoPost
WHERE ProcessType in (select F1 from dbo.f_splitstr(@ProcessTypes,','))";
            pl.addParameter("@ProcessTypes", ProcessTypes);
            DataSource.Query(sqlStr, pl, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                return 1;//流程编号重复
            }
            else
            {
                return 0; //流程编号不存在
            }
        }

        /// <summary>
        ///检查表单是否存在
        /// </summary>
        /// <param name="TbName"></param>
        /// <returns></returns>
        public int IsExistTbName(string TbName)
        {
            DataTable dt = new DataTable();
            ParameterList pl = new ParameterList();
            string sqlStr = "";
            // Looks for a user table (xtype U) with that name in sysobjects, qualified by the
            // database prefix in BPMDBSetting.DBNameSql.
            sqlStr = @"select 1 from " + BPMDBSetting.DBNameSql + "sysobjects where xtype = 'U' and name = @TbName";
            pl.addParameter("@TbName", TbName);
            DataSource.Query(sqlStr, pl, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                return 1;//表单存在
            }
            else
            {
                return 0; //表单不存在
            }
        }

        /// <summary>
        ///检查字段是否存在
        /// </summary>
        /// <param name="TbName"></param>
        /// <param name="ColName"></param>
        /// <returns></returns>
        public int IsExistColName(string TbName, string ColName)
        {
            DataTable dt = new DataTable();
            ParameterList pl = new ParameterList();
            string sqlStr = "";
            // Takes the highest object id among user tables of that name, then checks syscolumns
            // for the column. If no table matches, the subquery yields NULL, no row comes back and
            // the method returns 0.
            sqlStr = @"
select name from " + BPMDBSetting.DBNameSql + @"syscolumns 
where id=(select max(id) from " + BPMDBSetting.DBNameSql + @"sysobjects where xtype='u' and name=@TbName)
and name = @ColName";
            pl.addParameter("@TbName", TbName);
            pl.addParameter("@ColName", ColName);
            DataSource.Query(sqlStr, pl, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                return 1;//字段存在
            }
            else
            {
                return 0; //字段不存在
            }
        }

        /// <summary>
        /// 执行流程
        /// </summary>
        public void Execute()
        {
            DataTable dt = GetWaitPostTasks();
            if (dt != null && dt.Rows.Count > 0)
            {
               
                  // One connection, opened as admin with the server and port read from system
                  // parameters, is shared by every task started below.
                  BPMConnection cn = new BPMConnection();
                    SystemParamValue p = new SystemParamValue();
                    string serverIP = p.getParamValue("100801", "5");
                    int sPort = PublicFuction.CNullToInt(p.getParamValue("100801", "6"));
                    BPM.CnnData cnData = new CnnData(serverIP, "admin", string.Empty, sPort);
                    if (!cn.IsOpen)
                    {
                        cn.Open(cnData);
                    }
                    // The exchange ID is fetched once here and passed to all tasks;
                    // PostSingleProcess asks for a fresh one only after a post fails.
                    string NWExID = GetExID(1, "mac");
                    iPath = PublicFuction.CNullToStr(new SystemParamValue().getParamValue("10000001", "96"));
                    System.Collections.Generic.List<System.Threading.Tasks.Task> tasks = new System.Collections.Generic.List<System.Threading.Tasks.Task>();
                    for (int i = 0; i <= dt.Rows.Count-1; i++)
                    {
                        // The loop index goes in as the task's state object, so each task reads
                        // its own row; a lambda capturing i would see the value left after the
                        // loop.
                        Task t = Task.Factory.StartNew(delegate(object j)
                        {                           
                            TaskHandle(cn, NWExID, dt.Rows[(int)j]);
                        },i);//Task类中的数据通过义参数的方式，传递到Action类中
                        tasks.Add(t);
                    }
                    // The close waits for all tasks, but Execute itself returns right after
                    // scheduling, so the connection stays open in the background until the last
                    // TaskHandle finishes.
                    Task.Factory.ContinueWhenAll(tasks.ToArray(), t =>
                    {
                        if (cn.IsOpen)
                        {
                            cn.Close();
                        }
                    });

            }
        }

        /// <summary>
        /// 获取当前时间可发起的任务数据
        /// </summary>
        /// <returns></returns>
        public DataTable GetWaitPostTasks()
        {

            DataTable dt = new DataTable();
            string Month = DateTime.Now.Month.ToString();
            string Day = DateTime.Now.Day.ToString();
            string Hour = DateTime.Now.Hour.ToString();
            string Minute = DateTime.Now.Minute.ToString();
            // DayOfWeek is 0 for Sunday, so the array maps today to the Chinese weekday character
            // compared with FrequencyW.
            string[] weekArray = new string[] { "日", "一", "二", "三", "四", "五", "六" };
            string NowWeek = weekArray[Convert.ToInt32(DateTime.Now.DayOfWeek)];
            // A row is due when four things hold. Its unit must match: Y means FrequencyM equals
            // this month, on any day of it; M means FrequencyD equals today; W means the weekday
            // matches; D means every day. DatePoint's hour must equal the current hour with its
            // minute not later than now. It must not have been posted today, and IsEnable must be
            // 是. For DatePoint 09:30, CHARINDEX is 3, so SUBSTRING(...,0,3) gives 09 and the
            // minute part gives 30. The row is then due from 9:30 to 9:59, but not from 10:00 on.
            string sqlStr = @"
select *
from BPM_ProcessAutoPost PAP with(nolock)
where ((PAP.DateUnit = 'Y' and PAP.FrequencyM = @NowM)
or (PAP.DateUnit = 'M' and PAP.FrequencyD = @NowD)
or (PAP.DateUnit = 'W' and PAP.FrequencyW = @NowW)
or PAP.DateUnit = 'D')
and CAST(SUBSTRING(DatePoint,0,CHARINDEX(':',DatePoint)) AS INT)=CAST(@NowDatePointH AS INT)
and CAST(SUBSTRING(DatePoint,CHARINDEX(':',DatePoint)+1,LEN(DatePoint)-CHARINDEX(':',DatePoint)) AS INT)<=CAST(@NowDatePointM AS INT)
and (PAP.LastPostDate IS NULL OR DATEDIFF(D,PAP.LastPostDate,GETDATE())<>0)
and PAP.IsEnable = '是'";
            ParameterList pl = new ParameterList();
            pl.addParameter("@NowM", Month);
            pl.addParameter("@NowD", Day);
            pl.addParameter("@NowW", NowWeek);
            pl.addParameter("@NowDatePointH", Hour);
            pl.addParameter("@NowDatePointM", Minute);
            DataSource.Query(sqlStr, pl, dt);
            return dt;
        }

        /// <summary>
        /// 处理一个流程关联多个任务接收者
        /// </summary> 
        public void TaskHandle(BPMConnection cn,string NWExID, DataRow row)
        {           
            // The task is stamped as posted before any receiver is handled, so a later run on the
            // same day skips it even if posting fails partway.
            UpdateTask(PublicFuction.CNullToStr(row["ID"]));
            // Every receiver row starts as unsent with PostResult 0. If an exception stops the
            // loop, it is logged with the process type, and the rows not yet reached keep those
            // defaults when saved.
            DataTable dtDetail = GetReceiveUserList(PublicFuction.CNullToStr(row["ID"]),PublicFuction.CNullToStr(row["ReceiverRoles"]));
            try
            {
                if (dtDetail != null && dtDetail.Rows.Count > 0)
                {
                    // The latest library version of the process is looked up once and reused for
                    // every receiver.
                    Version version = cn.GetGlobalObjectLastVersion(StoreZoneType.Library, PublicFuction.CNullToStr(row["ProcessType"]));
                    for (int i = 0; i <= dtDetail.Rows.Count - 1; i++)
                    {
                        Hashtable Ht = new Hashtable();
                        // The task row supplies the form field names. Each launch gets one
                        // receiver's account in the field named by FirstApprovalAccountField and
                        // that receiver's user name in the field named by
                        // FirstApprovalPersonField.
                        Ht[PublicFuction.CNullToStr(row["FirstApprovalAccountField"])] = PublicFuction.CNullToStr(dtDetail.Rows[i]["ReceiverAccount"]);
                        Ht[PublicFuction.CNullToStr(row["FirstApprovalPersonField"])] = PublicFuction.CNullToStr(dtDetail.Rows[i]["ReceiverUserName"]);

                        string errcode = PostSingleProcess(PublicFuction.CNullToStr(row["ProcessType"]), version, PublicFuction.CNullToStr(row["MainTableName"]), Ht, NWExID);
                        dtDetail.Rows[i]["ResultMsg"] = errcode;
                        // The result is judged by the text success appearing anywhere in the
                        // reply: 1 marks it posted, -1 marks it failed.
                        if (errcode.IndexOf("success") == -1)
                        {
                            dtDetail.Rows[i]["PostResult"] = -1;
                        }
                        else
                        {
                            dtDetail.Rows[i]["PostResult"] = 1;
                        }
                        dtDetail.Rows[i]["PostDate"] = DateTime.Now.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                string remark = PublicFuction.CNullToStr(row["ProcessType"]) + ":自动下发异常,异常消息:" + ex.Message;
                new SystemOperationLog().add(remark);
            }
            finally
            {
                // Runs whether or not an exception occurred, so the receiver rows for this task
                // are written either way.
                UpdatePostDetail(dtDetail, "BPM_ProcessAutoPostDetail");
            }
        }
       
        /// <summary>
        /// 修改任务状态为已发起
        /// </summary>
        /// <returns></returns>
        public void UpdateTask(string ID)
        {
           string sqlStr = @"
update BPM_ProcessAutoPost
set LastPostDate = GETDATE()
where ID = @ID" + "\n";
            ParameterList pl = new ParameterList();
            pl.addParameter("@ID", ID);
            DataSource.Execute(sqlStr, pl);
        }
       
        public void UpdatePostDetail(DataTable uDt, string TabelName)
        {
            using (SqlConnection cn = new SqlConnection(SysConfig.ConnectionString))
            {
                using (SqlCommand cmd = new SqlCommand("", cn))
                {
                    try
                    {
                        cn.Open();
                        using (SqlBulkCopy bcp = new SqlBulkCopy(cn))
                        {
                            // Columns are mapped by identical name, so every column of uDt must
                            // exist under the same name in the destination table.
                            foreach (DataColumn dc in uDt.Columns)
                            {
                                bcp .ColumnMappings.Add(dc.ColumnName, dc.ColumnName);
                            }
                            bcp.BatchSize = 3000;//每次传输的行数
                            // Timeout is in seconds.
                            bcp.BulkCopyTimeout = 6000;
                            bcp.DestinationTableName = TabelName;
                            bcp.WriteToServer(uDt);
                            bcp.Close();
                        }
                    }
                    catch (Exception e)
                    {

                    }
                    finally
                    {
                        cn.Close();
                    }
                }
            }
        }
        public DataTable GetReceiveUserList(string pid, string roles)
        {
            DataTable dt = new DataTable();
            ParameterList pl = new ParameterList();
            // A user holding several of the listed roles is grouped to one row, and only users
            // with UserStatus 1 are kept. Each row is pre-filled with the task ID as PID, 未发送 as
            // ResultMsg, 0 as PostResult and the current time, matching the columns
            // UpdatePostDetail copies.
            string sql = @"
select @pid PID,u.UserID ReceiverUserID,u.Account ReceiverAccount,u.UserName ReceiverUserName,'未发送' ResultMsg,0 PostResult,GETDATE() PostDate
from (select ru.UserID
from System_RoleUser ru with(nolock)
where ru.RoleID in (select F1 from dbo.f_splitstr(@roles,','))
group by ru.UserID) main
inner join System_Users u with(nolock) on u.UserID = main.UserID and u.UserStatus =1";
            pl.addParameter("@roles", roles);
            pl.addParameter("@pid", pid);
            DataSource.Query(sql, pl, dt);
            return dt;
        }


        /// <summary>
        /// 单次发起单流程
        /// </summary>
        public string PostSingleProcess(string ProcessType, Version version, string TdName, Hashtable ht,string NWExID)
        {
                try
                {
                   string json = GetXml(ProcessType, version, TdName, ht);
                    // The exchange ID goes into the query string URL-encoded.
                    string Msg = DoHttpPost(ProcessType, json, iPath + "/BPMSite/XMLService/PostForServer.aspx?NWExID=" + HttpUtility.UrlEncode(NWExID));
                    // On a reply without success, a new exchange ID is fetched and the same XML is
                    // posted once more; the second reply is returned whatever it says.
                    if (Msg.IndexOf("success") == -1)
                    {
                       NWExID = GetExID(1, "mac");
                       Msg = DoHttpPost(ProcessType, json, iPath + "/BPMSite/XMLService/PostForServer.aspx?NWExID=" + HttpUtility.UrlEncode(NWExID));
                    }

                    string remark = "[" + ProcessType + "]" + Msg;
                    new SystemOperationLog().add(remark);

                    return Msg;

                }
                catch (Exception ex)
                {
                    // An exception's message becomes the returned text, which TaskHandle stores in
                    // ResultMsg like any reply.
                    return ex.Message;
                }


            
        }

        /// <summary>
        /// Assembles the header, then FormData with one element named after the table, holding one
        /// child element per hashtable entry. For TbName T and {A: x} the body is
        /// &lt;FormData&gt;&lt;T&gt;&lt;A&gt;x&lt;/A&gt;&lt;/T&gt;&lt;/FormData&gt;&lt;/XForm&gt;,
        /// which closes the XForm opened in the header.
        /// </summary>
        private string GetXml(string ProcessType, Version version,string TbName,Hashtable ht)
        {
            string returnXmlStr = string.Empty;
            returnXmlStr += GetXmlHead(ProcessType, version);
            returnXmlStr += @"<FormData><" + TbName + ">";
            returnXmlStr += GetXmlData(ht);
            returnXmlStr += "</" + TbName + "></FormData></XForm>";
            return returnXmlStr;
        }
        
        private string GetXmlData(Hashtable ht)
        {          
            string xmlStr = string.Empty;    
            // Hashtable enumeration order is unspecified, so the field elements may appear in any
            // order.
            foreach (string key in ht.Keys)
            {   
                xmlStr += GetXmlNode(key, PublicFuction.CNullToStr(ht[key]));
            }
            return xmlStr;
        }
        private string GetXmlHead(string ProcessType,Version version)
        {
            // Without a version the header states 1.0.
            string versionStr = version == null ? "1.0" : version.ToString();
            string xmlStr = string.Empty;      
            xmlStr = "<?xml version=\"1.0\"?><XForm><Header><Method>Post</Method><ProcessName>"+ ProcessType + "</ProcessName><ProcessVersion>"+ versionStr + "</ProcessVersion><DraftGuid></DraftGuid>";
            xmlStr += "<OwnerMemberFullName></OwnerMemberFullName><Action>提交</Action><AgreeAction>NaN</AgreeAction><UrgentLevel>0</UrgentLevel>";
            xmlStr += "<Comment>提交</Comment><InviteIndicateUsers></InviteIndicateUsers><TID>-1</TID></Header>";
            return xmlStr;
        } 

        private string GetXmlNode(string key,string value)
        {
            string returnStr = string.Empty;
            returnStr = "<"+ key + ">";
            returnStr += value;
            returnStr += "</"+ key + ">";
            return returnStr;
        }

        public string DoHttpPost(string processType, string json, string url)
        {
            string result = "";
            // The payload is sent as UTF-8 bytes, and ContentLength must equal their count.
            byte[] bs = System.Text.Encoding.UTF8.GetBytes(json);
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentLength = bs.Length;
                req.ContentType = "text/xml";
                using (Stream reqStream = req.GetRequestStream())
                {
                    reqStream.Write(bs, 0, bs.Length);
                }
                HttpWebResponse res = (HttpWebResponse)req.GetResponse();
                // GetResponse throws a WebException for error status codes, so those go to the
                // catch block; this branch sees only other non-OK codes.
                if (res.StatusCode != HttpStatusCode.OK)
                {
                    string errNumPE = string.Format("POST failed. Received HTTP {0}", res.StatusCode);
                    result = errNumPE;
                }
                else
                {
                    Stream postData = res.GetResponseStream();
                    StreamReader responseDataReader = new StreamReader(postData);
                    result = responseDataReader.ReadToEnd();
                    responseDataReader.Close();
                    postData.Close();
                }
                if (res != null)
                {
                    res.Close();
                }
                if (req != null)
                {
                    req.Abort();
                }
            }
            catch (Exception ex)
            {
                string remark = "[" + processType + "]" + ex.ToString();
                new SystemOperationLog().add(remark);

                // The failure is logged and reported as a JSON object with success set to false
                // and the exception text as errorMessage.
                JObject aaa = new JObject();
                aaa.Add("success",false);

                aaa.Add("errorMessage", ex.ToString());

                result = aaa.ToString();
            }
            finally
            {
            }

            return result;
        }

        /// <summary>
        /// 获取ExID
        /// </summary>
        /// <param name="UserID"></param>
        /// <param name="mac"></param>
        /// <returns></returns>
        private string GetExID(long UserID, string mac)
        {
            string ExID = string.Empty;
            ParameterList pl = new ParameterList();
            DataTable dt = new DataTable();

            // Tokens are keyed by user ID and mac joined with an underscore, which is 1_mac for
            // the calls in this class.
            string UserIDMac = UserID.ToString() + "_" + mac;
            // A stored token is reused only while it is no older than NWEXID_VALIDITY_TIME
            // minutes, since DATEDIFF with n counts minutes.
            string queryStr = "select NWExID from System_MobileTokenKey where UserIDMac =@UserIDMac and DATEDIFF(n,KeyTime,GETDATE())<=@ValidityTime";
            pl.addParameter("@UserIDMac", UserIDMac);
            pl.addParameter("@ValidityTime", SystemMobileTokenKey.NWEXID_VALIDITY_TIME.ToString());
            DataSource.Query(queryStr, pl, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                ExID = PublicFuction.CNullToStr(dt.Rows[0]["NWExID"]);
            }
            else
            {
                // Otherwise a new value is built from a 32-digit GUID without dashes, the user ID
                // and mac, comma-separated. It is then encoded and saved under the same key, so
                // later calls within the validity time reuse it.
                ExID = System.Guid.NewGuid().ToString("n") + "," + UserID.ToString() + "," + mac;
                ExID = Util.Encode(ExID);

                new Obtelix.Interface.Login().MobileTokenKeySave(UserIDMac, ExID);
            }
            return ExID;
        }
    }
}
