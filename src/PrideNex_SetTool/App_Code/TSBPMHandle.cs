using System.Collections;
using System.Web;

namespace PrideNex
{
    public class TSBPMHandler
    {
        /// <summary>
        /// 创建工单之前的处理，true表示 成功，false表示 失败，失败后中断工单创建
        /// </summary>
        /// <param name="ht"></param>
        /// <returns></returns>
        public virtual bool CreateResult(Hashtable ht)
        {

            return true;
        }

        /// <summary>
        /// 退回或驳回后的处理，true表示 成功，false表示 失败，失败后中断退回操作
        /// </summary>
        /// <param name="ht"></param>
        /// <returns></returns>
        public virtual bool Back(Hashtable ht)
        {
            return true;
        }

        /// <summary>
        /// 中止工单，true表示 成功，false表示 失败，失败后中断中止操作
        /// </summary>
        /// <param name="ht"></param>
        /// <returns></returns>
        public virtual bool Cancel(Hashtable ht)
        {
            return true;
        }


        /// <summary>
        /// 暂时未用
        /// </summary>
        /// <param name="ht"></param>
        /// <returns></returns>
        public virtual bool Reject(Hashtable ht)
        {
            return true;
        }

        /// <summary>
        /// 工单通过后的处理，true表示 成功，false表示 失败，失败后就导致工单最后一步创建失败
        /// </summary>
        /// <param name="ht"></param>
        /// <returns></returns>
        public virtual bool Approved(Hashtable ht)
        {
            return true;
        }

        /// <summary>
        /// 删除前的处理，true表示可以执行删除，false表示不可以执行删除。
        /// </summary>
        /// <param name="ht"></param>
        /// <returns></returns>
        public virtual bool Deleted(Hashtable ht)
        {
            return true;
        }


    }
}
