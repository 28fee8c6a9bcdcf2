/*
 * Publishes the approved outgoing document when the city-company document approval workflow
 * finishes. DoCustomBusiness calls DoRelease, which reads the form row for this TaskID and maps
 * its fields into a Hashtable. DoRelease then hands that table to the document module's Send,
 * together with recipient user IDs resolved from accounts and the raw department ID strings.
 * DoRelease reports failure through false and msg, and DoCustomBusiness turns that into an
 * NSBPMException. Every constructor sets processName to the same fixed title.
 */
using System;
using System.Data;
using System.Xml;

using COSystemLib.Ado;
using COSystemLib.BPMWorkFlow;

namespace PrideNex.Process.OA
{
    /// <summary>
    /// 备案审批流程
    /// </summary>
    public class DocumentRelease : CustomBPMHandler
    {
        public DocumentRelease() : base()
        {
            this.processName = "发文审批流程-城市公司";
        }

        public DocumentRelease(int taskid)
            : base(taskid)
        {
            this.processName = "发文审批流程-城市公司";
        }

        /// <summary>
        /// The passed processName reaches the base constructor, but the field is overwritten with
        /// the fixed title right after.
        /// </summary>
        public DocumentRelease(int taskid, string processName)
            : base(taskid, processName)
        {
            this.processName = "发文审批流程-城市公司";

        }
        /// <summary>
        /// 自定义业务逻辑-将数据从BPM对应表中保存到业务表中
        /// </summary>
        /// <param name="TaskID"></param>
        /// <param name="StepID"></param>
        /// <param name="Method"></param>
        /// <param name="doc"></param>
        /// <returns></returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method,string IsFinished ,XmlDocument doc, string isSaved)
        {
            
            // Publishing happens only when the workflow reports it finished with "1". Any other
            // value returns an empty string.
            if (IsFinished == "1")
            {
               try
                {
                    string msg = "";
                    bool ret = DoRelease(out msg);
                    if (!ret)
                        throw new NSBPMException(msg);
                }
                catch (Exception ex)
                {
                    // Every failure, including the one thrown just above, is rewrapped so that
                    // only its message reaches the workflow engine.
                    throw new NSBPMException(ex.Message);
                }
            }   
            
               
            return "";
        }
        /// <summary>
        /// 检验自定义规则是否通过。流程流转前调用
        /// </summary>
        /// <param name="Method"></param>
        /// <param name="doc"></param>
        /// <returns></returns>
        public override bool BeforeStepApproved(bool isBatchApproved, string Method, System.Xml.XmlDocument doc)
        {
            // No extra rule, so every step may proceed.
            return true;
        }

