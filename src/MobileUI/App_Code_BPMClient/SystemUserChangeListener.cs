/*
 * Keeps workflow task records in step with account renames. The constructor subscribes to the
 * given user's UserChangeEvent, and each event rewrites the old account to the new one in
 * BPMInstTasks and BPMInstProcSteps.
 */
using System;
using System.Text;

using COSystemLib.Ado;

namespace PrideNex.OUProviders
{
    /// <summary>
    /// 用户帐号监听器,新建时用于监听用户账号的改变,进行修改相关任务信息,以保证工作能正确传递
    /// --ide:这里的用户账号是标志账号改变, 与传递过来的标志持有者可能不一致(比如:账号由A改成B, 那么相关任务的当前持有者是A, 而不是B)
    /// </summary>
    public class SystemUserChangeListener
    {

        public SystemUserChangeListener(SystemUsers user)
        {
            // The subscription is the only link to this listener, so it lives as long as the
            // user's event keeps it.
            user.UserChangeEvent += UserChangeHandle;
        }

        /// <summary>
        /// 用户账号改变处理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void UserChangeHandle(Object sender, UserChangeEventArgs args)
        {
            // Resolves the workflow database name, used below as the "dbName.." prefix to reach
            // the tables in that database.
            String dbName = COSystemLib.BPMWorkFlow.BPMUtility.GetDbName(false);
            System.Text.StringBuilder sql = new StringBuilder();

            // The five UPDATE statements are joined into one batch, covering the owner, agent and
            // handler account columns; all of them run in a single Execute call.
            sql.Append("update ").Append(dbName).Append("..BPMInstTasks set OwnerAccount=@NewAccount where OwnerAccount=@OldAccount ");
            sql.Append("update ").Append(dbName).Append("..BPMInstTasks set AgentAccount=@NewAccount where AgentAccount=@OldAccount ");

            sql.Append("update ").Append(dbName).Append("..BPMInstProcSteps set OwnerAccount=@NewAccount where OwnerAccount=@OldAccount ");
            sql.Append("update ").Append(dbName).Append("..BPMInstProcSteps set AgentAccount=@NewAccount where AgentAccount=@OldAccount ");
            sql.Append("update ").Append(dbName).Append("..BPMInstProcSteps set HandlerAccount=@NewAccount where HandlerAccount=@OldAccount ");

            COSystemLib.Base.ParameterList prms = new COSystemLib.Base.ParameterList();
            // Both accounts are passed as VarChar(200) parameters, so a rename only matches rows
            // whose stored account equals OldAccount exactly.
            prms.addParameter("@NewAccount", System.Data.SqlDbType.VarChar, 200, args.NewAccount);
            prms.addParameter("@OldAccount", System.Data.SqlDbType.VarChar, 200, args.OldAccount);
            COSystemLib.DataSource.Execute(sql.ToString(), prms);
        }
    }
}
