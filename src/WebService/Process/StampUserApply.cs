/*
 * Sets processName to a fixed literal and exposes the detail rows stored for the current task.
 */
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;
using System.Linq;
using COSystemLib;
using System.Data;
using System.Data.SqlClient;
using COSystemLib.Ado;
using System.Net.Mail;
using Obtelix.Interface;
using System.Web;
namespace PrideNex.Process
{
    public class StampUserApply : CustomBPMHandler
    {
        public StampUserApply()
        {
            this.processName = "印章使用申请流程";
        }
        public StampUserApply(int taskid)
            : base(taskid)
        {
           
            this.processName = "印章使用申请流程";
        }
        public StampUserApply(int taskid, string processName)
            : base(taskid, processName)
        {
        }

        /// <summary>
        /// Reads every row of BPM_StampUserApply_UserdDetail whose TaskID matches this task, with a
        /// parameterized query over a separate connection built from
        /// HandleMinoFenOA.BPMConnectionString.
        /// </summary>
        public DataTable GetUserdDetail()
        {
            string strSql = "select * from BPM_StampUserApply_UserdDetail where TaskID=@TaskID";
            ParameterList parameters = new ParameterList();
            parameters.addParameter("@TaskID", SqlDbType.Int, 0, this.TaskID);
            DataTable deviceDetialDataTable = new DataTable();
            SqlConnection bpmConnection = new SqlConnection(HandleMinoFenOA.BPMConnectionString);
            DataSource.Query(bpmConnection, strSql, parameters, deviceDetialDataTable);
            return deviceDetialDataTable;
        }
    }
}
