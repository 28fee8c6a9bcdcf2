/*
 * Reads and updates the BPM_LANSendFile row or rows that belong to this handler's TaskID. Both
 * methods open against HandleMinoFenOA.BPMConnectionString, building a new SqlConnection on each
 * call and passing it to DataSource. Query returns every column for the task. UpdateResourceID
 * writes a new ResourceID onto the same rows.
 */
using System.Linq;
using COSystemLib.BPMWorkFlow;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado;
using System.Data;
using System.Net.Mail;
using System.Web;
using System.Data.SqlClient;
using BPM.Client;
using BPM;
using Obtelix.Interface;

namespace PrideNex.Process
{
    public class LANSendFile : CustomBPMHandler
    {
        public LANSendFile()
        {
            processName = "内网发文申请流程";
        }
        /// <summary>
        /// This constructor hands the fixed process name to the base class. The other two
        /// constructors keep whatever name they receive or set.
        /// </summary>
        public LANSendFile(int taskid)
            : base(taskid, "内网发文申请流程")
        {
            
        }

        public LANSendFile(int taskid, string processName)
            : base(taskid, processName)
        {

        }

        public DataTable Query()
        {
            // TaskID is bound as an Int parameter. When no row matches, the returned table is
            // empty rather than null.
            string sql = "select * from BPM_LANSendFile where TaskID=@TaskID";
            ParameterList paramList = new ParameterList();
            paramList.addParameter("@TaskID", SqlDbType.Int, 0, TaskID);
            DataTable dt = new DataTable();
            SqlConnection conn = new SqlConnection(HandleMinoFenOA.BPMConnectionString);
            DataSource.Query(conn, sql, paramList, dt);
            return dt;
        }

        public ReturnCode UpdateResourceID(int ResourceID)
        {

            // Every row carrying this TaskID gets the new ResourceID. The caller reads success or
            // failure from the returned ReturnCode.
            string sql = "update BPM_LANSendFile set ResourceID=@ResourceID where TaskID=@TaskID";
            ParameterList paramList = new ParameterList();
            paramList.addParameter("@TaskID", SqlDbType.Int, 0, TaskID);
            paramList.addParameter("@ResourceID", SqlDbType.Int, 0, ResourceID);
            DataTable dt = new DataTable();
            SqlConnection conn = new SqlConnection(HandleMinoFenOA.BPMConnectionString);

            ReturnCode rc = DataSource.Execute(conn, sql, paramList);
            return rc;
        }

       
    }
}