        /// <summary>
        /// 发文审批流程
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public bool DoRelease(out string msg)
        {
            string sqlStr = string.Empty;
            string businessdb = string.Empty;
            // The workflow database name comes from a system parameter lookup and is used as the
            // database part of the table name.
            businessdb = new COSystemLib.Ado.SystemParamValue().getParamValue("100801", "2");
            // The out parameter is set to the success text first and replaced in the catch on
            // failure.
            msg = "操作成功";

            // TOP 1 limits the result to one form row. The row is selected by the instance's
            // TaskID property, since DoRelease takes no TaskID argument.
            sqlStr = "SELECT TOP 1 "
                      + "[TaskID]"
                      + ",[Number]"
                      + ",[Title]"
                      + ",[DraftPerson]"
                      + ",[DraftAccount]"
                      + ",[Department]"
                      + ",[DepartmentFullName]"
                      + ",[CreateDate]"
                      + ",[主题]"
                      + ",[紧急程度]"
                      + ",[主送人_Account]"
                      + ",[主送人]"
                      + ",[主送部门_ID]"
                      + ",[主送部门]"
                      + ",[抄送人_Account]"
                      + ",[抄送人]"
                      + ",[抄送部门_ID]"
                      + ",[抄送部门]"
                      + ",[来源]"
                      + ",[分类]"
                      + ",[发文单位_ID]"
                      + ",[发文单位]"
                      + ",[有效期]"
                      + ",[附件]"
                      + ",[公文内容] "
                      + " FROM " + businessdb + ".[dbo].[BPM_YJL_发文审批流程城市公司] where TaskID=" + this.TaskID + "";

            try
            {
                System.Data.DataSet ds = new System.Data.DataSet();
                COSystemLib.Base.ReturnCode rc = new COSystemLib.Base.ReturnCode();
                rc = COSystemLib.DataSource.Query(sqlStr, ds);
                // A negative Code from Query is turned into an exception carrying its Summary.
                if (rc.Code < 0)
                    throw new Exception(rc.Summary);

                // With no form row, Rows[0] throws, and the catch turns that into a false return.
                System.Data.DataRow row = ds.Tables[0].Rows[0];

                System.Collections.Hashtable ht = new System.Collections.Hashtable();
                // Title is filled from 主题, not from the Title column. 来源 and 分类 are converted to
                // integer IDs and 附件 to a 64-bit file ID.
                ht.Add("DocCode", COSystemLib.Base.PublicFuction.CNullToStr(row["Number"]));
                ht.Add("Title", COSystemLib.Base.PublicFuction.CNullToStr(row["主题"]));
                ht.Add("Content", COSystemLib.Base.PublicFuction.CNullToStr(row["公文内容"]));
                ht.Add("ClassID", COSystemLib.Base.PublicFuction.CNullToInt(row["来源"]));
                ht.Add("KindID", COSystemLib.Base.PublicFuction.CNullToInt(row["分类"]));
                ht.Add("FileID", COSystemLib.Base.PublicFuction.CNullToInt64(row["附件"]));
                // User and department names are joined with a comma even when one side is empty;
                // only a department gives ",Dept".
                ht.Add("ChiefRelateUserName", COSystemLib.Base.PublicFuction.CNullToStr(row["主送人"]) + "," + COSystemLib.Base.PublicFuction.CNullToStr(row["主送部门"]));
                ht.Add("MinorRelateUserName", COSystemLib.Base.PublicFuction.CNullToStr(row["抄送人"])+ "," + COSystemLib.Base.PublicFuction.CNullToStr(row["抄送部门"]));
                // SendOrgID is added only when non-empty, so an empty value leaves the key absent
                // rather than blank.
                if (!string.IsNullOrEmpty(COSystemLib.Base.PublicFuction.CNullToStr(row["发文单位_ID"])))
                    ht.Add("SendOrgID", COSystemLib.Base.PublicFuction.CNullToStr(row["发文单位_ID"]));
                ht.Add("SendOrg", COSystemLib.Base.PublicFuction.CNullToStr(row["发文单位"]));
                // The send date is the server clock at release time, not the form's CreateDate.
                ht.Add("SendDate", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                ht.Add("ValidData", COSystemLib.Base.PublicFuction.CNullToStr(row["有效期"]));
                ht.Add("Status", 1);
                ht.Add("SendTag", COSystemLib.Base.PublicFuction.CNullToStr(row["紧急程度"]));
                // The creator is resolved from the drafter's account through GetUserIdsByAccount.
                ht.Add("CreateUserID", new COSystemLib.Ado.SystemUsers().GetUserIdsByAccount(COSystemLib.Base.PublicFuction.CNullToStr(row["DraftAccount"])));
                string chiefRelateUserID = "";
                string minorRelateUserID = "";
                // Main and copy recipient accounts are resolved separately and passed to Send next
                // to the unconverted department ID strings.
                chiefRelateUserID = new COSystemLib.Ado.SystemUsers().GetUserIdsByAccount(COSystemLib.Base.PublicFuction.CNullToStr(row["主送人_Account"]));
                minorRelateUserID = new COSystemLib.Ado.SystemUsers().GetUserIdsByAccount(COSystemLib.Base.PublicFuction.CNullToStr(row["抄送人_Account"]));
                    long draftID = 0;
                    rc = new AdministrationLib.Document.Document().Send(ht, chiefRelateUserID, COSystemLib.Base.PublicFuction.CNullToStr(row["主送部门_ID"]), minorRelateUserID, COSystemLib.Base.PublicFuction.CNullToStr(row["抄送部门_ID"]), out draftID);
                        // A negative Code from Send aborts with its Summary as msg.
                        if (rc.Code < 0)
                            throw new Exception(rc.Summary);
                                            
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                return false;
            }
            return true;
        }
    }

}
