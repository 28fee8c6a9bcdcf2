/*
 * Holds leave-request values in two plain data classes. Each property reads and writes its own
 * private string field, with no validation, conversion or defaults. Qingjia carries the
 * requester's UserID and Account, the start and end dates, the leave-category and
 * abnormal-attendance type ids, two flags and the QTaskID and QingjiaID values. QingjiaDetail
 * keeps only the first six of these, under the same property names.
 */
using System.Data.SqlClient;

namespace PrideNex.Process
{
    /// <summary>
    /// Every value, including the dates and both flags, is a string that stays null until set. Any
    /// parsing of dates or flag values is left to the code that reads them.
    /// </summary>
    public class Qingjia
    {
        private string _请假人userid;
        private string _请假人account;
        private string _开始日期;
        private string _结束日期;
        private string _请休假类别id;
        private string _异常考勤类型id;
        private string _销假;
        private string _qtaskid;
        private string _qingjiaid;
        private string _是否跳过公休;
        /// <summary>
        /// 请假人UserID
        /// </summary>
        public string 请假人UserID
        {
            get { return _请假人userid; }
            set { _请假人userid = value; }
        }
        /// <summary>
        /// 请假人Account
        /// </summary>
        public string 请假人Account
        {
            get { return _请假人account; }
            set { _请假人account = value; }
        }
        /// <summary>
        /// 开始日期
        /// </summary>
        public string 开始日期
        {
            get { return _开始日期; }
            set { _开始日期 = value; }
        }
        /// <summary>
        /// 结束日期
        /// </summary>
        public string 结束日期
        {
            get { return _结束日期; }
            set { _结束日期 = value; }
        }
        /// <summary>
        /// 假种类别ID
        /// </summary>
        public string 请休假类别ID
        {

            get { return _请休假类别id; }
            set { _请休假类别id = value; }
        }
        /// <summary>
        /// 异常考勤类型ID
        /// </summary>
        public string 异常考勤类型ID
        {

            get { return _异常考勤类型id; }
            set { _异常考勤类型id = value; }
        }
        /// <summary>
        /// 是否为销假
        /// </summary>
        public string 是否为销假
        {
            get { return _销假; }
            set { _销假 = value; }
        }
        /// <summary>
        /// QTaskID
        /// </summary>
        public string QTaskID
        {
            get { return _qtaskid; }
            set { _qtaskid = value; }
        }
        /// <summary>
        /// QingjiaID
        /// </summary>
        public string QingjiaID
        {
            get { return _qingjiaid; }
            set { _qingjiaid = value; }
        }
        /// <summary>
        /// 是否跳过公休
        /// </summary>
        public string 是否跳过公休
        {
            get { return _是否跳过公休; }
            set { _是否跳过公休 = value; }
        }
    }
    /// <summary>
    /// Its six properties match the first six of Qingjia in name and type. Values can therefore be
    /// copied name for name between the two classes, leaving out the flags and the two ids.
    /// </summary>
    public class QingjiaDetail
    {
        private string _请假人userid;
        private string _请假人account;
        private string _开始日期;
        private string _结束日期;
        private string _请休假类别id;
        private string _异常考勤类型id;
        /// <summary>
        /// 请假人UserID
        /// </summary>
        public string 请假人UserID
        {
            get { return _请假人userid; }
            set { _请假人userid = value; }
        }
        /// <summary>
        /// 请假人Account
        /// </summary>
        public string 请假人Account
        {
            get { return _请假人account; }
            set { _请假人account = value; }
        }
        /// <summary>
        /// 开始日期
        /// </summary>
        public string 开始日期
        {
            get { return _开始日期; }
            set { _开始日期 = value; }
        }
        /// <summary>
        /// 结束日期
        /// </summary>
        public string 结束日期
        {
            get { return _结束日期; }
            set { _结束日期 = value; }
        }
        /// <summary>
        /// 请休假类别ID
        /// </summary>
        public string 请休假类别ID
        {
            get { return _请休假类别id; }
            set { _请休假类别id = value; }
        }
        /// <summary>
        /// 异常考勤类型ID
        /// </summary>
        public string 异常考勤类型ID
        {
            get { return _异常考勤类型id; }
            set { _异常考勤类型id = value; }
        }

    }
}
