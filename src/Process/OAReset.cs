/*
 * Runs the stored procedure HR_BPM_OAReset as the business step of a BPM workflow task. Approved
 * and DoCustomBusiness (when the step is finished) build a Hashtable of parameters and hand it to
 * GOBPM. GOBPM fills in a missing operator and task id, converts the table to a parameter list,
 * runs the procedure, and turns a negative return code into an NSBPMException. The remaining
 * workflow hooks do no work: they return an empty string, or true for the Before checks.
 */
using System;
using System.Collections;

using System.Xml;
using System.Drawing.Drawing2D;
using System.Data;
using System.Data.SqlClient;

using System.Xml.Schema;
using System.Xml.Serialization;

using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado;
using COSystemLib.BPMWorkFlow;

namespace PrideNex.Process
{
    public class OAReset : CustomBPMHandler
    {
        public OAReset()
            : base()
        {
            this.processName = "";
        }
        public OAReset(int taskid)
            : base(taskid)
        {
            this.TaskID = taskid;
            this.processName = "";
        }
        public OAReset(int taskid, string processName)
            : base(taskid, processName)
        {
        }
        #region 拒绝
        public override string Reject(bool fromBPM)
        {
            return string.Empty;
        }
        #endregion

        #region 驳回重办方法  对应 BPM中的当前节点取回方法
        public override string RecedeRestart(bool fromBPM)
        {
            return string.Empty;
        }
        #endregion

        #region 退回到指定结点方法
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            return string.Empty;
        }
        #endregion


        #region 流程结束
        public override string Abort(bool fromBPM)
        {
            return string.Empty;
        }
        #endregion

        #region 取回重办
        public override string PickBackRestart(bool fromBPM)
        {
            return string.Empty;
        }
        #endregion

        #region 前加签，继续执行BPM某一阶段过程
        public override string Continue(bool fromBPM)
        {
            return string.Empty;
        }
        #endregion

        #region 前加签继续前检查
        public override bool BeforeContinue(bool fromBPM)
        {
            return true;
        }
        #endregion

        public bool GOBPM(Hashtable ht) {
            // A Hashtable indexer returns null for a missing key, so the Add below only runs when
            // the key is absent and cannot hit a duplicate key.
            if (ht["@UserID"] == null)
            {
                // A UserID of zero or less is treated as no logged-in operator, and the call stops
                // before reaching the database.
                if (COSystemLib.Ado.SystemUsers.UserID <= 0)
                {
                    throw new NSBPMException("读取不到当前操作员信息，可能登录时间过长，请刷新后重试！");
                }
                ht.Add("@UserID", COSystemLib.Ado.SystemUsers.UserID );
            }

            // Approved and XML2Business always supply @TaskID, so this default only applies when a
            // caller leaves it out.
            if (ht["@TaskID"] == null)
            {
                ht.Add("@TaskID", this.TaskID);
            }
            ParameterList pl = PublicFunction.Hashtable2Pl(ht);
            DataTable tb = new DataTable();
            ReturnCode rc = new ReturnCode();
            rc = DataSource.RunProc("HR_BPM_OAReset", pl, tb);
            // rc is passed by reference together with the result table, so the code tested next is
            // whatever rc holds after this call.
            PublicFunction.Data2Code(tb, ref rc);
            // Only a negative code fails, and the exception carries rc.Summary; zero or positive
            // counts as success, so GOBPM either returns true or throws.
            if (rc.Code < 0)
            {
                throw new NSBPMException(rc.Summary);
            }
            return true;
        }

        #region 全部重办回到拒绝结束前状态存储过程
        /// <summary>
        /// 全部重办回到拒绝结束前状态存储过程
        /// </summary>
        public override string Approved()
        {
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID",this.TaskID);
            // Status is the string "1", the same value DoCustomBusiness forwards as IsFinished
            // when a step is finished.
            ht.Add("@Status", "1");
            this.GOBPM(ht);
            return string.Empty;
        }
        #endregion

        #region 删除前检查方法
        public override bool BeforeDelete(bool fromBPM)
        {
            return true;
        }
        #endregion

        #region 删除
        public override string TaskDelete(bool fromBPM)
        {
            return string.Empty;
        }
        #endregion


        #region DoCustomBusiness
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            // Any IsFinished value other than "1" returns an empty string without running the
            // procedure.
            if (IsFinished.Equals("1"))
            {
                XML2Business(doc, TaskID, StepID, IsFinished);
            }
            return "";
        }
        public string XML2Business(XmlDocument doc, string TaskID, string StepID, string IsFinished)
        {
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", TaskID);
            ht.Add("@Status", IsFinished);
            // GOBPM either throws or returns true, so this result is the string "True".
            return (GOBPM(ht)).ToString();
        }
        #endregion
    }
}
