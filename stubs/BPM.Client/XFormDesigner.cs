// 替身：BPM 引擎（FlowPortal）表单设计器 XFormDesigner 运行库的简单替身——表单令牌与表单控件
using System;
using System.Security.Cryptography;
using System.Text;

namespace XFormDesigner.Framework
{
    /// <summary>
    /// 表单链接的令牌
    /// </summary>
    public static class SecurityHelper
    {
        /// <summary>
        /// 由任务号等生成令牌（SHA1，Base64）
        /// </summary>
        public static string GenToken(string value)
        {
            using (SHA1 sha = SHA1.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? "")));
            }
        }
    }
}

namespace XFormDesigner.Framework.Web.UI
{
    /// <summary>
    /// 表单下拉框
    /// </summary>
    public class XDropDownList : System.Web.UI.WebControls.DropDownList
    {
    }
}
