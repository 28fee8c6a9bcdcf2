/*
 * Routes workflow events for this task through one stored procedure, HR_BPM_JOBPostPublish,
 * telling events apart by an @ActionName entry. GOBPM adds the user and task IDs when the caller's
 * Hashtable lacks them, runs the procedure, and reports only whether the resulting code is
 * non-negative. BeforeDelete returns that bool, and TaskDelete turns false into a message.
 * DoCustomBusiness calls the procedure only on the finishing step, without an action name.
 */
using System;
using System.Xml;
using System.Data.SqlClient;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Ado;
using System.Data;
using System.Collections;

namespace PrideNex.Process
{
    public class JobPostPublish : CustomBPMHandler
    {

        public JobPostPublish()
            : base()
        {
            this.processName = "";
        }

        public JobPostPublish(int taskid)
            : base( taskid )
        {
            this.TaskID = taskid;
            this.processName = "";

        }

        public JobPostPublish(int taskid, String processName)
            : base(taskid, processName)
        { }


        #region 调用OA存储过程

        /// <summary>
        /// 调用过程
        /// </summary>
        /// <param name="ht"></param>
        /// <returns></returns>
        public bool GOBPM(Hashtable ht)
        {
            // A missing @UserID is taken from SystemUsers.UserID. A value of 0 or less throws
            // before any procedure call is made.
            if (ht["@UserID"] == null)
            {
                if (SystemUsers.UserID <= 0)
                {
                    throw new NSBPMException("读取不到当前操作员信息，可能登录时间过长，请刷新后重试！");
                }
                else
                {
                    ht.Add("@UserID", SystemUsers.UserID);
                }
            }
            // Each key is checked before Add because Hashtable.Add throws on a key that is already
            // present.
            if (ht["@TaskID"] == null)
            {
                ht.Add("@TaskID", this.TaskID);
            }

            ParameterList pl = PublicFunction.Hashtable2Pl(ht);

            DataTable dt = new System.Data.DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                rc = DataSource.RunProc("HR_BPM_JOBPostPublish", pl, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string s = dt.Rows[0][0].ToString();
                    // A "code|message" first cell sets rc first, and Data2Code then reads the same
                    // table into rc as well.
                    if (s.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(s.Split('|')[0]);
                        rc.Summary = s.Split('|')[1];
                    }
                    PublicFunction.Data2Code(dt, ref rc);
                }
            }
            catch (Exception ex)
            {
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message); rc.Code = -999;
            }

            // Only a negative code fails. 0, 100 and any other non-negative value return true, and
            // the summary is not passed on.
            if (rc.Code < 0)
            {
                return false;
            }

            else
            {
                return true;
            }

        }


        #endregion


        #region 删除前 ，生成业务数据
        /// <summary>
        /// 检查是否可以删除
        /// </summary>
        /// <returns></returns>
        public override bool BeforeDelete(bool fromBPM)
        {

            // BeforeDelete passes "BeforeDelete" as the action and returns GOBPM's bool directly.
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", this.TaskID);
            ht.Add("@ActionName", "BeforeDelete");
            return GOBPM(ht);
        }
        #endregion

        #region 【删除】时，做的业务数据的相关处理
        /// <summary>
        /// 【删除】时，做的业务数据的相关处理
        /// </summary>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {
            // The delete call uses action "Delete". A false result becomes a fixed message instead
            // of an exception.
            System.Collections.Hashtable ht = new System.Collections.Hashtable();
            ht.Add("@TaskID", this.TaskID);
            ht.Add("@ActionName", "Delete");
            if (!GOBPM(ht))
                return "业务已经执行不能进行本操作!";
            else return string.Empty;

        }
        #endregion


        #region 业务的相关处理
        /// <summary>
        /// 业务的相关处理
        /// </summary>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, System.Xml.XmlDocument doc, string isSaved)
        {
            // XML2Business returns "True" or "False" from bool.ToString, or an empty string before
            // the last step. Only an explicit "False" produces the error text.
            if (XML2Business(doc, TaskID, StepID, IsFinished) == bool.FalseString)
                return "业务处理失败，请检查后重试!";
            return "";
        }
        #endregion



        #region 自定义方法
        /// <summary>
        /// XML2Business
        /// </summary>
        public string XML2Business(System.Xml.XmlDocument doc, string TaskID, string StepID, string IsFinished)
        {
            System.Collections.Hashtable ht = new System.Collections.Hashtable();
            ht.Add("@TaskID", TaskID);
            // On the finishing step GOBPM runs with the caller's TaskID string and no @ActionName.
            // GOBPM adds @UserID itself.
            if (IsFinished == "1")
                return GOBPM(ht).ToString();
            else return string.Empty;

        }


        #endregion






    }
}
