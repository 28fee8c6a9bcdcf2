using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Web;
using WyglClass.StoreHouseNew.Entity;

namespace PrideNex
{
    /// <summary>
    /// Base for handlers called by the external process. Every hook returns true by default. The
    /// Hashtable overloads of Back, Reject and Approved chain down to the LL* and then RK* methods,
    /// so a subclass can override at any level.
    /// </summary>
    public class TSBPMHandler
    {
        /// <summary>
        /// 外部流程实例ID（ESB 的 iProcInstID，单据表中记为 BPMIncident / LanLingBPMIncident）
        /// </summary>
        public string Incident { get; set; }

        /// <summary>
        /// 分区库连接，为空时用默认库
        /// </summary>
        public SqlConnection WyglConn { get; set; }

        /// <summary>
        /// 创建工单之前的处理，true表示 成功，false表示 失败，失败后中断工单创建
        /// </summary>
        /// <param name="ht"></param>
        /// <returns></returns>
        public virtual bool CreateResult(Hashtable ht)
        {

            // Returning true lets creation go ahead without any check.
            return true;
        }

        /// <summary>
        /// 退回或驳回后的处理，true表示 成功，false表示 失败，失败后中断退回操作
        /// </summary>
        /// <param name="ht"></param>
        /// <returns></returns>
        public virtual bool Back(Hashtable ht)
        {
            // Convert.ToString turns a missing iProcInstID into an empty string. Incident is set
            // before delegating, so the string overload sees it.
            Incident = Convert.ToString(ht["iProcInstID"]);
            // No form data arrives on this path, so XmlData is empty.
            return Back(string.Empty);
        }

        /// <summary>
        /// 中止工单，true表示 成功，false表示 失败，失败后中断中止操作
        /// </summary>
        /// <param name="ht"></param>
        /// <returns></returns>
        public virtual bool Cancel(Hashtable ht)
        {
            // By default no check is made, and the cancel proceeds.
            return true;
        }


        /// <summary>
        /// 暂时未用
        /// </summary>
        /// <param name="ht"></param>
        /// <returns></returns>
        public virtual bool Reject(Hashtable ht)
        {
            Incident = Convert.ToString(ht["iProcInstID"]);
            return Reject(string.Empty);
        }

        /// <summary>
        /// 工单通过后的处理，true表示 成功，false表示 失败，失败后就导致工单最后一步创建失败
        /// </summary>
        /// <param name="ht"></param>
        /// <returns></returns>
        public virtual bool Approved(Hashtable ht)
        {
            Incident = Convert.ToString(ht["iProcInstID"]);
            return Approved(string.Empty);
        }

        /// <summary>
        /// 删除前的处理，true表示可以执行删除，false表示不可以执行删除。
        /// </summary>
        /// <param name="ht"></param>
        /// <returns></returns>
        public virtual bool Deleted(Hashtable ht)
        {
            // By default deletion is always allowed.
            return true;
        }

        /// <summary>
        /// 工单通过后的处理（表单数据版本，Incident 为流程实例ID），默认转蓝凌版本
        /// </summary>
        /// <param name="XmlData">表单数据，ESB 不带时为空</param>
        /// <returns></returns>
        public virtual bool Approved(string XmlData)
        {
            // This path carries no NC code or price data, so the list is null.
            return LLApproved(XmlData, null);
        }

        /// <summary>
        /// 退回后的处理（表单数据版本），默认转蓝凌版本
        /// </summary>
        /// <param name="XmlData"></param>
        /// <returns></returns>
        public virtual bool Back(string XmlData)
        {
            return LLBack(XmlData, null);
        }

        /// <summary>
        /// 拒绝后的处理（表单数据版本），默认转蓝凌版本
        /// </summary>
        /// <param name="XmlData"></param>
        /// <returns></returns>
        public virtual bool Reject(string XmlData)
        {
            return LLReject(XmlData, null);
        }

        /// <summary>
        /// 蓝凌流程通过（按 LanLingBPMIncident），rKNCAndPriceEs 为回传的入库明细 NC 编码与单价，默认转入库版本
        /// </summary>
        public virtual bool LLApproved(string XmlData, List<RKNCAndPriceE> rKNCAndPriceEs)
        {
            // The list stays null unless a caller supplies the returned receipt lines.
            return RKApproved(XmlData, rKNCAndPriceEs);
        }

        /// <summary>
        /// 蓝凌流程退回，默认转入库版本
        /// </summary>
        public virtual bool LLBack(string XmlData, List<RKNCAndPriceE> rKNCAndPriceEs)
        {
            return RKBack(XmlData, rKNCAndPriceEs);
        }

        /// <summary>
        /// 蓝凌流程拒绝，默认转入库版本
        /// </summary>
        public virtual bool LLReject(string XmlData, List<RKNCAndPriceE> rKNCAndPriceEs)
        {
            return RKReject(XmlData, rKNCAndPriceEs);
        }

        /// <summary>
        /// 入库流程通过
        /// </summary>
        public virtual bool RKApproved(string XmlData, List<RKNCAndPriceE> rKNCAndPriceEs)
        {
            return true;
        }

        /// <summary>
        /// 入库流程退回
        /// </summary>
        public virtual bool RKBack(string XmlData, List<RKNCAndPriceE> rKNCAndPriceEs)
        {
            return true;
        }

        /// <summary>
        /// 入库流程拒绝
        /// </summary>
        public virtual bool RKReject(string XmlData, List<RKNCAndPriceE> rKNCAndPriceEs)
        {
            return true;
        }


    }
}
