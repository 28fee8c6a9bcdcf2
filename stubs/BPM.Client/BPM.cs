// 替身：BPM 引擎（FlowPortal）客户端 SDK 的简单替身——命名空间 BPM 的公共类型（枚举、连接参数、异常、列表），及 BPM.WF（移动端令牌）、BPM.User（上传文件）
using System;
using System.Collections.Generic;

namespace BPM
{
    /// <summary>
    /// 存储区
    /// </summary>
    public enum StoreZoneType
    {
        Process,
        Library
    }

    /// <summary>
    /// 任务状态
    /// </summary>
    public enum TaskState
    {
        Unknow,
        Running,
        Pause,
        Stopped,
        Aborted,
        Approved,
        Rejected,
        Deleted
    }

    /// <summary>
    /// 任务列表排序
    /// </summary>
    public enum TaskOrderType
    {
        CreateTimeAsc,
        CreateTimeDesc,
        ReveiceTimeAsc,
        ReveiceTimeDesc,
        UrgentLevelDesc,
        CurrStepHandleNumAsc
    }

    /// <summary>
    /// 连接 BPM 服务器的参数（替身只用帐号）
    /// </summary>
    public class CnnData
    {
        public CnnData(string server, string account, string password, int port)
        {
            Account = account;
        }

        public string Account { get; private set; }
    }

    /// <summary>
    /// BPM 引擎的异常
    /// </summary>
    public class BPMException : Exception
    {
        public BPMException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// 名称比较（不分大小写）
    /// </summary>
    public static class NameCompare
    {
        public static bool EquName(string name1, string name2)
        {
            return string.Equals(name1, name2, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// 可打包（序列化传输）的列表项
    /// </summary>
    public interface IPackableItem
    {
    }

    /// <summary>
    /// 可打包的列表
    /// </summary>
    public interface IPackableCollection
    {
    }

    /// <summary>
    /// 列表
    /// </summary>
    public class BPMList<T> : List<T>
    {
    }

    /// <summary>
    /// 对象名称（流程名等）列表
    /// </summary>
    public class BPMObjectNameCollection : List<string>
    {
    }
}

namespace BPM.WF
{
    /// <summary>
    /// 移动端令牌（NWExID）
    /// </summary>
    public static class SystemMobileTokenKey
    {
        /// <summary>NWExID 有效时间（分钟）</summary>
        public const int NWEXID_VALIDITY_TIME = 30;
    }

    /// <summary>
    /// 令牌的编码
    /// </summary>
    public static class Util
    {
        /// <summary>编码（UTF-8 的 Base64）</summary>
        public static string Encode(string value)
        {
            return System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value ?? ""));
        }
    }
}

namespace BPM.User
{
    /// <summary>
    /// 上传文件的保存
    /// </summary>
    public static class FileUoload
    {
        public static void SaveAsFile(System.Web.HttpPostedFile file, string fileName)
        {
            file.SaveAs(fileName);
        }
    }
}
