/*
 * Links imported expense-reimbursement rows to the BPM task of a 合同费用报销 form by matching the
 * form's month.
 */
using System;
using COSystemLib.BPMWorkFlow;
using COSystemLib;
using System.Xml;
using System.Data;
using System.Web;
using System.Drawing.Imaging;
using System.Web.UI;
using ObteLix.Sales;
using COSystemLib.Base;

namespace PrideNex.Process
{
    /// <summary>
    /// 合同费用报销（新）
    /// </summary>
    public class Reimbursement : COSystemLib.BPMWorkFlow.CustomBPMHandler
    {
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, System.Xml.XmlDocument doc, string isSaved)
        {
            ReturnCode rc = new ReturnCode();
            try
            {
                #region
                // The month comes from the form's 费用月份 field with dashes removed, so a "YYYY-MM"
                // value becomes "YYYYMM". If the node is missing or blank, monthval stays empty
                // and the update matches rows whose Month is empty.
                XmlNode viewtype = doc.SelectSingleNode("XForm/FormData/BPM_合同费用报销/费用月份");
                string monthval = "";
                if (viewtype != null && PublicFuction.CNullToStr(viewtype.InnerText) != "")
                {
                    monthval = PublicFuction.CNullToStr(viewtype.InnerText).Replace("-", "");
                }

                ParameterList param = new ParameterList();
                param.addParameter("@TaskID", SqlDbType.NVarChar, 50, TaskID);
                param.addParameter("@Month", SqlDbType.NVarChar, 50, monthval);
                // Only rows with Status 1 for that month receive this TaskID.
                string updatesql = " update 费用报销导入结果表 set TaskID = @TaskID where Status = 1 and Month = @Month";

                DataSource.Execute(updatesql, param);
                #endregion
            }
            catch (Exception err)
            {
            }

            // Any exception is caught, and an empty string is returned in every case.
            return string.Empty;

        }
    }
}
