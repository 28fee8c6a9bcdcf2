/*
 * Plain data holder for a process list entry: three properties, each backed by its own private
 * field, with no logic beyond storing and returning what callers set.
 */
using System.Web;
using COSystemLib.Base;

namespace PrideNex.Client
{
    public class MobileProcessListEntity
    {
        private string _ProcessName;
        /// <summary>
        /// HasChild is kept as an int rather than a bool, so callers compare it with a number.
        /// </summary>
        private int _HasChild;
        private string _BpmVersion;

        /// <summary>
        /// 父节点 名称
        /// </summary>
        public string ProcessName
        {
            get { return _ProcessName; }
            set { _ProcessName = value; }
        }

        /// <summary>
        /// 是否含子节点
        /// </summary>
        public int HasChild
        {
            get { return _HasChild; }
            set { _HasChild = value; }
        }

        public string BpmVersion
        {
            get { return _BpmVersion; }
            set { _BpmVersion = value; }
        }

    }
}
