/*
 * Completes the fixed-asset transfer workflow by running the asset batch procedures with subject
 * code 6012. It runs per task when DoCustomBusiness sees IsFinished "1", and per step when batch
 * approval reaches the last step. AssetTransfer reports failure through its out message, which
 * DoCustomBusiness rethrows as NSBPMException. StepBtachApproved instead returns the error text
 * without throwing.
 */
using System;

using COSystemLib;
using COSystemLib.BPMWorkFlow;
using System.Xml;
using System.Data.SqlClient;
using System.Data;
using System.Data.OleDb;
using COSystemLib.Base;
using COSystemLib.Ado;

namespace PrideNex.Process.OA
{
    public class AssetsBatchTransfer : CustomBPMHandler
    {

        public AssetsBatchTransfer()
        {
            processName = "固定资产转移";
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="taskid">任务单ID</param>
        public AssetsBatchTransfer(int taskid)
            : base(taskid)
        {
            processName = "固定资产转移";
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="taskid">任务单ID</param>
        /// <param name="processName">当前流程名称</param>
        public AssetsBatchTransfer(int taskid, string processName)
            : base(taskid, processName)
        {
            // This runs after the base constructor, so the fixed name replaces the processName
            // that was passed in.
            this.processName = "固定资产转移";
        }
 
        /// <param name="TaskID">任务ID</param>
        /// <param name="StepID">步骤ID</param>
        /// <param name="Method">是否审批</param>
        /// <param name="IsFinished">是否结束</param>
        /// <param name="doc">XML的数据:XmlDocument类型</param>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            AddLog(string.Format("资产转移流程业务执行开始:TaskID={0};IsFinished={1}", TaskID, IsFinished));
            
             // Only the finishing call writes transfer records; other calls just log.
             if (IsFinished == "1")//该节点处理完成
            {
                try
                {
                    bool SF = true;
                    string msg = "";
                    AddLog(string.Format("资产转移流程业务执行:TaskID={0}", TaskID));
                    //入调拨转移记录表
                     SF = AssetTransfer(TaskID, out msg);
                      if (!SF)
                     {
                          throw new NSBPMException(msg);
                     }
                }
                catch (Exception e)
                {
                    // The rethrown exception keeps only the message.
                    throw new NSBPMException(e.Message);
                }
            }
            AddLog(string.Format("资产转移流程业务执行结束:TaskID={0}", TaskID));
            return "";
        }

        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            return true;
        }

        /// <summary>
        ///  入调拨转移记录表
        /// </summary>
        /// <param name="TaskID"></param>
        /// <param name="msg"></param>
        public bool AssetTransfer(string TaskID, out string msg)
        {
            msg = "执行成功!";
         
                try
                {
                    ParameterList param = new ParameterList();
                    param.addParameter("@TaskID", SqlDbType.BigInt, 50, TaskID);
                    // Subject code 6012 is passed to the shared procedure, which
                    // AssetsBatchApprove calls without a subject code.
                    param.addParameter("@SubjectCode", SqlDbType.VarChar, 50, "6012");
                    ReturnCode rs = DataSource.RunProc("Asset_AssetsBatchOperate", param);
                    // A negative code becomes an exception so that the catch copies the summary
                    // into msg.
                    if (rs.Code<0)
                    {
                         throw new Exception(rs.Summary);
                    }                  
                }
                catch(Exception e)
                {
                     msg = e.Message;
                     return false;
                }
            
            return true;
        }

        private static void AddLog(string msg)
        {
            string sql = @"INSERT INTO dbo.System_OperationLog(UserID,Summary,OperatorDate,IP,TypeID )
                            VALUES (@UserID,@Summary,GETDATE(),'',0)";

            ParameterList param = new ParameterList();
            param.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            param.addParameter("@Summary", SqlDbType.VarChar, 500, msg);

            // The returned code is not checked.
            DataSource.Execute(sql, param);
        }
        /// <summary>
        /// 批量审批[审批回调自定义存储]
        /// </summary>
        /// <param name="isTaskFinish">是否是最后一个节点</param>
        /// <param name="stepid">审批步骤ID</param>
        /// <returns>操作结果</returns>
        public override string StepBtachApproved(bool isTaskFinish, int stepid)
        {
            string rtn = string.Empty;
            //审批
            rtn = StepApproved(stepid);
            if (string.IsNullOrEmpty(rtn))
            {
                if (isTaskFinish)
                {
                    // For the last step, the result starts with the success text followed by
                    // whatever Approved returns.
                    rtn = "执行成功!";
                    //业务处理
                    rtn += Approved();

                    try
                    {
                        ParameterList param = new ParameterList();
                        param.addParameter("@StepID", SqlDbType.BigInt, 50, stepid);
                        param.addParameter("@SubjectCode", SqlDbType.VarChar, 50, "6012");
                        // The batch path passes the step ID, not a task ID, to a separate
                        // procedure, along with the same subject code.
                        ReturnCode rs = DataSource.RunProc("Asset_AssetsBatchOperatePl", param);
                        if (rs.Code < 0)
                        {
                            throw new Exception(rs.Summary);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure replaces the whole result, success text included, with the
                        // error message; nothing is thrown.
                        rtn = e.Message;
                    }
                }
            }
            return rtn;
        }
    }
}
