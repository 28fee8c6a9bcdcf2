/*
 * Handles the supplier contract review process. When a finished step's form is a new-supplier
 * review, it registers the supplier's name, contact person and phone as a new row in
 * CRM_PurveyCompany. DoCustomBusiness reads the four form fields by XPath, and any field that is
 * missing keeps its empty or zero default.
 */
using System;
using System.Data;
using System.Xml;

using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;

namespace PrideNex.Process
{
    /// <summary>
    /// 供方单位基本信息登记表
    /// 供方(合同)评审表
    /// </summary>
    public class ProvideCompanyInfo:CustomBPMHandler
    {
        //BPM_YJ_供方合同评审流程。xml

        public ProvideCompanyInfo()
        {
            // The process name identifies which BPM process this handler serves.
            processName = "供方(合同)评审表";
        }

        public ProvideCompanyInfo(int taskid)
            : base(taskid)
        {
            processName = "供方(合同)评审表";
        }

        public ProvideCompanyInfo(int taskid, string processName)
            : base(taskid, processName)
        {
            processName = "供方(合同)评审表";
        }

        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            ReturnCode aRet = new ReturnCode();
            try
            {
                string CompanyName = String.Empty;
                string Phone = String.Empty;
                string Linkman = String.Empty;
                int TypeID = 0;
                //执行自定义代码
                XmlNode CompanyNameNode = doc.SelectSingleNode("XForm/FormData/BPM_YJ_供方合同评审流程/新供方单位名称");
                if (CompanyNameNode != null)
                {
                    CompanyName = PublicFuction.CNullToStr(CompanyNameNode.InnerText);
                }
                CompanyNameNode = doc.SelectSingleNode("XForm/FormData/BPM_YJ_供方合同评审流程/联系人");
                if (CompanyNameNode != null)
                {
                    Linkman = PublicFuction.CNullToStr(CompanyNameNode.InnerText);
                }
                CompanyNameNode = doc.SelectSingleNode("XForm/FormData/BPM_YJ_供方合同评审流程/联系电话");
                if (CompanyNameNode != null)
                {
                    Phone = PublicFuction.CNullToStr(CompanyNameNode.InnerText);
                }
                CompanyNameNode = doc.SelectSingleNode("XForm/FormData/BPM_YJ_供方合同评审流程/评审类型");
                if (CompanyNameNode != null)
                {
                    TypeID = PublicFuction.CNullToInt(CompanyNameNode.InnerText);
                }
                // An insert happens only after a finished step (IsFinished "1", non-empty StepID),
                // when the review type is 1 and a company name was supplied. Every other
                // submission just returns "".
                if (StepID != "" && IsFinished == "1")//已结束任务
                {
                    if (TypeID ==1 && CompanyName != "")
                    {
                        string sql = "insert into CRM_PurveyCompany (CompanyName,Linkman,Phone)";
                        // The insert uses SELECT with parameters instead of VALUES, so each value
                        // comes from the parameter list.
                        sql += " select @CompanyName,@Linkman,@Phone";
                        ParameterList myParam = new ParameterList();
                        myParam.addParameter("@CompanyName", SqlDbType.NVarChar, 0, CompanyName);
                        myParam.addParameter("@Linkman", SqlDbType.NVarChar, 0, Linkman);
                        myParam.addParameter("@Phone", SqlDbType.NVarChar, 0, Phone);
                        
                        aRet = COSystemLib.DataSource.Execute(sql, myParam);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are turned into a -999 code so the summary text gets sent back to
                // BPM.
                aRet.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                aRet.Code = -999;
            }
            // Only a negative code produces a message. An empty string tells BPM to continue.
            return aRet.Code < 0 ? aRet.Summary : "";


        }
    }
}
