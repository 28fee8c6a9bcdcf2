/*
 * Blocks deleting a workflow instance while its contract record is still live. BeforeDelete looks
 * up DelState in BCRM_Sales_ContractInfo by TaskID and throws if it is 0; otherwise it returns
 * true.
 */
using System;
using System.Data;

using COSystemLib.Ado;
using COSystemLib.BPMWorkFlow;

namespace PrideNex.Process.OA
{
    /// <summary>
    /// 备案审批流程
    /// </summary>
    public class ContractBusiness : CustomBPMHandler
    {
        /// <summary>
        /// 检验自定义规则是否通过。流程删除前调用
        /// </summary>
        /// <returns></returns>
        public override bool BeforeDelete(bool fromBPM)
        {
            string sqlstr = string.Empty;
            sqlstr = "select DelState from BCRM_Sales_ContractInfo  with(nolock) where TaskID=" + this.TaskID;
            System.Data.DataSet ds = new System.Data.DataSet();

            COSystemLib.Base.ReturnCode returncode = COSystemLib.DataSource.Query(sqlstr,ds);

            // With no matching contract row the delete may proceed. Only the first row's DelState
            // is checked.
            if(ds.Tables[0].Rows.Count>0)
            { 
                //比较大小封装
                if (COSystemLib.Base.PublicFuction.CNullToInt(ds.Tables[0].Rows[0][0]).Equals(0))
                {
                    throw new NSBPMException("请先删除对应的合同管理信息!"); 
                }
            }
                 
            return true;


        }
    }

}
