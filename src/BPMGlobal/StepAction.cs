/*
 * Maps a workflow step's selected action code to a display name, an icon file name and a CSS
 * class. Each "sys" code maps to fixed values, and every other value is handled by a default
 * branch. The overloads that take a DataTable and a BPMProcStep look up the step's row by StepID
 * when the action is "同意", then refine the result from that row's AgreeActionType. The icon and
 * class lookups fall back to the Agree variants whenever nothing matched, while the name lookups
 * return other text instead.
 */
using System;
using System.Linq;
using System.Data;
using COSystemLib.Base;
using BPM.Client;
using COSystemLib.Ado;

namespace PrideNex.BPMGlobal
{
   /// <summary>
    /// 当前步骤处理动作
    /// </summary>
    public class StepAction
    {
        #region 获取处理动作

        /// <summary>
        /// 获取处理动作名称：同意,拒绝等
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        public static string GetStepActionName(string action)
        {
            string name = string.Empty;
            // The same ten sys codes appear in all five methods of this class, so adding an action
            // means updating every switch.
            switch (action)
            {
                case "sysAssignOwner":
                    name = "改变处理人";
                    break;
                case "sysDelete":
                    name = "删除";
                    break;
                case "sysRecedeRestart":
                    name = "退回重填";
                    break;
                case "sysRecedeBack":
                    name = "退回某步";
                    break;
                case "sysReject":
                    name = "拒绝";
                    break;
                case "sysJump":
                    name = "调度";
                    break;
                case "sysContinue":
                    name = "恢复";
                    break;
                case "sysPickBackRestart":
                    name = "取回";
                    break;
                case "sysAbort":
                    name = "撤销";
                    break;
                case "sysTransfer":
                    name = "委托";
                    break;
                default:
                    // A null or empty action reads as "同意". Any other unknown text, such as a
                    // custom button label, is returned unchanged.
                    name = string.IsNullOrEmpty(action) ? "同意" : action;
                    break;
            }
            return name;
        }

        /// <summary>
        /// 获取处理动作名称：同意,拒绝等
        /// </summary>
        /// <param name="dtStep"></param>
        /// <param name="step"></param>
        /// <returns></returns>
        public static string GetStepActionName(DataTable dtStep, BPMProcStep step)
        {
            string name = string.Empty;
            // Unlike the string overload, this one reads the action from step.SelAction and can
            // consult dtStep.
            switch (step.SelAction)
            {
                case "sysAssignOwner":
                    name = "改变处理人";
                    break;
                case "sysDelete":
                    name = "删除";
                    break;
                case "sysRecedeRestart":
                    name = "退回重填";
                    break;
                case "sysRecedeBack":
                    name = "退回某步";
                    break;
                case "sysReject":
                    name = "拒绝";
                    break;
                case "sysJump":
                    name = "调度";
                    break;
                case "sysContinue":
                    name = "恢复";
                    break;
                case "sysPickBackRestart":
                    name = "取回";
                    break;
                case "sysAbort":
                    name = "撤销";
                    break;
                case "sysTransfer":
                    name = "委托";
                    break;
                default:
                    // The row lookup runs only for the literal "同意" with a non-null table. Every
                    // other unknown action takes the else branch and is shown as-is, so an empty
                    // SelAction yields an empty name here, unlike the string overload.
                    if ("同意".Equals(step.SelAction) && null != dtStep)
                    {
                        // The filter concatenates the numeric StepID, giving for example
                        // "StepID=42", so dtStep must have a StepID column.
                        DataRow[] rows = dtStep.Select("StepID=" + step.StepID);
                        // When no row or more than one row matches, name stays empty rather than
                        // picking one of the rows.
                        if (rows.Length == 1)
                        {
                            // AgreeActionType values 0 to 3 each have a label, and any other value
                            // matches no case and leaves name empty.
                            switch (COSystemLib.Base.PublicFuction.CNullToInt(rows[0]["AgreeActionType"]))
                            {
                                case 0:
                                    name = "同意";
                                    break;
                                case 1:
                                    name = "同意原文意见";
                                    break;
                                case 2:
                                    name = "同意修改意见";
                                    break;
                                case 3:
                                    name = "我有修改意见";
                                    break;
                            }
                        }
                    }
                    else
                    {
                        //自定义的名称
                        name = step.SelAction;
                    }
                    break;
            }
            return name;
        }

        /// <summary>
        /// 获取处理动作图标：Agree.png,Reject.png等
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        public static string GetStepActionIcon(string action)
        {
            string iconName = string.Empty;
            // Every unrecognised action, including an empty one and "同意", gets Agree.png, so this
            // overload never returns an empty string.
            switch (action)
            {
                case "sysAssignOwner":
                    iconName = "AssignOwner.png";
                    break;
                case "sysDelete":
                    iconName = "Delete.png";
                    break;
                case "sysRecedeRestart":
                    iconName = "RecedeRestart.png";
                    break;
                case "sysRecedeBack":
                    iconName = "RecedeBack.png";
                    break;
                case "sysReject":
                    iconName = "Reject.png";
                    break;
                case "sysJump":
                    iconName = "Jump.png";
                    break;
                case "sysContinue":
                    iconName = "Continue.png";
                    break;
                case "sysPickBackRestart":
                    iconName = "PickBackRestart.png";
                    break;
                case "sysAbort":
                    iconName = "Abort.png";
                    break;
                case "sysTransfer":
                    iconName = "Transfer.png";
                    break;
                default:
                    iconName = "Agree.png";
                    break;
            }

            return iconName;
        }

