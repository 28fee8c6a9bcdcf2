/*
 * Workflow handler that, when a step is handled, loads the Office_InnerDocument row for this task
 * and acts on the method name. On post it may write a document number into that row, keyed by the
 * document kind. On process it may submit recipient parameters to an external data interface when
 * the form's StepFlag is 2. Success is returned as an empty string and any failure as a message.
 */
using System;
using System.Data;
using System.Xml;
using System.Collections;

using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;

namespace PrideNex.Process.OA
{
    /// <summary>
    /// 公文发起流程
    /// 
    /// </summary>
    public class InnerDocumentSend : CustomBPMHandler {
        public InnerDocumentSend()
            : base()
        {
            this.processName = "项目呈批表(发)";
        }

        public InnerDocumentSend(int taskid)
            : base(taskid)
        {
            this.processName = "项目呈批表(发)";
        }

        /// <summary>
        /// Unlike the other two constructors, this one sets no process name itself and passes the
        /// caller's name to the base class.
        /// </summary>
        public InnerDocumentSend(int taskid, string processName)
            : base(taskid, processName) {

        }

        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved) {
            if ("post".Equals(Method.ToLower()) || "process".Equals(Method.ToLower())) {
                DataTable dt = this.GetByTaskID();
                DataRow dr = null;
                // Exactly one row is required; zero rows or duplicate rows for the task both
                // return the failure message, so neither branch below runs.
                if (dt != null && dt.Rows.Count == 1) {
                    dr = dt.Rows[0];
                } else {
                    return "更新数据失败，找不到对应的流程信息。";
                }

                if ("post".Equals(Method.ToLower())) {

                    //发布时分配文号
                    bool autoLoad = PublicFuction.CNullToInt(dr["IsContentAutoLoad"]) == 1;
                    if (autoLoad) {
                        ReturnCode rc = this.UpdateDocNumeber(PublicFuction.CNullToStr(dr["DocumentKind"]));
                        // A negative code from the update counts as failure, and its summary
                        // becomes the returned message.
                        if (rc.Code < 0) {
                            return rc.Summary;
                        }
                    }
                } else {
                    //送签时生成接收信息
                    XmlNode n = doc.SelectSingleNode("XForm/FormData/Office_InnerDocument/StepFlag");
                    // Only a StepFlag of 2 triggers generation; a missing node or any other value
                    // skips it, and the method still returns success.
                    if (n != null && PublicFuction.CNullToInt64(n.InnerText) == 2L) {
                        Obtelix.Interface.V9DataInterface v9dt = new Obtelix.Interface.V9DataInterface();
                        Hashtable ht = this.GetParams(dr);
                        string re = v9dt.Submit("OA_generateDocumentRelateUser", ht);
                        // An empty reply from Submit is taken as a platform error; any non-empty
                        // reply counts as success.
                        if (re == "") {//平台返回错误
                            return "生成接收信息失败。";
                        }
                    }
                }

                return "";
            } else {
                return "";
            }
        }

        /// <summary>
        /// Picks a numbering key from the document kind and falls back to the default key for
        /// unmatched or null kinds. For example, the kind 工会 gives key 10092007. It then writes the
        /// ConfirmRoleCode result for that key, followed by 号, into DocNumeber.
        /// </summary>
        public ReturnCode UpdateDocNumeber(string documentKind) {
            string key = "10092005";//默认发字（综合部通知）
            switch (documentKind) {
                case "行人":
                    key = "10092006";
                    break;
                case "工会":
                    key = "10092007";
                    break;
                case "品质":
                    key = "10092008";
                    break;
                case "工程":
                    key = "10092009";
                    break;
                case "例会":
                    key = "10092010";
                    break;
                case "酒管":
                    key = "10092011";
                    break;
                case "商运":
                    key = "10092012";
                    break;
                case "财":
                    key = "10092013";
                    break;
                case "团":
                    key = "10092014";
                    break;
            }
            // The update matches on TaskID alone, so every row for the task gets the same number.
            string sql = " update Office_InnerDocument set DocNumeber='" + PublicFuction.ConfirmRoleCode(key) + "号' where TaskID=" + this.TaskID;
            return COSystemLib.DataSource.Execute(sql, null);
        }

        private DataTable GetByTaskID() {
            string sql = "select a.* from Office_InnerDocument a where TaskID=" + this.TaskID;
            DataTable dt = new DataTable();
            COSystemLib.DataSource.Query(sql, null, dt);
            return dt;
        }


        /// <summary>
        /// Builds the named parameters for the OA_generateDocumentRelateUser call from the row's ID
        /// and its main, carbon-copy and inside delivery fields, plus the current user ID from
        /// SystemUsers.
        /// </summary>
        private Hashtable GetParams(DataRow dr) {
            Hashtable ht = new Hashtable { 
                { "docID", PublicFuction.CNullToInt64(dr["ID"])},
                { "mainDeliveryIDs", PublicFuction.CNullToStr(dr["MainDeliveryID"])},
                { "carbonCopyIDs", PublicFuction.CNullToStr(dr["CarbonCopyID"])},
                { "insideDeliveryIDs", PublicFuction.CNullToStr(dr["InsideDeliveryID"])},
                { "userId", COSystemLib.Ado.SystemUsers.UserID}
            };
            return ht;
        }
    
    }
}
