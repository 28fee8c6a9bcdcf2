/*
 * Returns step-duration detail rows for a process and date range as an untyped DataTable, filled
 * by the stored procedure BPM_ProcStepUsedTimeDetail_Query with no mapping to entity objects. The
 * two overloads differ only in whether a department string is sent as @DepID.
 */
using COSystemLib.Base;

namespace PrideNex.Report
{
    public class ProcStepUsedTimeDetailReport
    {
        public  System.Data.DataTable GetReportData(string beginDate, string endDate, string processName)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@ProcessName", System.Data.SqlDbType.NVarChar, 56, processName);
            pl.addParameter("@BeginDate", System.Data.SqlDbType.VarChar, 20, beginDate);
            pl.addParameter("@EndDate", System.Data.SqlDbType.VarChar, 20, endDate);
            System.Data.DataTable dt = new System.Data.DataTable();
            COSystemLib.DataSource.RunProc("BPM_ProcStepUsedTimeDetail_Query", pl, dt);
            return dt;
        }

        /// <summary>
        /// depID is passed unchanged as one VarChar(4000) parameter, and the table is returned
        /// exactly as the procedure fills it.
        /// </summary>
        public System.Data.DataTable GetReportData(string beginDate, string endDate, string processName,string depID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@ProcessName", System.Data.SqlDbType.NVarChar, 56, processName);
            pl.addParameter("@BeginDate", System.Data.SqlDbType.VarChar, 20, beginDate);
            pl.addParameter("@EndDate", System.Data.SqlDbType.VarChar, 20, endDate);
            pl.addParameter("@DepID", System.Data.SqlDbType.VarChar, 4000, depID);
            System.Data.DataTable dt = new System.Data.DataTable();
            COSystemLib.DataSource.RunProc("BPM_ProcStepUsedTimeDetail_Query", pl, dt);
            return dt;
        }
    }
}
