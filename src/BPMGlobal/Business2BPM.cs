/*
 * Runs stored procedures and one SQL query that read or delete business process records. Each
 * method builds a ParameterList and passes it, with a new DataTable, to COSystemLib.DataSource.
 * The Hashtable-based queries map their input differently: QueryBPM reads four fixed keys, while
 * the Lmgl and Sales variants pass every entry through as a VarChar parameter. Every method except
 * QueryUserBPM catches any exception and returns the table as it stands at that point.
 */
using System.Collections;
using System.Web;
using System.Data;
using COSystemLib.Base;
namespace PrideNex.BPMGlobal
{
    public class Business2BPM
    {

        public System.Data.DataTable QueryBPM(Hashtable ht)
        {
            DataTable dt = new System.Data.DataTable();
            try
            {
                COSystemLib.Base.ParameterList ps = new ParameterList();
                // A missing @BusinessCode or @UserID becomes an empty string, while a missing @ID
                // or @IsBack below becomes "0". A value that is present goes through CNullToInt
                // and is sent as that result's string form.
                ps.addParameter("@BusinessCode", System.Data.SqlDbType.VarChar, 2000, ht["@BusinessCode"] != null ? ht["@BusinessCode"].ToString() : "");
                ps.addParameter("@UserID", System.Data.SqlDbType.VarChar, 2000, ht["@UserID"] != null ? ht["@UserID"].ToString() : "");
                ps.addParameter("@ID", System.Data.SqlDbType.VarChar, 2000, ht["@ID"] != null ? PublicFuction.CNullToInt(ht["@ID"]).ToString() : "0");
                ps.addParameter("@IsBack", System.Data.SqlDbType.VarChar, 2000, ht["@IsBack"] != null ? PublicFuction.CNullToInt(ht["@IsBack"]).ToString() : "0");
                COSystemLib.DataSource.RunProc("HR_BPM_Query", ps, dt);
            }
            catch
            {
            }

            return dt;
        }

        /// <summary>
        /// 查询用户流程处理情况
        /// </summary>
        /// <param name="BusinessCode"></param>
        /// <param name="BusinessID"></param>
        /// <returns></returns>
        public System.Data.DataTable QueryUserBPM(int BusinessCode, int BusinessID)
        {
            // The ORDER BY is appended separately, and rows come back with the highest ID first.
            string sql = @"Select A.* From WF_BusinessUserBPM A 
 Where A.BusinessCode=@BusinessCode And A.BusinessID=@BusinessID 
";
            sql += @" Order By A.ID Desc 
";
            COSystemLib.Base.ParameterList ps = new ParameterList();
            // Both values are bound as Int parameters rather than written into the SQL text.
            ps.addParameter("@BusinessCode", System.Data.SqlDbType.Int, 0, BusinessCode);
            ps.addParameter("@BusinessID", System.Data.SqlDbType.Int, 0, BusinessID);
            DataTable dt = new DataTable();
            // No catch surrounds this call, so a failed query propagates to the caller instead of
            // returning an empty table.
            COSystemLib.DataSource.Query(sql, ps, dt);
            return dt;
        }

        public System.Data.DataTable QueryBPMForLmgl(Hashtable ht)
        {
            DataTable dt = new System.Data.DataTable();
            try
            {
                ParameterList ps = new ParameterList();
                // Each key is used verbatim as the parameter name, so keys must be spelled like
                // "@BusinessCode" as QueryBPM uses it. A null value throws on ToString, the catch
                // absorbs it, and the table is returned as it stands.
                foreach (DictionaryEntry item in ht)
                {
                    ps.addParameter(item.Key.ToString(), System.Data.SqlDbType.VarChar, 2000, item.Value.ToString());
                }
                COSystemLib.DataSource.RunProc("HR_BPM_Query", ps, dt);
            }
            catch
            {
            }

            return dt;
        }

        public System.Data.DataTable QueryBPMForSales(Hashtable ht)
        {
            DataTable dt = new System.Data.DataTable();
            try
            {
                ParameterList ps = new ParameterList();
                foreach (DictionaryEntry item in ht)
                {
                    ps.addParameter(item.Key.ToString(), System.Data.SqlDbType.VarChar, 2000, item.Value.ToString());
                }
                // This uses the same key-to-parameter mapping as QueryBPMForLmgl but sends it to
                // Sales_BPM_Query instead of HR_BPM_Query.
                COSystemLib.DataSource.RunProc("Sales_BPM_Query", ps, dt);
            }
            catch
            {
            }

            return dt;
        }

        public DataTable DelBusiness(int TaskID)
        {
            DataTable dt = new DataTable();
            try
            {
                ParameterList ps = new ParameterList();
                ps.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, TaskID);
                // The acting user comes from the web session, so this needs a current request with
                // UserID in session. Otherwise the exception is caught and the table is returned
                // as it stands.
                ps.addParameter("@UserID", System.Data.SqlDbType.VarChar, 2000, HttpContext.Current.Session["UserID"].ToString());
                COSystemLib.DataSource.RunProc("HR_BPM_BusinessDel", ps, dt);
            }
            catch
            {
            }
            return dt;
        }

    }
}