        /// <summary>
        /// 获取处理动作图标：Agree.png,Reject.png等
        /// </summary>
        /// <param name="dtStep"></param>
        /// <param name="step"></param>
        /// <returns></returns>
        public static string GetStepActionIcon(DataTable dtStep, BPMProcStep step)
        {
            string iconName = string.Empty;
            // The sys codes map exactly as in the string overload; only the default branch
            // differs.
            switch (step.SelAction)
            {
                case "sysAssignOwner":
                    iconName = "AssignOwner.png";
                    break;
                case "sysDelete":
                    iconName = "Delete.png";
                    break;
                case "sysRecedeRestart":
                    iconName = "RecedeRestart.png";
                    break;
                case "sysRecedeBack":
                    iconName = "RecedeBack.png";
                    break;
                case "sysReject":
                    iconName = "Reject.png";
                    break;
                case "sysJump":
                    iconName = "Jump.png";
                    break;
                case "sysContinue":
                    iconName = "Continue.png";
                    break;
                case "sysPickBackRestart":
                    iconName = "PickBackRestart.png";
                    break;
                case "sysAbort":
                    iconName = "Abort.png";
                    break;
                case "sysTransfer":
                    iconName = "Transfer.png";
                    break;
                default:
                    if ("同意".Equals(step.SelAction) && null != dtStep)
                    {
                        // This is the same StepID lookup as in GetStepActionName. AgreeActionType
                        // 0 has no case here, so it ends with iconName still empty, as does a
                        // missing or duplicated row.
                        DataRow[] rows = dtStep.Select("StepID=" + step.StepID);
                        if (rows.Length == 1)
                        {
                            switch (COSystemLib.Base.PublicFuction.CNullToInt(rows[0]["AgreeActionType"]))
                            {
                                case 1:
                                    iconName = "Agree.png";
                                    break;
                                case 2:
                                    iconName = "Agree2.png";
                                    break;
                                case 3:
                                    iconName = "Agree3.png";
                                    break;
                            }
                        }
                    }
                    break;
            }
            // The fallback covers every path that left iconName empty: an unmatched
            // AgreeActionType, no single matching row, a null dtStep, or a custom action. As a
            // result, custom actions get the Agree icon even though GetStepActionName shows their
            // text as-is.
            if (string.IsNullOrEmpty(iconName))
            {
                iconName = "Agree.png";
            }
            return iconName;
        }

        /// <summary>
        /// 获取处理动作样式：Action-Agree,Action-Reject等
        /// </summary>
        /// <param name="dtStep"></param>
        /// <param name="step"></param>
        /// <returns></returns>
        public static string GetStepActionClass(DataTable dtStep, BPMProcStep step)
        {
            string cssClass = string.Empty;
            // Each sys code gets an "Action-" class named after it, mirroring the icon names.
            switch (step.SelAction)
            {
                case "sysAssignOwner":
                    cssClass = "Action-AssignOwner";
                    break;
                case "sysDelete":
                    cssClass = "Action-Delete";
                    break;
                case "sysRecedeRestart":
                    cssClass = "Action-RecedeRestart";
                    break;
                case "sysRecedeBack":
                    cssClass = "Action-RecedeBack";
                    break;
                case "sysReject":
                    cssClass = "Action-Reject";
                    break;
                case "sysJump":
                    cssClass = "Action-Jump";
                    break;
                case "sysContinue":
                    cssClass = "Action-Continue";
                    break;
                case "sysPickBackRestart":
                    cssClass = "Action-PickBackRestart";
                    break;
                case "sysAbort":
                    cssClass = "Action-Abort";
                    break;
                case "sysTransfer":
                    cssClass = "Action-Transfer";
                    break;
                default:
                    if ("同意".Equals(step.SelAction) && null != dtStep)
                    {
                        DataRow[] rows = dtStep.Select("StepID=" + step.StepID);
                        if (rows.Length == 1)
                        {
                            // AgreeActionType 2 and 3 select the Action-Agree2 and Action-Agree3
                            // classes, and type 1 selects plain Action-Agree.
                            switch (COSystemLib.Base.PublicFuction.CNullToInt(rows[0]["AgreeActionType"]))
                            {
                                case 1:
                                    cssClass = "Action-Agree";
                                    break;
                                case 2:
                                    cssClass = "Action-Agree2";
                                    break;
                                case 3:
                                    cssClass = "Action-Agree3";
                                    break;
                            }
                        }
                    }
                    break;
            }
            // This falls back to Action-Agree for custom actions, for type 0, and for lookups
            // without exactly one row, so every path returns a non-empty class.
            if (string.IsNullOrEmpty(cssClass))
            {
                cssClass = "Action-Agree";
            }
            return cssClass;
        }
       #endregion
    }
}
