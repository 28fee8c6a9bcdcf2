/*
 * Pushes asset workflow events into the business database through one stored procedure,
 * Asset_BPM_Business2BPM. Every reject, restart, withdraw, abort, continue and delete hook lets
 * the action proceed and reports no message. Only approval and the generic form callback do work.
 * Each builds a parameter table with the task, an optional step and a status, then hands it to
 * GOBPM. GOBPM fills in the current user and the task where they are missing, runs the procedure,
 * reads a "code|summary" result and raises NSBPMException when the code is negative.
 */
using System;
using System.Data;
using System.Xml;
using System.Collections;
using COSystemLib;
using COSystemLib.Ado;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;

namespace PrideNex.Process
{
    /// <summary>
    /// 客户业务流程通用处理逻辑
    /// </summary>
    public class Asset : CustomBPMHandler
    {
        #region 构造函数
        /// <summary>
        /// 构造函数1.不要删除该函数
        /// </summary>
        public Asset()
        {
            // No task ID is assigned in this constructor; GOBPM falls back to whatever TaskID
            // holds when the parameter table lacks one.
            processName = "";
        }

        /// <summary>
        /// 构造函数2.不要删除该函数
        /// </summary>
        /// <param name="taskid">任务ID</param>
        public Asset(int taskid)
            : base(taskid)
        {
            // TaskID is set explicitly after the base call, so GOBPM's "@TaskID" fallback uses the
            // ID passed in here.
            TaskID = taskid;
            processName = "";
        }

        /// <summary>
        /// 构造函数3.不要删除该函数
        /// </summary>
        /// <param name="taskid">任务ID</param>
        /// <param name="processName">流程名</param>
        public Asset(int taskid, string processName)
            : base(taskid, processName)
        {
        }
        #endregion

        #region 回退自定义逻辑
        /// <summary>
        /// 回退之前处理
        /// </summary>
        /// <param name="fromBPM">来源于BPM</param>
        /// <returns>是否允许回退</returns>
        public override bool BeforeReject(bool fromBPM)
        {
            // Returning true lets a reject go ahead without any business check.
            return true;
        }

        /// <summary>
        /// An empty string is the "nothing handled, no message" result for the workflow hooks.
        /// </summary>
        public override string Reject(bool fromBPM)
        {
            return string.Empty;
        }
        #endregion

        #region 重启自定义逻辑
        /// <summary>
        /// 重启之前处理
        /// </summary>
        /// <param name="fromBPM">来源于BPM</param>
        /// <returns>是否允许重启</returns>
        public override bool BeforeRecedeRestart(bool fromBPM)
        {
            return true;
        }

        public override string RecedeRestart(bool fromBPM)
        {
            return string.Empty;
        }
        #endregion

        #region 撤回扩展
        /// <summary>
        /// 撤回之前处理
        /// </summary>
        /// <param name="fromStepID">从哪个节点撤回</param>
        /// <param name="toStepIDs">撤回到哪些节点；空表示撤回到流程起始节点</param>
        /// <returns>处理结果</returns>
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            // The withdraw is allowed whatever fromStepID and toStepIDs are, including an empty
            // target list.
            return true;
        }

