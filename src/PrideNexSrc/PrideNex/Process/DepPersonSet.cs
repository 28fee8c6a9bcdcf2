/*
 * Connects workflow task events for a department headcount form to the stored procedure
 * HR_BPM_DepPersonSet, and checks the form before approval. Abort, delete, finished steps and
 * final approval all go through Business2BPM. Business2BPM logs the call, runs the procedure and
 * turns any negative result code into an NSBPMException. BeforeStepApproved reads department, type
 * and headcount either from the submitted XML or from the stored form table. CheckDepIsExists then
 * rejects bad values by throwing.
 */
using System;
using System.Data;
using System.Xml;

using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;

namespace PrideNex.Process
{
    public class DepPersonSet : CustomBPMHandler
    {
        public DepPersonSet()
        {
            this.processName = "部门定编调整";
        }

        public DepPersonSet(int taskid)
            : base(taskid)
        {
            this.processName = "部门定编调整";
        }

        public DepPersonSet(int taskid, string processName)
            : base(taskid, processName)
        {
            this.processName = "部门定编调整";
        }

        /// <summary>
        /// Sends action "Abort" with no step. A negative procedure result is thrown from
        /// Business2BPM, so the empty return is only reached on success.
        /// </summary>
        public override string Abort(bool fromBPM)
        {
            Business2BPM(this.TaskID.ToString(), "", "Abort");
            return string.Empty;
        }

        public override bool BeforeDelete(bool fromBPM)
        {
            Business2BPM(this.TaskID.ToString(), "", "BeforeDelete");
            return true;
        }

        public override string TaskDelete(bool fromBPM)
        {
            Business2BPM(this.TaskID.ToString(), "", "Delete");
            return string.Empty;
        }


        /// <summary>
        /// Calls the procedure only for a finished step (IsFinished "1") with a non-empty StepID,
        /// and passes no action name. Any other call does nothing and returns an empty string, and
        /// exceptions are rethrown unchanged.
        /// </summary>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            ReturnCode re = new ReturnCode();

            try
            {
                if (StepID != "" && IsFinished == "1")
                {
                    Business2BPM(TaskID, StepID, "");
                }
            }
            catch (Exception ex)        //触发异常
            {
                re.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                re.Code = -999;
                throw;
            }
            return "";
        }

        /// <summary>
        /// Forwards the StepID from the first row of the task's BPM info. If that lookup returns no
        /// rows, nothing is sent.
        /// </summary>
        public override string Approved()
        {
            DataTable dt = new COSystemLib.BPMWorkFlow.BPMUtility().GetBPMInfo(this.TaskID);
            if (dt.Rows.Count > 0)
            {
                Business2BPM(this.TaskID.ToString(), dt.Rows[0]["StepID"].ToString(), "");
            }
            return string.Empty;
        }

