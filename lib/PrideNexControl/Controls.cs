using System.Drawing;
using System.Web.UI.WebControls;

namespace PrideNexControl
{
    /// <summary>
    /// 表单文本框
    /// </summary>
    public class XObteLixTextBox : TextBox
    {
    }

    /// <summary>
    /// 表单文本框（V2）
    /// </summary>
    public class XObteLixTextBoxV2 : TextBox
    {
    }

    /// <summary>
    /// 表单日期框
    /// </summary>
    public class XObteLixDateTime : TextBox
    {
    }

    /// <summary>
    /// 表单日期框（V2）
    /// </summary>
    public class XObteLixDateTimeV2 : TextBox
    {
    }

    /// <summary>
    /// 选择人员
    /// </summary>
    public class XObteLixSelectUser : TextBox
    {
    }

    /// <summary>
    /// 选择人员（V2）
    /// </summary>
    public class XObteLixSelectUserV2 : TextBox
    {
    }

    /// <summary>
    /// 选择部门
    /// </summary>
    public class XObteLixSelectDepartment : TextBox
    {
    }

    /// <summary>
    /// 选择部门（V2）
    /// </summary>
    public class XObteLixSelectDepartmentV2 : TextBox
    {
    }

    /// <summary>
    /// 流程处理选项（含紧急程度下拉框 ddlUrgentLevel）
    /// </summary>
    public class XProcessRadioList : WebControl
    {
    }

    /// <summary>
    /// 审批意见签名框：显示 ProcessName 步骤的审批意见
    /// </summary>
    public class XObteLixSign : WebControl
    {
        /// <summary>
        /// 部门显示方式
        /// </summary>
        public enum FontTypeEnum
        {
            /// <summary>显示完整部门</summary>
            FullDepartment,
            /// <summary>只显示最后一级部门</summary>
            LastDepartment,
            /// <summary>不显示部门</summary>
            NoDepartment
        }

        /// <summary>对应的流程步骤名称</summary>
        public string ProcessName { get; set; }

        /// <summary>可以签署意见的步骤名称，逗号分隔</summary>
        public string CanSelectStepNames { get; set; } = "";

        /// <summary>审批意见内容（HTML）</summary>
        public string ProcessCommentsText { get; set; } = "";

        /// <summary>部门显示方式</summary>
        public FontTypeEnum FontType { get; set; }

        /// <summary>意见字体颜色</summary>
        public Color FontColor { get; set; }
    }

    /// <summary>
    /// 审批意见签名框（V2）
    /// </summary>
    public class XObteLixSignV2 : XObteLixSign
    {
    }
}
