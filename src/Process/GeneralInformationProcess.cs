/*
 * When a general information service request finishes, this code links applicants' accounts to
 * user records. It reads the request's detail rows and keeps only those whose header has service
 * type 1. For each row with a non-empty applicant account and a user number starting with "A", it
 * sets system_users.Account to that account for the user with the matching certificateName.
 * DoCustomBusiness does this only when IsFinished is "1" and takes the task id from its argument;
 * Approved runs the same steps without that check, using the TaskID property. Both methods always
 * return an empty string, so the workflow never gets an error message from them.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Xml;

using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado;
using COSystemLib.BPMWorkFlow;
using WyglClass.StoreHouse;

namespace PrideNex.Process
{
    /// <summary>
    /// 通用信息服务申请单 流程处理方法
    /// </summary>
    public class GeneralInformationProcess : CustomBPMHandler
    {
        public GeneralInformationProcess()
            : base()
        {
            base.processName = "通用信息服务申请单";
        }

        public GeneralInformationProcess(int taskid)
            : base(taskid)
        {
            base.processName = "通用信息服务申请单";
        }

        /// <summary>
        /// As in the other constructors, processName is set to the fixed name after the base call,
        /// so the processName argument is overwritten.
        /// </summary>
        public GeneralInformationProcess(int taskid, string processName)
            : base(taskid, processName)
        {
            base.processName = "通用信息服务申请单";
        }
        /// <summary>
        /// 到达节点执行
        /// </summary>
        /// <param name="TaskID"></param>
        /// <param name="StepID"></param>
        /// <param name="Method"></param>
        /// <param name="IsFinished"></param>
        /// <param name="doc"></param>
        /// <param name="isSaved"></param>
        /// <returns></returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            //流程结束时使用
            if (IsFinished != "1")
                return string.Empty;

            // The WHERE filter on B.申请服务类型 drops rows that have no matching header, so the left
            // join acts like an inner join and returns only this task's detail rows whose header
            // has service type 1.
            string sql = "select A.* from " + BPMDBSetting.DBName + "..BPM_ELRALOR_通用信息服务申请子表 A with(nolock) left join " + BPMDBSetting.DBName + "..BPM_ELRALOR_通用信息服务申请单 B with(nolock) on A.TaskID=B.TaskID where A.TaskID=@TaskID and B.申请服务类型=1";
            COSystemLib.Base.ParameterList param = new COSystemLib.Base.ParameterList();
            param.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, TaskID);
            DataTable dt = new DataTable();
            DataSource.Query(sql, param, dt);

            // With no qualifying rows nothing is updated, and the method still returns an empty
            // string.
            if (dt != null && dt.Rows.Count > 0)
            {
                string applicant;
                string certificateName;
                string sql1;
                COSystemLib.Base.ParameterList param1;
                DataTable dt1;
                foreach (DataRow row in dt.Rows)
                {
                    // The applicant account is trimmed but the user number is not, so a number
                    // with a leading space fails the StartsWith("A") test and the row is skipped.
                    // The test is case-sensitive, so "a1001" is skipped as well.
                    applicant = row["申请人AD账号"].ToString().Trim();
                    certificateName = row["使用人工号"].ToString();
                    if (string.IsNullOrEmpty(applicant) || string.IsNullOrEmpty(certificateName) ||
                        !certificateName.StartsWith("A"))
                        continue;

                    // The NOT EXISTS guard keeps accounts unique. If any user already holds the
                    // account, including the target user itself, the update matches no rows and
                    // the loop moves on without an error.
                    sql1 = "update system_users set Account=@Account where certificateName=@certificateName and not exists (select 1 from system_users with(nolock) where Account=@Account)";
                    param1 = new COSystemLib.Base.ParameterList();
                    param1.addParameter("@Account", System.Data.SqlDbType.VarChar, 0, applicant);
                    param1.addParameter("@certificateName", System.Data.SqlDbType.VarChar, 0, certificateName);
                    dt1 = new DataTable();
                    // The update runs through Query and its return code is not read, so a row
                    // whose update fails does not stop the remaining rows.
                    DataSource.Query(sql1, param1, dt1);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// 批准
        /// </summary>
        /// <returns></returns>
        public override string Approved()
        {
            // Same query as in DoCustomBusiness, but keyed on the handler's TaskID property and
            // not gated on the finished flag.
            string sql = "select A.* from " + BPMDBSetting.DBName + "..BPM_ELRALOR_通用信息服务申请子表 A with(nolock) left join " + BPMDBSetting.DBName + "..BPM_ELRALOR_通用信息服务申请单 B with(nolock) on A.TaskID=B.TaskID where A.TaskID=@TaskID and B.申请服务类型=1";
            COSystemLib.Base.ParameterList param = new COSystemLib.Base.ParameterList();
            param.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, this.TaskID);
            DataTable dt = new DataTable();
            DataSource.Query(sql, param, dt);

            if (dt != null && dt.Rows.Count > 0)
            {
                string applicant;
                string certificateName;
                string sql1;
                COSystemLib.Base.ParameterList param1;
                DataTable dt1;
                foreach (DataRow row in dt.Rows)
                {
                    applicant = row["申请人AD账号"].ToString().Trim();
                    certificateName = row["使用人工号"].ToString();
                    if (string.IsNullOrEmpty(applicant) || string.IsNullOrEmpty(certificateName) ||
                        !certificateName.StartsWith("A"))
                        continue;

                    sql1 = "update system_users set Account=@Account where certificateName=@certificateName and not exists (select 1 from system_users with(nolock) where Account=@Account)";
                    param1 = new COSystemLib.Base.ParameterList();
                    param1.addParameter("@Account", System.Data.SqlDbType.VarChar, 0, applicant);
                    param1.addParameter("@certificateName", System.Data.SqlDbType.VarChar, 0, certificateName);
                    dt1 = new DataTable();
                    DataSource.Query(sql1, param1, dt1);
                }
            }

            return string.Empty;
        }
    }
}