        /// <summary>
        /// Validation runs for "post" and "process", compared case-insensitively, and any other
        /// method skips it. Batch approvals read the values from the stored BPM_编制 table instead of
        /// doc, and skip the check when TaskID is 0. The method always returns true, so a failed
        /// check can only surface as an exception.
        /// </summary>
        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            if (Method.ToLower().Equals("post"))
            {
                CheckDep(doc, this.TaskID);
            }
            else if (Method.ToLower().Equals("process"))
            {
                if (!isBatchApproved)
                {
                    CheckDep(doc, this.TaskID);
                }
                else
                {
                    if (this.TaskID != 0)
                    {
                        CheckDep(this.TaskID);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Selects every column of the named form table joined to BPMInstTasks on TaskID, both in
        /// the database named by BPMDBSetting.DBName and read with nolock.
        /// </summary>
        public DataTable GetBPMTable(string TableName, int TaskID)
        {
            DataTable dt = new DataTable();
            string sql = string.Format(@" 
            SELECT * FROM {0}..{1} A with(nolock) 
            Inner Join {0}..BPMInstTasks B with(nolock) ON A.TaskID=B.TaskID
            Where A.TaskID={2} ", COSystemLib.BPMWorkFlow.BPMDBSetting.DBName, TableName, taskID);

            COSystemLib.DataSource.Query(sql, null, dt);

            return dt;
        }

        /// <summary>
        /// A missing XML node leaves its value empty, so a form without a TypeID or DepartmentID
        /// passes unchecked. Only types "2" and "3" are validated; TypeID "1", for example, returns
        /// true at once.
        /// </summary>
        public bool CheckDep(System.Xml.XmlDocument doc, int TaskID)
        {
            System.Xml.XmlNode DepartmentIDNode = doc.SelectSingleNode("XForm/FormData/BPM_编制/DepartmentID");
            System.Xml.XmlNode TypeIDNode = doc.SelectSingleNode("XForm/FormData/BPM_编制/TypeID");
            System.Xml.XmlNode FixedPersonsNode = doc.SelectSingleNode("XForm/FormData/BPM_编制/FixedPersons");
            string DepartmentID = "";
            string TypeID = "";
            string Number = "";

            if (DepartmentIDNode != null)
            {
                DepartmentID = DepartmentIDNode.InnerText;
            }
            if (TypeIDNode != null)
            {
                TypeID = TypeIDNode.InnerText;
            }
            if (FixedPersonsNode != null)
            {
                Number = FixedPersonsNode.InnerText;
            }

            if (TypeID == "2" || TypeID == "3")
            {
                if (DepartmentID != "")
                {
                    CheckDepIsExists(DepartmentID, Number, TypeID);
                }
            }

            return true;
        }
        /// <summary>
        /// Throws on the first failed rule: an empty department, a count that is not digits with an
        /// optional leading plus, an unknown department, or, for type "3", a count above the
        /// department's FixedPersons. "+5" and "12" match the pattern, but "-3", "1.5" and "" do
        /// not. With FixedPersons 10, a type 3 request of 12 is rejected and 8 passes.
        /// </summary>
        public bool CheckDepIsExists(string DepartmentID,string Number,string TypeID)
        {
            string StrWhere = "";
            if (string.IsNullOrEmpty(DepartmentID))
            {
                throw new Exception("部门不存在，请重新选择！");
            }

            string pattern = @"^[+]{0,1}(\d+)$";
            System.Text.RegularExpressions.Regex obj = new System.Text.RegularExpressions.Regex(pattern);
            if (!obj.IsMatch(Number))
            {
                throw new Exception("申请编制人数不为数值，请重新填写！");
            }

            DataTable dtDep = new DataTable();
            // Single quotes are doubled because this text is appended to the department query's
            // WHERE clause.
            StrWhere = " AND A.DepartmentID='" + DepartmentID.Replace("'", "''") + "'";
            dtDep = new COSystemLib.Ado.SystemDepartment().Query(StrWhere);
            if (dtDep.Rows.Count == 0)
            {
                throw new Exception(string.Format("DepartmentID[{0}]部门不存在，请重新选择！", DepartmentID));
            }
            decimal FixedPersons = COSystemLib.Base.PublicFuction.CStrToDec(dtDep.Rows[0]["FixedPersons"].ToString());
            if (TypeID == "3" && FixedPersons < COSystemLib.Base.PublicFuction.CStrToDec(Number))
            {
                throw new Exception("申请减少编制人数大于当前部门设置的定编人数，不能提交！");
            }


            return true;
        }
        /// <summary>
        /// Applies the same rules as the XML overload to the first row of the stored form. With no
        /// row, every value stays empty and nothing is checked.
        /// </summary>
        public bool CheckDep(int TaskID)
        {
            
            DataTable dt = GetBPMTable("BPM_编制", TaskID);
            string DepartmentID = "";
            string TypeID = "";
            string Number = "";

            if (dt.Rows.Count > 0)
            {
                DepartmentID = dt.Rows[0]["DepartmentID"].ToString();
                TypeID=dt.Rows[0]["TypeID"].ToString();
                Number = dt.Rows[0]["FixedPersons"].ToString();
            }

            if (TypeID == "2" || TypeID == "3")
            {
                if (DepartmentID != "")
                {
                    CheckDepIsExists(DepartmentID, Number, TypeID);
                }
            }

            return true;
        }
        /// <summary>
        /// If the first result cell reads like "-1|text", the code and the text after the first
        /// pipe become the result; a pipe at position 0 is ignored. An exception becomes code -999,
        /// and any negative code ends in NSBPMException.
        /// </summary>
        public void Business2BPM(string TaskID, string StepID, string ActionName)
        {
            string summary = "人事部门定编流程业务执行,TaskID：" + TaskID + ",StepID:" + StepID;
            COSystemLib.Base.ReturnCode re = new COSystemLib.Ado.SystemOperationLog().add(summary, "10400510");
            DataTable dt = new DataTable();
            COSystemLib.Base.ParameterList p = new COSystemLib.Base.ParameterList();
            if (!string.IsNullOrEmpty(TaskID))
                p.addParameter("@TaskID", System.Data.SqlDbType.VarChar, 20, TaskID);

            if (ActionName != "")
            {
                p.addParameter("@ActionName", System.Data.SqlDbType.VarChar, 20, ActionName);
            }
            // The UserID falls back to "-1" when the session holds none.
            p.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "-1");

            try
            {

                re = COSystemLib.DataSource.RunProc("HR_BPM_DepPersonSet", p, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string strReturn = dt.Rows[0][0].ToString();
                    if (strReturn.IndexOf("|") > 0)
                    {
                        re.Code = COSystemLib.Base.PublicFuction.CNullToInt(strReturn.Split('|')[0]);
                        re.Summary = strReturn.Split('|')[1];
                    }
                    COSystemLib.Base.PublicFunction.Data2Code(dt, ref re);
                }
            }
            catch (Exception ex)        //触发异常
            {
                re.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                re.Code = -999;
            }

            if (re.Code < 0)        //触发异常
            {
                throw new COSystemLib.BPMWorkFlow.NSBPMException(re.Summary.ToString());
            }

        }

    }
}
