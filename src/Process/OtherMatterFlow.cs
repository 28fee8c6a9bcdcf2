/*
 * Workflow handler for the fixed process name passed at construction. GetBudgetTaskID returns
 * every BPM_OtherMatterFlow row for the current task. It reads them through a connection built
 * from HandleMinoFenOA.BPMConnectionString, not the default data source. Abort only defers to the
 * base implementation.
 */
using System.Drawing.Drawing2D;
using System.Data;
using System.Data.SqlClient;

using System.Xml.Schema;
using System.Xml.Serialization;
using Obtelix.Interface;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado;
using COSystemLib.BPMWorkFlow;

namespace PrideNex.Process
{
    public class OtherMatterFlow : CustomBPMHandler
    {
        public OtherMatterFlow():base()
        {
            this.processName = "其他事项审批流程";
        }

        /// <summary>
        /// The fixed process name goes to the base constructor instead of being assigned afterwards
        /// as in the default constructor.
        /// </summary>
        public OtherMatterFlow(int taskid)
            : base(taskid, "其他事项审批流程")
        {
        }
        public OtherMatterFlow(int taskid, string processName)
            : base(taskid, processName)
        {
        }
        public DataTable GetBudgetTaskID() 
        {
            string caption = @"select * from BPM_OtherMatterFlow where TaskID=@TaskID";
            ParameterList MyParamList = new ParameterList();
            MyParamList.addParameter("@TaskID", SqlDbType.Int, 0, this.TaskID);
            DataTable dt = new DataTable();
            // The BPM connection string is used because BPM_OtherMatterFlow is read from the BPM
            // database, not the default one.
            System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(HandleMinoFenOA.BPMConnectionString);
            DataSource.Query(conn, caption, MyParamList, dt);
            return dt;
        }
        public override string Abort(bool fromBPM)
        {
            return base.Abort(fromBPM);

        }
    }
}