        /// <summary>
        /// 撤回扩展
        /// </summary>
        /// <param name="fromBPM">来源于BPM</param>
        /// <param name="fromStepID">从哪个节点撤回</param>
        /// <param name="toStepIDs">撤回到哪些节点；空表示撤回到流程起始节点</param>
        /// <returns>处理结果</returns>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            return string.Empty;
        }
        #endregion

        #region 终止自定义逻辑
        /// <summary>
        /// Abort does nothing and reports no message; BeforeAbort below allows it unconditionally.
        /// </summary>
        public override string Abort(bool fromBPM)
        {
            return string.Empty;
        }

        public override bool BeforeAbort(bool fromBPM)
        {
            return true;
        }
        #endregion

        #region 取回重办扩展
        /// <summary>
        /// 取回重办扩展
        /// </summary>
        /// <param name="fromBPM">调用来源:true从BPM平台调用；false从业务系统调用</param>
        /// <returns>处理消息：没处理则留空</returns>
        public override string PickBackRestart(bool fromBPM)
        {
            return string.Empty;
        }
        #endregion

        #region 继续自定义逻辑
        /// <summary>
        /// 继续自定义业务操作
        /// </summary>
        /// <param name="fromBPM">来源于BPM</param>
        /// <returns>处理消息:没有消息则留空</returns>
        public override string Continue(bool fromBPM)
        {
            return string.Empty;
        }
        public override bool BeforeContinue(bool fromBPM)
        {
            return true;
        }
        #endregion

        #region 通过自定义逻辑
        /// <summary>
        /// 子类处理自定义业务逻辑
        /// </summary>
        /// <returns>返回处理结果</returns>
        public override string Approved()
        {
            // Approval always sends Status 1, whereas the form callback passes IsFinished through
            // unchanged.
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", TaskID);
            // @StepID is added only when CNullToInt gives a value above zero, so the procedure
            // receives no step parameter otherwise.
            if (PublicFuction.CNullToInt(StepID) > 0)
                ht.Add("@StepID", StepID);
            ht.Add("@Status", 1);
            // The boolean result is ignored because GOBPM either returns true or throws, so a
            // failed approval surfaces as an NSBPMException rather than as a returned message.
            GOBPM(ht);
            return string.Empty;
        }
        #endregion

        #region 删除自定义逻辑
        /// <summary>
        /// 删除之前处理
        /// </summary>
        /// <param name="fromBPM">来源于BPM</param>
        /// <returns>是否允许删除</returns>
        public override bool BeforeDelete(bool fromBPM)
        {
            return true;
        }

        public override string TaskDelete(bool fromBPM)
        {
            return string.Empty;
        }
        #endregion

        #region 执行自定义业务逻辑
        /// <summary>
        /// 子类处理自定义业务逻辑
        /// </summary>
        /// <param name="TaskID">任务ID</param>
        /// <param name="StepID">节点ID</param>
        /// <param name="Method">调用方法</param>
        /// <param name="IsFinished">是否完成</param>
        /// <param name="doc">表单XML</param>
        /// <param name="isSaved">分布页保存</param>
        /// <returns></returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            // The result of XML2Business is discarded and "" is returned; any failure reaches the
            // caller as an exception thrown from GOBPM.
            XML2Business(doc, TaskID, StepID, IsFinished);
            return "";
        }

        public string XML2Business(XmlDocument doc, string TaskID, string StepID, string IsFinished)
        {
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", TaskID);
            if (PublicFuction.CNullToInt(StepID) > 0)
                ht.Add("@StepID", StepID);
            // IsFinished is passed through as the string the workflow sent, for example "1" when
            // the step is finished.
            ht.Add("@Status", IsFinished);

            // GOBPM only ever returns true, so this yields "True" on success; failures throw
            // instead.
            return this.GOBPM(ht).ToString();
        }

        /// <summary>
        /// 执行Asset_BPM_Business2BPM存储过程逻辑
        /// </summary>
        /// <param name="ht"></param>
        /// <returns></returns>
        public bool GOBPM(Hashtable ht)
        {
            // A caller-supplied @UserID is kept as is. Otherwise the logged-in user is used, and
            // with no user (UserID of 0 or less) the call fails before any database work.
            if (ht["@UserID"] == null)
            {
                if (SystemUsers.UserID > 0)
                    ht.Add("@UserID", SystemUsers.UserID);
                else
                {
                    throw new NSBPMException("读取不到当前操作员信息，可能登录时间过长，请刷新后重试！");
                }
            }
            // Approved and XML2Business already supply @TaskID, so this fallback only matters for
            // other callers of GOBPM.
            if (ht["@TaskID"] == null)
            {
                ht.Add("@TaskID", TaskID);
            }
            //写存储过程处理审批数据            
            ParameterList parameterList = PublicFunction.Hashtable2Pl(ht);
            DataTable dtResult = new DataTable();
            ReturnCode returnCode = new ReturnCode();
            try
            {
                // RunProc fills dtResult with the procedure's output and returns its own status
                // code.
                returnCode = DataSource.RunProc("Asset_BPM_Business2BPM", parameterList, dtResult);

                if (dtResult != null && dtResult.Rows.Count > 0)
                {
                    string strResult = dtResult.Rows[0][0].ToString();
                    // IndexOf greater than 0 requires at least one character before the separator.
                    // For "-1|Not allowed", Code becomes -1 and Summary becomes "Not allowed".
                    // Text after a second "|" is dropped, and a value without a separator keeps
                    // RunProc's code.
                    if (strResult.IndexOf("|") > 0)
                    {
                        returnCode.Code = PublicFuction.CNullToInt(strResult.Split('|')[0]);
                        returnCode.Summary = strResult.Split('|')[1];
                    }

                    // Data2Code gets the same table and the same returnCode by ref after the split
                    // parse, so anything it assigns overwrites the values parsed above.
                    PublicFunction.Data2Code(dtResult, ref returnCode);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the call or from parsing becomes code -999 with the message
                // passed through GetReplacedMessage, so it also ends in the throw below.
                returnCode.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                returnCode.Code = -999;
            }

            // Only negative codes count as failure; 0 and positive codes fall through to success.
            if (returnCode.Code < 0)
            {
                throw new NSBPMException(returnCode.Summary.ToString());
            }
            return true;
        }
        #endregion
    }
}
