/*
 * Keeps a contract's status in step with its warranty-completion approval task. At the start
 * (empty StepID) the contract named in the form XML is set to 1, and on finish to 2. Both go
 * through SetProcessStatus, which calls stored procedure BPM_ThirdContract_SetProcessStatus with
 * the contract code. Any failure is rethrown as NSBPMException.
 */
using System;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;
using System.Xml;
using COSystemLib;
using System.Data;

namespace PrideNex.Process.OA
{
    public class ThirdContractProcess: CustomBPMHandler
    {
        /// <summary>
        /// All three constructors fix the process name, replacing any name handed to the base.
        /// </summary>
        public ThirdContractProcess() { this.processName = "工程项目保修责任完结审批表"; }
        public ThirdContractProcess(int taskid) : base(taskid) { this.processName = "工程项目保修责任完结审批表"; }
        public ThirdContractProcess(int taskid, string processName) : base(taskid, processName) { this.processName = "工程项目保修责任完结审批表"; }

        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            if (StepID == "" && TaskID != "-1")
            {
                try
                {
                    var errMsg = "";
                    var res = SetProcessStatus(doc, 1, out errMsg);//1：流程在审批中
                    if (!res)
                    {
                        throw new NSBPMException(errMsg);
                    }
                }
                catch (Exception ex)
                {
                    throw new NSBPMException(ex.Message);
                }
            }
            else
            {
                // Steps that are neither the start nor the finish leave the contract unchanged.
                if (IsFinished == "1" && TaskID != "-1")//成功完成
                {
                    try
                    {
                        var errMsg = "";
                        var res = SetProcessStatus(doc, 2, out errMsg);//2：流程完成
                        if (!res)
                        {
                            throw new NSBPMException(errMsg);
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new NSBPMException(ex.Message);
                    }
                }
            }
            return "";
        }


        /// <summary>
        /// Reports failure by returning false with a message instead of throwing; DoCustomBusiness
        /// turns that into an exception. Code 100 from the procedure is success.
        /// </summary>
        private bool SetProcessStatus(System.Xml.XmlDocument doc, int ProcessStatus, out string msg)
        {
            //1、获取xml中数据
            var node = doc.SelectSingleNode("XForm/FormData/BPM_工程项目保修责任完结审批表/合同编号");
            if (node != null)
            {
                var contractCode = node.InnerText;

                var paramList = new ParameterList();
                paramList.addParameter("@ProcessStatus", System.Data.SqlDbType.Int, 8, ProcessStatus);
                // The contract code is passed as a char(400) parameter. Only a missing node is
                // rejected here; an empty code still reaches the procedure.
                paramList.addParameter("@ContractCode", System.Data.SqlDbType.Char, 400, contractCode);

                var ret = DataSource.RunProc("BPM_ThirdContract_SetProcessStatus", paramList);

                if (ret.Code == 100)
                {
                    msg = "";
                    return true;
                }
                else
                {
                    msg = ret.Summary;
                    return false;
                }
            }
            else
            {
                msg = "合同编号为空！";
                return false;
            }
        }
    }
}
