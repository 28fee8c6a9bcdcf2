/*
 * Drives a BPM-backed ASP.NET form. It restyles form controls for the current step, fills comment
 * labels and sign controls with HTML built from a task's process steps, and preselects the
 * urgent-level dropdown. It also produces a delimited comment string and step-name lists for other
 * callers. Most entry points come in pairs: the V2 variant matches V2 control types and decides
 * auto-approval from work minutes. TaskId is the shared state: SetViewStyle/V2 read it from the
 * "tid" query parameter, SetProcessComments/V2 fill it when it is still unset, and DtHumanStep
 * lazily loads, from it, the human-step table that the HTML builders use to name and classify each
 * step's action.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Web.UI;
using System.Web.UI.WebControls;
using COSystemLib.Base;

namespace PrideNex
{
    /// <summary>
    /// BPM流程控制类
    /// </summary>
    public class FormProcess
    {
        /// <summary>
        /// Cache behind DtHumanStep; stays null until it is read with a positive TaskId or assigned
        /// directly.
        /// </summary>
        private DataTable _dtHumanStep;
        /// <summary>
        /// Task id that DtHumanStep loads from; SetViewStyle/V2 assign it from the query string,
        /// and SetProcessComments/V2 assign it only while it is not yet positive.
        /// </summary>
        private int _taskId;

        /// <summary>
        /// Changing TaskId after DtHumanStep has loaded does not reload the table, because the
        /// getter only queries while the cache is null.
        /// </summary>
        public int TaskId
        {
            get { return _taskId; }
            set { _taskId = value; }
        }

        public DataTable DtHumanStep
        {
            get
            {
                // Lazy load guarded by TaskId > 0: with a TaskId of 0 or less the getter returns
                // null and tries again on the next read, so TaskId must be set before any HTML
                // builder asks for action names.
                if (_dtHumanStep == null && TaskId > 0)
                {
                    _dtHumanStep = COSystemLib.BPMWorkFlow.BPMUtility.FindHumanStepByTask(TaskId);
                }
                return _dtHumanStep;
            }
            // Assigning a table bypasses the lookup; assigning null re-enables the lazy load on
            // the next read.
            set { _dtHumanStep = value; }
        }

        /// <summary>
        /// Guard for SetUrgentLevelValue, set to true only after the dropdown was found and a task
        /// row was read; once true, further calls return at once for this instance.
        /// </summary>
        private bool UrgentLevelValueSeted = false;
        /// <summary>
        /// Starts as an empty collection so that _nodes.Count is valid before any load;
        /// SetProcessComments/V2 replace it with the process definition's nodes when no task id is
        /// given.
        /// </summary>
        private BPM.Client.TaskTrace.NodeItemCollection _nodes = new BPM.Client.TaskTrace.NodeItemCollection();
        /// <summary>
        /// Copied out by the SetProcessComments overload that takes ref StepID; within this class
        /// only its initializer assigns it.
        /// </summary>
        public int _StepID = 0;
        /// <summary>
        /// Comma-joined node names in the order the process definition returns them, built when
        /// there is no task. For nodes Start, Review and End it is "Start,Review,End", the same
        /// layout that GetStepID splits.
        /// </summary>
        public string _StepNameArs = string.Empty;
        /// <summary>
        /// Read once when the instance is constructed; in the comment HTML builders, a value of 2
        /// switches consign steps to an extra database query that chooses between the "(委托)" and
        /// "(加签)" markers.
        /// </summary>
        private int companyID = new COSystemLib.Ado.SystemCompany().CompanyID;

        public FormProcess()
        {
        }

        /// <summary>
        /// An empty StepName applies cssStyle unchanged to the supported controls. A StepName
        /// ending in "§" has that character stripped and uses cssStyle as a prefix for per-type
        /// class names. Any other StepName leaves styles alone. Only direct children of the page's
        /// form are visited.
        /// </summary>
        public void SetViewStyle(string StepName, string cssStyle, System.Web.UI.Page objPage)
        {
            ControlCollection controls = objPage.Form.Controls;
            if (string.IsNullOrEmpty(StepName))
            {
                DoSetViewStyle(controls, cssStyle);
            }
            else if (StepName.EndsWith("§"))
            {
                // For example, "Approve§" with cssStyle "blue" styles controls for step "Approve",
                // and text boxes get classes that start with "blue".
                DoSetViewStyle(controls, StepName.Remove(StepName.Length - 1), cssStyle);
            }
            // TaskId is refreshed after styling and even when no styling happened; this is what
            // later lets DtHumanStep load for the comment builders.
            string tid = objPage.Request.QueryString["tid"];
            TaskId = PublicFuction.CNullToInt(tid);
        }

        /// <summary>
        /// Same dispatch as SetViewStyle but routed to the V2 helpers, which match the V2 control
        /// type names; the plain XTextBox is handled by both variants.
        /// </summary>
        public void SetViewStyleV2(string StepName, string cssStyle, System.Web.UI.Page objPage)
        {
            ControlCollection controls = objPage.Form.Controls;
            if (string.IsNullOrEmpty(StepName))
            {
                DoSetViewStyleV2(controls, cssStyle);
            }
            else if (StepName.EndsWith("§"))
            {
                DoSetViewStyleV2(controls, StepName.Remove(StepName.Length - 1), cssStyle);
            }
            string tid = objPage.Request.QueryString["tid"];
            TaskId = PublicFuction.CNullToInt(tid);
        }

        /// <summary>
        /// Flat style pass: each matched control's CssClass is replaced by the same class.
        /// XObteLixSign is not among the matched types here, so sign controls keep their existing
        /// class.
        /// </summary>
        private void DoSetViewStyle(ControlCollection clist, string cssStyle)
        {
            foreach (Control c in clist)
            {
                // Matching compares the exact runtime type name, so a subclass of any listed
                // control is skipped. The XTextBox branch casts to TextBox, which requires that
                // type to derive from TextBox.
                string typeName = c.GetType().ToString();
                if (typeName == "XFormDesigner.Framework.Web.UI.XTextBox")
                {
                    ((TextBox)c).CssClass = cssStyle;
                }
                if (typeName == "PrideNexControl.XObteLixTextBox")
                {
                    ((PrideNexControl.XObteLixTextBox)c).CssClass = cssStyle;
                }
                if (typeName == "PrideNexControl.XObteLixSelectUser")
                {
                    ((PrideNexControl.XObteLixSelectUser)c).CssClass = cssStyle;
                }
                if (typeName == "PrideNexControl.XObteLixSelectDepartment")
                {
                    ((PrideNexControl.XObteLixSelectDepartment)c).CssClass = cssStyle;
                }
                if (typeName == "PrideNexControl.XObteLixDateTime")
                {
                    ((PrideNexControl.XObteLixDateTime)c).CssClass = cssStyle;
                }
            }
        }

        /// <summary>
        /// V2 counterpart of the flat style pass; only the type names it matches and casts to
        /// differ.
        /// </summary>
        private void DoSetViewStyleV2(ControlCollection clist, string cssStyle)
        {
            foreach (Control c in clist)
            {
                string typeName = c.GetType().ToString();
                if (typeName == "XFormDesigner.Framework.Web.UI.XTextBox")
                {
                    ((TextBox)c).CssClass = cssStyle;
                }
                if (typeName == "PrideNexControl.XObteLixTextBoxV2")
                {
                    ((PrideNexControl.XObteLixTextBoxV2)c).CssClass = cssStyle;
                }
                if (typeName == "PrideNexControl.XObteLixSelectUserV2")
                {
                    ((PrideNexControl.XObteLixSelectUserV2)c).CssClass = cssStyle;
                }
                if (typeName == "PrideNexControl.XObteLixSelectDepartmentV2")
                {
                    ((PrideNexControl.XObteLixSelectDepartmentV2)c).CssClass = cssStyle;
                }
                if (typeName == "PrideNexControl.XObteLixDateTimeV2")
                {
                    ((PrideNexControl.XObteLixDateTimeV2)c).CssClass = cssStyle;
                }
            }
        }

        /// <summary>
        /// Styles each direct child individually; containers are not descended into, so controls
        /// nested in panels keep their classes.
        /// </summary>
        private void DoSetViewStyle(ControlCollection clist, string stepName, string cssNameBase)
        {
            foreach (Control c in clist)
            {
                DoSetViewStyle(c, stepName, cssNameBase);
            }
        }

        private void DoSetViewStyleV2(ControlCollection clist, string stepName, string cssNameBase)
        {
            foreach (Control c in clist)
            {
                DoSetViewStyleV2(c, stepName, cssNameBase);
            }
        }

        /// <summary>
        /// Builds every class name from the prefix. With base "blue" they are "blueXObteLixText",
        /// "blueXObtelixSelect", "blueXObtelixWdate" and "blueReadOnly"; the differing
        /// "XObteLix"/"XObtelix" casing has to match the stylesheet exactly.
        /// </summary>
        private void DoSetViewStyle(Control c, string stepName, string cssNameBase)
        {
            string textCss = cssNameBase + "XObteLixText";
            string selectCss = cssNameBase + "XObtelixSelect";
            string dateCss = cssNameBase + "XObtelixWdate";
            string readOnlyCss = cssNameBase + "ReadOnly";
            string typeName = c.GetType().ToString();
            if (typeName == "XFormDesigner.Framework.Web.UI.XTextBox")
            {
                TextBox textBox = (TextBox)c;
                textBox.CssClass = textCss;
                // Read-only text boxes get the read-only class appended after the text class,
                // giving for example "blueXObteLixText blueReadOnly".
                if (textBox.ReadOnly)
                {
                    textBox.CssClass = textBox.CssClass + " " + readOnlyCss;
                }
            }
            if (typeName == "PrideNexControl.XObteLixTextBox")
            {
                PrideNexControl.XObteLixTextBox obteLixTextBox = (PrideNexControl.XObteLixTextBox)c;
                obteLixTextBox.CssClass = textCss;
                if (obteLixTextBox.ReadOnly)
                {
                    obteLixTextBox.CssClass = obteLixTextBox.CssClass + " " + readOnlyCss;
                }
            }
            if (typeName == "PrideNexControl.XObteLixSign")
            {
                PrideNexControl.XObteLixSign sign = (PrideNexControl.XObteLixSign)c;
                sign.CssClass = textCss + " " + selectCss;
                string canSelectStepNames = sign.CanSelectStepNames;
                // The step counts as listed when it equals the whole list or appears with a comma
                // after or before it. For CanSelectStepNames "Draft,Approve" and step "Approve",
                // ",Approve" matches. Because these are substring tests, "PreApprove,Draft" also
                // matches "Approve," and gets the read-only class.
                if (canSelectStepNames == stepName || canSelectStepNames.IndexOf(stepName + ",") > -1 || canSelectStepNames.IndexOf("," + stepName) > -1)
                {
                    sign.CssClass = sign.CssClass + " " + readOnlyCss;
                }
            }
            if (typeName == "PrideNexControl.XObteLixSelectUser")
            {
                PrideNexControl.XObteLixSelectUser selectUser = (PrideNexControl.XObteLixSelectUser)c;
                selectUser.CssClass = textCss + " " + selectCss;
                // Selector controls are judged by Enabled rather than ReadOnly: a disabled
                // selector gets the read-only class appended.
                if (!selectUser.Enabled)
                {
                    selectUser.CssClass = selectUser.CssClass + " " + readOnlyCss;
                }
            }
            if (typeName == "PrideNexControl.XObteLixSelectDepartment")
            {
                PrideNexControl.XObteLixSelectDepartment selectDepartment = (PrideNexControl.XObteLixSelectDepartment)c;
                selectDepartment.CssClass = textCss + " " + selectCss;
                if (!selectDepartment.Enabled)
                {
                    selectDepartment.CssClass = selectDepartment.CssClass + " " + readOnlyCss;
                }
            }
            // Date controls get the text and date classes with no read-only check.
            if (typeName == "PrideNexControl.XObteLixDateTime")
            {
                ((PrideNexControl.XObteLixDateTime)c).CssClass = textCss + " " + dateCss;
            }
        }

        /// <summary>
        /// V2 counterpart of the prefix-based styling; the class composition and the sign list test
        /// are identical, and only the matched V2 type names differ.
        /// </summary>
        private void DoSetViewStyleV2(Control c, string stepName, string cssNameBase)
        {
            string textCss = cssNameBase + "XObteLixText";
            string selectCss = cssNameBase + "XObtelixSelect";
            string dateCss = cssNameBase + "XObtelixWdate";
            string readOnlyCss = cssNameBase + "ReadOnly";
            string typeName = c.GetType().ToString();
            if (typeName == "XFormDesigner.Framework.Web.UI.XTextBox")
            {
                TextBox textBox = (TextBox)c;
                textBox.CssClass = textCss;
                if (textBox.ReadOnly)
                {
                    textBox.CssClass = textBox.CssClass + " " + readOnlyCss;
                }
            }
            if (typeName == "PrideNexControl.XObteLixTextBoxV2")
            {
                PrideNexControl.XObteLixTextBoxV2 obteLixTextBox = (PrideNexControl.XObteLixTextBoxV2)c;
                obteLixTextBox.CssClass = textCss;
                if (obteLixTextBox.ReadOnly)
                {
                    obteLixTextBox.CssClass = obteLixTextBox.CssClass + " " + readOnlyCss;
                }
            }
            if (typeName == "PrideNexControl.XObteLixSignV2")
            {
                PrideNexControl.XObteLixSignV2 sign = (PrideNexControl.XObteLixSignV2)c;
                sign.CssClass = textCss + " " + selectCss;
                string canSelectStepNames = sign.CanSelectStepNames;
                if (canSelectStepNames == stepName || canSelectStepNames.IndexOf(stepName + ",") > -1 || canSelectStepNames.IndexOf("," + stepName) > -1)
                {
                    sign.CssClass = sign.CssClass + " " + readOnlyCss;
                }
            }
            if (typeName == "PrideNexControl.XObteLixSelectUserV2")
            {
                PrideNexControl.XObteLixSelectUserV2 selectUser = (PrideNexControl.XObteLixSelectUserV2)c;
                selectUser.CssClass = textCss + " " + selectCss;
                if (!selectUser.Enabled)
                {
                    selectUser.CssClass = selectUser.CssClass + " " + readOnlyCss;
                }
            }
            if (typeName == "PrideNexControl.XObteLixSelectDepartmentV2")
            {
                PrideNexControl.XObteLixSelectDepartmentV2 selectDepartment = (PrideNexControl.XObteLixSelectDepartmentV2)c;
                selectDepartment.CssClass = textCss + " " + selectCss;
                if (!selectDepartment.Enabled)
                {
                    selectDepartment.CssClass = selectDepartment.CssClass + " " + readOnlyCss;
                }
            }
            if (typeName == "PrideNexControl.XObteLixDateTimeV2")
            {
                ((PrideNexControl.XObteLixDateTimeV2)c).CssClass = textCss + " " + dateCss;
            }
        }

        /// <summary>
        /// Searches only the direct children of the radio list for a control whose runtime type
        /// name is XDropDownList and whose ID is "ddlUrgentLevel". It returns the first match, or
        /// null when prl is null or nothing matches.
        /// </summary>
        private XFormDesigner.Framework.Web.UI.XDropDownList GetDdlUrgentLevelControl(PrideNexControl.XProcessRadioList prl)
        {
            XFormDesigner.Framework.Web.UI.XDropDownList ddlUrgentLevel = null;
            if (prl != null)
            {
                foreach (Control c in prl.Controls)
                {
                    if (c.GetType().ToString() == "XFormDesigner.Framework.Web.UI.XDropDownList" && c.ID == "ddlUrgentLevel")
                    {
                        ddlUrgentLevel = c as XFormDesigner.Framework.Web.UI.XDropDownList;
                        break;
                    }
                }
            }
            return ddlUrgentLevel;
        }

        /// <summary>
        /// Returns the first direct child whose exact runtime type name is XProcessRadioList, or
        /// null; parent must not be null because its Controls are read without a check.
        /// </summary>
        private PrideNexControl.XProcessRadioList GetXProcessRadioListControl(Control parent)
        {
            PrideNexControl.XProcessRadioList radioList = null;
            foreach (Control c in parent.Controls)
            {
                if (c.GetType().ToString() == "PrideNexControl.XProcessRadioList")
                {
                    radioList = c as PrideNexControl.XProcessRadioList;
                    break;
                }
            }
            return radioList;
        }

        public string GetStepName(string stepID, string pn)
        {
            // && binds tighter than ||, so "" is returned when both arguments are empty, or when
            // stepID is "0" whatever pn is. For example, stepID "" with pn "Leave" looks up the
            // start node, and stepID "15" loads step 15 and ignores pn.
            if (string.IsNullOrEmpty(stepID) && string.IsNullOrEmpty(pn) || "0".Equals(stepID))
            {
                return "";
            }
            string stepName = "";
            BPM.Client.BPMConnection cn = new BPM.Client.BPMConnection();
            try
            {
                cn.WebOpen();
                if (string.IsNullOrEmpty(stepID))
                {
                    // With no step id, the newest stored version of process pn supplies the start
                    // node name.
                    Version version = cn.GetGlobalObjectLastVersion(BPM.StoreZoneType.Process, pn);
                    stepName = BPM.Client.BPMProcess.GetStartNodeName(cn, pn, version);
                }
                else
                {
                    // Convert.ToInt32 throws FormatException for a non-numeric stepID; the finally
                    // block still closes the connection and the exception reaches the caller.
                    stepName = BPM.Client.BPMProcStep.Load(cn, Convert.ToInt32(stepID)).NodeName;
                }
            }
            finally
            {
                cn.Close();
            }
            return stepName;
        }

        private int GetStepID(string StepArs, string StepName)
        {
            // Returns the zero-based position of StepName in a comma list laid out like
            // _StepNameArs, using exact ordinal equality, or -1 when absent. For example,
            // "Start,Review,End" with "Review" gives 1.
            string[] stepNames = StepArs.Split(new char[] { ',' });
            for (int i = 0; i < stepNames.Length; i++)
            {
                if (stepNames[i] == StepName)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Runs the main overload, which may fill StepName, then copies the public _StepID field's
        /// current value into StepID.
        /// </summary>
        public void SetProcessComments(BPM.Client.BPMConnection cn, System.Web.UI.Page objPage, string pn, string TaskID, ref string StepName, ref int StepID)
        {
            SetProcessComments(cn, objPage, pn, TaskID, ref StepName);
            StepID = _StepID;
        }

        /// <summary>
        /// Builds a JavaScript-style array literal with unquoted keys, one object per node of the
        /// newest process version. The caller supplies the connection, and this method opens it.
        /// </summary>
        public string GetAllSteps(BPM.Client.BPMConnection cn, string pn)
        {
            BPM.Client.TaskTrace.NodeItemCollection nodes = new BPM.Client.TaskTrace.NodeItemCollection();
            BPM.Client.TaskTrace.LinkItemCollection links = new BPM.Client.TaskTrace.LinkItemCollection();
            cn.WebOpen();
            Version version = cn.GetGlobalObjectLastVersion(BPM.StoreZoneType.Process, pn);
            BPM.Client.BPMProcess.GetTaskTraceInfo(cn, pn, version, out nodes, out links);
            StringBuilder sb = new StringBuilder();
            sb.Append("[");
            foreach (BPM.Client.TaskTrace.NodeItem node in nodes)
            {
                // No comma is written before a StartNode and one is written before every other
                // node type. Nodes Start (StartNode) and Review therefore give
                // [{Name:"Start",TypeName:"StartNode"},{Name:"Review",...}], and the separators
                // come out right only when the start node comes first.
                sb.Append(node.TypeName == "StartNode" ? string.Empty : ",");
                sb.Append("{");
                sb.Append("Name:\"" + node.Name + "\",");
                sb.Append("TypeName:\"" + node.TypeName + "\"");
                sb.Append("}");
            }
            sb.Append("]");
            return sb.ToString();
        }

        public void SetProcessComments(BPM.Client.BPMConnection cn, System.Web.UI.Page objPage, string pn, string TaskID, ref string StepName)
        {
            // A TaskId already set from the "tid" query string by SetViewStyle takes precedence
            // over the argument.
            if (!(TaskId > 0))
            {
                TaskId = PublicFuction.CNullToInt(TaskID);
            }
            BPM.Client.TaskTrace.NodeItemCollection nodes = new BPM.Client.TaskTrace.NodeItemCollection();
            BPM.Client.TaskTrace.LinkItemCollection links = new BPM.Client.TaskTrace.LinkItemCollection();
            BPM.Client.BPMStepCollection procSteps = null;
            BPM.Client.BPMTask task = new BPM.Client.BPMTask();
            // With no task id this is a form not yet started: the start node name is returned
            // through StepName, and the node list is recorded in _nodes and _StepNameArs.
            if (string.IsNullOrEmpty(TaskID))
            {
                TaskID = "0";
                try
                {
                    cn.WebOpen();
                    Version version = cn.GetGlobalObjectLastVersion(BPM.StoreZoneType.Process, pn);
                    BPM.Client.BPMProcess.GetTaskTraceInfo(cn, pn, version, out nodes, out links);
                    _nodes = nodes;
                    foreach (BPM.Client.TaskTrace.NodeItem node in nodes)
                    {
                        // The loop does not break, so if several nodes report StartNode the last
                        // one's name is kept.
                        if (node.TypeName == "StartNode")
                        {
                            StepName = node.Name.ToString();
                        }
                    }
                }
                finally
                {
                    cn.Close();
                }
                StringBuilder sb = new StringBuilder();
                // Joins the node names with commas and no trailing comma; for example, Start,
                // Review and End become "Start,Review,End".
                for (int i = 0, count = _nodes.Count; i < count; i++)
                {
                    sb.Append((i == 0 ? string.Empty : ",") + _nodes[i].Name);
                }
                _StepNameArs = sb.ToString();
            }
            else
            {
                try
                {
                    cn.WebOpen(objPage);
                    // int.Parse throws on a non-numeric TaskID; the finally block closes the
                    // connection before the exception propagates.
                    procSteps = BPM.Client.BPMTask.GetAllSteps(cn, int.Parse(TaskID));
                    task.Open(cn, int.Parse(TaskID));
                }
                finally
                {
                    cn.Close();
                }
                // The filters keep steps worth showing. They skip non-human steps without an
                // action, steps that GetNodeNameHTML blanks out, unshared steps with
                // OwnerPositionID -1, steps marked "sysPickBackTo", and the pick-back,
                // pick-back-restart and jump actions, compared case-insensitively.
                foreach (BPM.Client.BPMProcStep step in procSteps)
                {
                    if (string.IsNullOrEmpty(step.SelAction) && !step.IsHumanStep)
                        continue;
                    if (string.IsNullOrEmpty(GetNodeNameHTML(step)))
                        continue;
                    if (step.OwnerPositionID == -1 && !step.Share)
                        continue;
                    if (step.Memo != null && step.Memo.Equals("sysPickBackTo"))
                        continue;
                    if (!string.IsNullOrEmpty(step.SelAction))
                    {
                        if (step.SelAction.ToLower() == "syspickback" || step.SelAction.ToLower() == "syspickbackrestart" || step.SelAction.ToLower() == "sysjump")
                            continue;
                        // A recede-restart step is skipped unless its acting account, meaning the
                        // agent if one is set and otherwise the owner, is the handler. With no
                        // agent, owner "u1" and handler "u2", the step is skipped; with agent "u2"
                        // and handler "u2" it is kept.
                        if (step.SelAction.ToLower() == "sysrecederestart" && ((string.IsNullOrEmpty(step.AgentAccount) && step.OwnerAccount != step.HandlerAccount) || (!string.IsNullOrEmpty(step.AgentAccount) && step.AgentAccount != step.HandlerAccount)))
                            continue;
                    }
                    // Only direct children of the form are scanned. Every matching control gets
                    // this step's HTML appended, so several steps of the same node stack up in
                    // procSteps order, and calling the method twice duplicates the output.
                    foreach (Control c in objPage.Form.Controls)
                    {
                        string typeName = c.GetType().ToString();
                        if (typeName == "System.Web.UI.WebControls.Label")
                        {
                            Label label = (Label)c;
                            // Labels are matched on the exact ProcessName attribute against
                            // NodeName, not against the "Node\SubNode" title.
                            if (label.Attributes["ProcessName"] != null && label.Attributes["ProcessName"].ToString() == step.NodeName)
                            {
                                label.Text += GetUserCommentsInfoHTML(step);
                            }
                        }
                        if (typeName == "PrideNexControl.XObteLixSign")
                        {
                            PrideNexControl.XObteLixSign sign = (PrideNexControl.XObteLixSign)c;
                            if (sign.ProcessName != null && sign.ProcessName.ToString() == step.NodeName)
                            {
                                // Sign controls use the overload that applies the control's
                                // department style and font colour and may add the reader list.
                                sign.ProcessCommentsText += GetUserCommentsInfoHTML(step, sign);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same flow and filters as SetProcessComments; it differs only in matching XObteLixSignV2
        /// controls and in calling the V2 HTML builders.
        /// </summary>
        public void SetProcessCommentsV2(BPM.Client.BPMConnection cn, System.Web.UI.Page objPage, string pn, string TaskID, ref string StepName)
        {
            if (!(TaskId > 0))
            {
                TaskId = PublicFuction.CNullToInt(TaskID);
            }
            BPM.Client.TaskTrace.NodeItemCollection nodes = new BPM.Client.TaskTrace.NodeItemCollection();
            BPM.Client.TaskTrace.LinkItemCollection links = new BPM.Client.TaskTrace.LinkItemCollection();
            BPM.Client.BPMStepCollection procSteps = null;
            BPM.Client.BPMTask task = new BPM.Client.BPMTask();
            if (string.IsNullOrEmpty(TaskID))
            {
                TaskID = "0";
                try
                {
                    cn.WebOpen();
                    Version version = cn.GetGlobalObjectLastVersion(BPM.StoreZoneType.Process, pn);
                    BPM.Client.BPMProcess.GetTaskTraceInfo(cn, pn, version, out nodes, out links);
                    _nodes = nodes;
                    foreach (BPM.Client.TaskTrace.NodeItem node in nodes)
                    {
                        if (node.TypeName == "StartNode")
                        {
                            StepName = node.Name.ToString();
                        }
                    }
                }
                finally
                {
                    cn.Close();
                }
                StringBuilder sb = new StringBuilder();
                for (int i = 0, count = _nodes.Count; i < count; i++)
                {
                    sb.Append((i == 0 ? string.Empty : ",") + _nodes[i].Name);
                }
                _StepNameArs = sb.ToString();
            }
            else
            {
                try
                {
                    cn.WebOpen(objPage);
                    procSteps = BPM.Client.BPMTask.GetAllSteps(cn, int.Parse(TaskID));
                    task.Open(cn, int.Parse(TaskID));
                }
                finally
                {
                    cn.Close();
                }
                foreach (BPM.Client.BPMProcStep step in procSteps)
                {
                    if (string.IsNullOrEmpty(step.SelAction) && !step.IsHumanStep)
                        continue;
                    if (string.IsNullOrEmpty(GetNodeNameHTML(step)))
                        continue;
                    if (step.OwnerPositionID == -1 && !step.Share)
                        continue;
                    if (step.Memo != null && step.Memo.Equals("sysPickBackTo"))
                        continue;
                    if (!string.IsNullOrEmpty(step.SelAction))
                    {
                        if (step.SelAction.ToLower() == "syspickback" || step.SelAction.ToLower() == "syspickbackrestart" || step.SelAction.ToLower() == "sysjump")
                            continue;
                        if (step.SelAction.ToLower() == "sysrecederestart" && ((string.IsNullOrEmpty(step.AgentAccount) && step.OwnerAccount != step.HandlerAccount) || (!string.IsNullOrEmpty(step.AgentAccount) && step.AgentAccount != step.HandlerAccount)))
                            continue;
                    }
                    foreach (Control c in objPage.Form.Controls)
                    {
                        string typeName = c.GetType().ToString();
                        if (typeName == "System.Web.UI.WebControls.Label")
                        {
                            Label label = (Label)c;
                            if (label.Attributes["ProcessName"] != null && label.Attributes["ProcessName"].ToString() == step.NodeName)
                            {
                                label.Text += GetUserCommentsInfoHTMLV2(step);
                            }
                        }
                        if (typeName == "PrideNexControl.XObteLixSignV2")
                        {
                            PrideNexControl.XObteLixSignV2 sign = (PrideNexControl.XObteLixSignV2)c;
                            if (sign.ProcessName != null && sign.ProcessName.ToString() == step.NodeName)
                            {
                                sign.ProcessCommentsText += GetUserCommentsInfoHTMLV2(step, sign);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets the urgent-level dropdown from the task's stored UrgentLevel. The dropdown is
        /// looked for inside an XProcessRadioList found either directly on the form or as a direct
        /// child of an XObteLixWorkSpace.
        /// </summary>
        public void SetUrgentLevelValue(System.Web.UI.Page objPage, string TaskID)
        {
            if (UrgentLevelValueSeted)
                return;
            PrideNexControl.XProcessRadioList radioList = null;
            XFormDesigner.Framework.Web.UI.XDropDownList ddlUrgentLevel = null;
            foreach (Control c in objPage.Form.Controls)
            {
                string typeName = c.GetType().ToString();
                if (typeName == "PrideNexControl.XObteLixWorkSpace")
                {
                    radioList = GetXProcessRadioListControl(c);
                }
                if (typeName == "PrideNexControl.XProcessRadioList")
                {
                    radioList = c as PrideNexControl.XProcessRadioList;
                }
                // The loop stops at the first workspace or radio list found, even if that list
                // holds no "ddlUrgentLevel" dropdown, so later radio lists are not examined.
                if (radioList != null)
                {
                    ddlUrgentLevel = GetDdlUrgentLevelControl(radioList);
                    break;
                }
            }
            if (ddlUrgentLevel != null)
            {
                DataTable dtTask = COSystemLib.BPMWorkFlow.BPMUtility.FindTask(PublicFuction.CNullToInt(TaskID));
                // The guard flag is set only when a task row exists. If no dropdown or no row was
                // found, a later call tries again.
                if (dtTask.Rows.Count > 0)
                {
                    string urgentLevel = PublicFuction.CNullToStr(dtTask.Rows[0]["UrgentLevel"]);
                    ddlUrgentLevel.SelectedValue = urgentLevel;
                    UrgentLevelValueSeted = true;
                }
            }
        }

        /// <summary>
        /// Appends one "label###values" section per entry of strComment to strAll, ending every
        /// section with "$$$" and trimming the final one. The TaskId parameter hides the property
        /// of the same name, so the instance TaskId is neither read nor changed here.
        /// </summary>
        public string ReadDataInfo(string strAll, string strComment, int TaskId, System.Web.UI.Page objPage)
        {
            BPM.Client.BPMConnection cn = new BPM.Client.BPMConnection();
            BPM.Client.BPMStepCollection procSteps = null;
            BPM.Client.BPMTask task = new BPM.Client.BPMTask();
            string a = strAll;
            try
            {
                cn.WebOpen(objPage);
                procSteps = BPM.Client.BPMTask.GetAllSteps(cn, TaskId);
                task.Open(cn, TaskId);
            }
            finally
            {
                cn.Close();
            }

            string b = strComment;
            // strComment is a comma list of "NodeName_mode" entries, such as
            // "Review_name,Sign_contentnamedate". An entry that does not split into exactly two
            // parts on "_" is ignored, so node names containing "_" cannot be used.
            string[] commentsGroup = b.Split(new char[] { ',' });

            // Four lists per entry are kept index-aligned with the account list, so that
            // RemoveAt(index) drops one handler's name, date and content together; each mode fills
            // only the lists it prints.
            List<List<string>> commentsNameList = new List<List<string>>();
            for (int i = 0; i < commentsGroup.Length; i++)
            {
                List<string> temp = new List<string>();
                commentsNameList.Add(temp);
            }

            List<List<string>> commentsAccountList = new List<List<string>>();
            for (int i = 0; i < commentsGroup.Length; i++)
            {
                List<string> temp = new List<string>();
                commentsAccountList.Add(temp);
            }

            List<List<string>> commentsDateList = new List<List<string>>();
            for (int i = 0; i < commentsGroup.Length; i++)
            {
                List<string> temp = new List<string>();
                commentsDateList.Add(temp);
            }
            List<List<string>> commentsContentList = new List<List<string>>();
            for (int i = 0; i < commentsGroup.Length; i++)
            {
                List<string> temp = new List<string>();
                commentsContentList.Add(temp);
            }

            // Sorting by FinishAt ascending makes later steps overwrite earlier ones. A repeat
            // handler is removed and re-added at the end, so each handler appears once, placed by
            // their latest finish time and carrying its data.
            procSteps.Sort(delegate(BPM.Client.BPMProcStep x, BPM.Client.BPMProcStep y)
            {
                if (x.Equals(y))
                    return 0;

                if (y.FinishAt > x.FinishAt)
                    return -1;
                else
                    return 1;

            });

            foreach (BPM.Client.BPMProcStep step in procSteps)
            {
                if (string.IsNullOrEmpty(step.SelAction) && !step.IsHumanStep)
                    continue;
                // Unlike SetProcessComments, only finished steps count here, steps with
                // OwnerPositionID of zero or less are dropped unless shared, and assign-owner
                // actions are skipped as well.
                if (!step.Finished)
                    continue;
                if (string.IsNullOrEmpty(GetNodeNameHTML(step)))
                    continue;
                if (step.OwnerPositionID <= 0 && !step.Share)
                    continue;//发起环节不可能取值的，但是人员活动分派过来的发起人还是可以处理的
                if (step.Memo != null && step.Memo.Equals("sysPickBackTo"))
                    continue;
                if (!string.IsNullOrEmpty(step.SelAction))
                {
                    if (step.SelAction.ToLower() == "syspickback" || step.SelAction.ToLower() == "syspickbackrestart" || step.SelAction.ToLower() == "sysjump" || step.SelAction.ToLower() == "sysassignowner")
                        continue;
                    // Here the recede-restart test compares owner with handler only; the agent
                    // account is not considered.
                    if (step.SelAction.ToLower() == "sysrecederestart" && step.OwnerAccount != step.HandlerAccount)
                        continue;
                }
                // Each step is checked against every entry, so one step can feed several entries
                // that name the same node with different modes.
                for (int i = 0; i < commentsGroup.Length; i = i + 1)
                {
                    string[] tm1 = commentsGroup[i].Split(new char[] { '_' });
                    if (tm1.Length == 2)
                    {
                        #region 
                        string s1 = tm1[0].ToString();
                        string s2 = tm1[1].ToString();
                        if (step.NodeName == s1)
                        {
                            switch (s2)
                            {
                                // Example: u1 finishes Review at 9:00 and again at 11:00, and u2
                                // at 10:00. The first u1 entry is removed and re-added when the
                                // 11:00 step arrives, so the final order is u2, then u1.
                                case "name":
                                    {
                                        if (!commentsAccountList[i].Contains(step.HandlerAccount))
                                        {
                                            commentsNameList[i].Add(step.HandlerFullName);
                                            commentsAccountList[i].Add(step.HandlerAccount);
                                        }
                                        else
                                        {
                                            int index = commentsAccountList[i].IndexOf(step.HandlerAccount);
                                            commentsAccountList[i].RemoveAt(index);
                                            commentsNameList[i].RemoveAt(index);
                                            commentsNameList[i].Add(step.HandlerFullName);
                                            commentsAccountList[i].Add(step.HandlerAccount);
                                        }
                                        break;
                                    }
                                // Same replace-on-repeat rule, also keeping the date list aligned
                                // with the name list.
                                case "namedate":
                                    {
                                        if (!commentsAccountList[i].Contains(step.HandlerAccount))
                                        {
                                            commentsNameList[i].Add(step.HandlerFullName);
                                            commentsAccountList[i].Add(step.HandlerAccount);
                                            commentsDateList[i].Add(GetCommentsDateInfoWord(step));
                                        }
                                        else
                                        {
                                            int index = commentsAccountList[i].IndexOf(step.HandlerAccount);
                                            commentsAccountList[i].RemoveAt(index);
                                            commentsNameList[i].RemoveAt(index);
                                            commentsDateList[i].RemoveAt(index);
                                            commentsDateList[i].Add(GetCommentsDateInfoWord(step));
                                            commentsNameList[i].Add(step.HandlerFullName);
                                            commentsAccountList[i].Add(step.HandlerAccount);

                                        }
                                        break;
                                    }
                                // Keeps the approval text, with any "(加签)" marker, aligned with
                                // the handler's name; the replacement removes the content at the
                                // old index before appending the new text.
                                case "contentname":
                                    {
                                        if (!commentsAccountList[i].Contains(step.HandlerAccount))
                                        {
                                            commentsNameList[i].Add(step.HandlerFullName);
                                            commentsAccountList[i].Add(step.HandlerAccount);
                                            commentsContentList[i].Add(GetCommentsContentInfoWord(step));
                                        }
                                        else
                                        {
                                            int index = commentsAccountList[i].IndexOf(step.HandlerAccount);
                                            commentsAccountList[i].RemoveAt(index);
                                            commentsNameList[i].RemoveAt(index);
                                            commentsNameList[i].Add(step.HandlerFullName);
                                            commentsAccountList[i].Add(step.HandlerAccount);
                                            commentsContentList[i].RemoveAt(index);
                                            commentsContentList[i].Add(GetCommentsContentInfoWord(step));
                                        }
                                        break;
                                    }
                                // Fills all four lists, using the same replace-on-repeat rule for
                                // a handler seen again.
                                case "contentnamedate":
                                    {
                                        if (!commentsAccountList[i].Contains(step.HandlerAccount))
                                        {
                                            commentsNameList[i].Add(step.HandlerFullName);
                                            commentsAccountList[i].Add(step.HandlerAccount);
                                            commentsDateList[i].Add(GetCommentsDateInfoWord(step));
                                            commentsContentList[i].Add(GetCommentsContentInfoWord(step));
                                        }
                                        else
                                        {
                                            int index = commentsAccountList[i].IndexOf(step.HandlerAccount);
                                            commentsAccountList[i].RemoveAt(index);
                                            commentsNameList[i].RemoveAt(index);
                                            commentsDateList[i].RemoveAt(index);
                                            commentsContentList[i].RemoveAt(index);
                                            commentsDateList[i].Add(GetCommentsDateInfoWord(step));
                                            commentsContentList[i].Add(GetCommentsContentInfoWord(step));
                                            commentsNameList[i].Add(step.HandlerFullName);
                                            commentsAccountList[i].Add(step.HandlerAccount);

                                        }
                                        break;
                                    }
                                // "all" mode does not remove repeats: every matching step adds one
                                // fully formatted line, and a handler who acted twice appears
                                // twice.
                                case "all":
                                    {
                                        commentsNameList[i].Add(GetUserCommentsInfoWord(step));
                                        commentsAccountList[i].Add(step.HandlerAccount);
                                        break;
                                    }
                            }
                        }
                        #endregion
                    }
                }
            }
            // Output follows strComment order. "all" and any other unrecognized two-part mode fall
            // through to the final else, which prints the name list.
            for (int i = 0; i < commentsGroup.Length; i = i + 1)
            {
                string[] tm1 = commentsGroup[i].Split(new char[] { '_' });
                if (tm1.Length == 2)
                {
                    string s1 = tm1[0].ToString();
                    string s2 = tm1[1].ToString();
                    // For example, names Alice and Bob produce "Review人###Alice\n\nBob$$$"
                    // followed by "Review日期###" with the two dates joined the same way.
                    if (s2 == "namedate")
                    {
                        a += s1 + "人" + "###";

                        for (int j = 0; j < commentsNameList[i].Count; j++)
                        {
                            // Items are joined with a blank line ("\n\n") between them and nothing
                            // after the last; an empty list leaves just the label and "###".
                            a += j == commentsNameList[i].Count - 1 ? commentsNameList[i][j] : commentsNameList[i][j] + "\n\n";
                        }
                        a += "$$$";

                        a += s1 + "日期" + "###";

                        for (int j = 0; j < commentsDateList[i].Count; j++)
                        {
                            a += j == commentsDateList[i].Count - 1 ? commentsDateList[i][j] : commentsDateList[i][j] + "\n\n";
                        }
                        a += "$$$";
                    }
                    else if (s2 == "contentnamedate")
                    {
                        // The content section's label is the bare node name; the person and date
                        // sections follow with "人" and "日期" suffixes.
                        a += s1 + "" + "###";

                        for (int j = 0; j < commentsContentList[i].Count; j++)
                        {
                            a += j == commentsContentList[i].Count - 1 ? commentsContentList[i][j] : commentsContentList[i][j] + "\n\n";
                        }
                        a += "$$$";

                        a += s1 + "人" + "###";

                        for (int j = 0; j < commentsNameList[i].Count; j++)
                        {
                            a += j == commentsNameList[i].Count - 1 ? commentsNameList[i][j] : commentsNameList[i][j] + "\n\n";
                        }
                        a += "$$$";

                        a += s1 + "日期" + "###";

                        for (int j = 0; j < commentsDateList[i].Count; j++)
                        {
                            a += j == commentsDateList[i].Count - 1 ? commentsDateList[i][j] : commentsDateList[i][j] + "\n\n";
                        }
                        a += "$$$";
                    }
                    else if (s2 == "contentname")
                    {
                        a += s1 + "" + "###";

                        for (int j = 0; j < commentsContentList[i].Count; j++)
                        {
                            a += j == commentsContentList[i].Count - 1 ? commentsContentList[i][j] : commentsContentList[i][j] + "\n\n";
                        }
                        a += "$$$";

                        a += s1 + "人" + "###";

                        for (int j = 0; j < commentsNameList[i].Count; j++)
                        {
                            a += j == commentsNameList[i].Count - 1 ? commentsNameList[i][j] : commentsNameList[i][j] + "\n\n";
                        }
                        a += "$$$";
                    }
                    else if (s2 == "name")
                    {
                        // In name mode the names go on one line joined by commas, for example
                        // "Review###Alice,Bob$$$".
                        a += s1 + "" + "###";

                        for (int j = 0; j < commentsNameList[i].Count; j++)
                        {
                            a += commentsNameList[i][j] + ",";
                        }
                        // The trailing comma is trimmed only when names were appended; an empty
                        // list gives "Review###$$$", and the unconditional Substring would
                        // otherwise cut the "#" instead.
                        if (commentsNameList[i].Count > 0)
                        {
                            a = a.Substring(0, a.Length - 1);
                        }

                        a += "$$$";
                    }
                    else
                    {
                        a += s1 + "" + "###";

                        for (int j = 0; j < commentsNameList[i].Count; j++)
                        {
                            a += j == commentsNameList[i].Count - 1 ? commentsNameList[i][j] : commentsNameList[i][j] + "\n\n";
                        }

                        a += "$$$";
                    }
                }
            }

            // Removes the final "$$$" delimiter. When nothing was appended, a strAll that itself
            // ends in "$$$" loses those three characters.
            if (a.LastIndexOf("$$$") == a.Length - 3)
            {
                a = a.Substring(0, a.Length - 3);
            }

            return a;
        }

        private string GetCommentsDateInfoWord(BPM.Client.BPMProcStep step)
        {
            string comments = "";
            if (string.IsNullOrEmpty(step.FinishAt.ToString()))
            {
                return comments;
            }
            // "{0:D}" is the long date pattern of the current culture, so the text varies with the
            // server's culture settings.
            comments = string.Format("{0:D}", step.FinishAt);
            return comments;
        }

        //得到审批内容
        private string GetCommentsContentInfoWord(BPM.Client.BPMProcStep step)
        {
            // Returns the step's approval text, or "" when there is none, with "(加签)" appended for
            // a step belonging to a consign (BelongConsignID other than -1). For example, Comments
            // "OK" with consign 5 gives "OK(加签)".
            string comments = "";
            if (!string.IsNullOrEmpty(step.Comments))
            {
                comments = step.Comments;
            }
            if (step.BelongConsignID != -1) comments += "(加签)";
            return comments;
        }

        //普通办理人
        private string GetUserCommentsInfoWord(BPM.Client.BPMProcStep step)
        {
            string comments = "";
            BPM.Client.BPMConnection cn = new BPM.Client.BPMConnection();

            string userAccount = string.IsNullOrEmpty(step.AgentAccount) ? (string.IsNullOrEmpty(step.HandlerAccount) ? step.OwnerAccount : step.HandlerAccount) : step.AgentAccount;

            // The result reads "Dept--Name--(yyyy-MM-dd HH:mm)", optionally followed by "(加签)",
            // then a CRLF and the comments; this is the line that ReadDataInfo uses in "all" mode.
            comments = comments + GetDepartmentName(step) + "--";
            comments = comments + step.HandlerFullName + "--(";
            if (!string.IsNullOrEmpty(step.FinishAt.ToString()))
            {
                comments = comments + step.FinishAt.ToString("yyyy-MM-dd HH:mm");
            }
            comments += ")";
            if (step.BelongConsignID != -1) comments += "(加签)";
            if (!string.IsNullOrEmpty(step.Comments))
            {
                comments = comments + "\r\n" + step.Comments;
            }
            return comments;
        }

        private string GetUserCommentsInfoHTML(BPM.Client.BPMProcStep step)
        {
            string actionname = "";
            string actionclass = "";
            // Despite its name, this variable holds the extra attribute text, which a "保存" action
            // adds so that the client can pick out the comment.
            string handlerAccount = step.SelAction == "保存" ? " attr-commentCopy='1' " : "";
            // The outer div carries finished, handlerAccount and stepID attributes for client
            // script; the commentsTop span opened here is closed after the name, time and marker.
            string comments = "<div " + handlerAccount + " finished='" + step.Finished.ToString().ToLower() + "' handlerAccount='" + step.HandlerAccount + "' stepID='" + step.StepID + "' class=\"comments\"><span class=\"commentsTop\">";

            comments += GetDepartmentName(step) + "--";

            if (step.Finished)
            {
                // A step handled by "sa" or auto-processed shows the owner's name and "自动同意" after
                // the time; actionclass stays empty, so no action icon is added for it.
                if (step.HandlerAccount.Equals("sa") || step.AutoProcess)
                {
                    comments = comments + step.OwnerFullName + "--(";
                    if (!string.IsNullOrEmpty(step.FinishAt.ToString()))
                    {
                        comments = comments + step.FinishAt.ToString("yyyy-MM-dd HH:mm") + "自动同意";
                    }
                }
                else
                {
                    // The action name and class come from DtHumanStep, which loads only when
                    // TaskId is positive.
                    actionname = PrideNex.BPMGlobal.StepAction.GetStepActionName(DtHumanStep, step);
                    actionclass = PrideNex.BPMGlobal.StepAction.GetStepActionClass(DtHumanStep, step);
                    comments = comments + step.HandlerFullName + "--(";
                    if (!string.IsNullOrEmpty(step.FinishAt.ToString()))
                    {
                        comments = comments + step.FinishAt.ToString("yyyy-MM-dd HH:mm");
                    }
                }
            }
            else
            {
                // An unfinished step shows the agent's name, or else the handler's, or else the
                // owner's, followed by "处理中..." inside the brackets.
                comments = comments + (string.IsNullOrEmpty(step.AgentFullName) ? (string.IsNullOrEmpty(step.HandlerFullName) ? step.OwnerFullName : step.HandlerFullName) : step.AgentFullName) + "--(";
                if (!string.IsNullOrEmpty(step.FinishAt.ToString()))
                {
                    comments += "处理中...";
                }
            }
            comments += ") ";

            // Consign steps get a marker. When companyID is 2, a "委托" in the comments of the step
            // that raised this consign gives "(委托)", and no such row or a failed query gives
            // "(加签)". Any other companyID gives "(加签)" without a query.
            if (step.BelongConsignID != -1)
            {
                if (companyID == 2)
                {
                    try
                    {
                        DataTable dtConsign = new DataTable();
                        string SQlConsgin = "SELECT TOP 1 Comments FROM " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBNameSql + "BPMInstProcSteps With(NOLOCK) WHERE TaskID=@TaskID AND RisedConsignID = @RisedConsignID";
                        ParameterList parmConsign = new ParameterList();
                        parmConsign.addParameter("@TaskID", SqlDbType.Int, 0, step.TaskID);
                        parmConsign.addParameter("@RisedConsignID", SqlDbType.Int, 0, step.BelongConsignID);
                        COSystemLib.DataSource.Query(SQlConsgin, parmConsign, dtConsign);
                        if (dtConsign != null && dtConsign.Rows.Count > 0 && dtConsign.Rows[0]["Comments"].ToString().Contains("委托"))
                        {
                            comments += "(委托)";
                        }
                        else
                        {
                            comments += "(加签)";
                        }
                    }
                    catch
                    {
                        comments += "(加签)";
                    }
                }
                else
                { comments += "(加签)"; }
            }

            comments += "</span>";

            // The action icon is shown only when a class was found, the handler is not "sa" and
            // the step has an action.
            if (!string.IsNullOrEmpty(actionclass) && !"sa".Equals(step.HandlerAccount) && !string.IsNullOrEmpty(step.SelAction))
            {
                comments += "<span class=\"StepActionIcon " + actionclass + "\" title=\"" + actionname + "\" action=\"" + step.SelAction + "\" >&nbsp;</span>";
            }

            if (!string.IsNullOrEmpty(step.Comments))
            {
                // The toggle span id "imgstep_<StepID>" and the hidden div id
                // "stepcomments_<StepID>" are passed together to showstepcomments on the client;
                // they must keep the same StepID suffix.
                comments += "<span>&nbsp;<span class='StepcommentOption' id=\"imgstep_" + step.StepID + "\" title=\"显示意见\" onclick=\"showstepcomments('imgstep_" + step.StepID + "','stepcomments_" + step.StepID + "');\">&nbsp;</span></span>";
                // The comments are HTML-encoded first and CRLFs are then replaced, so the inserted
                // <br/> tags are not escaped.
                comments += "<div id=\"stepcomments_" + step.StepID + "\" class=\"divHide\">" + System.Web.HttpUtility.HtmlEncode(step.Comments).Replace("\r\n", "<br/>") + "</div>";
            }

            comments += "</div>";

            return comments;
        }

        /// <summary>
        /// V2 differs only in its auto-approval test. A finished step whose UsedMinutesWork exceeds
        /// a StandardMinutesWork above -1 is shown as the owner with "自动同意"; for example, standard
        /// 60 and used 75 qualify, while standard -1 never does. "sa" and AutoProcess are not
        /// checked here.
        /// </summary>
        private string GetUserCommentsInfoHTMLV2(BPM.Client.BPMProcStep step)
        {
            string actionname = "";
            string actionclass = "";
            string handlerAccount = step.SelAction == "保存" ? " attr-commentCopy='1' " : "";
            string comments = "<div " + handlerAccount + " finished='" + step.Finished.ToString().ToLower() + "' handlerAccount='" + step.HandlerAccount + "' stepID='" + step.StepID + "' class=\"comments\"><span class=\"commentsTop\">";

            comments += GetDepartmentName(step) + "--";

            if (step.Finished)
            {
                if (step.StandardMinutesWork > -1 && step.UsedMinutesWork > step.StandardMinutesWork)
                {
                    comments = comments + step.OwnerFullName + "--(";
                    if (!string.IsNullOrEmpty(step.FinishAt.ToString()))
                    {
                        comments = comments + step.FinishAt.ToString("yyyy-MM-dd HH:mm") + "自动同意";
                    }
                }
                else
                {
                    actionname = PrideNex.BPMGlobal.StepAction.GetStepActionName(DtHumanStep, step);
                    actionclass = PrideNex.BPMGlobal.StepAction.GetStepActionClass(DtHumanStep, step);
                    comments = comments + step.HandlerFullName + "--(";
                    if (!string.IsNullOrEmpty(step.FinishAt.ToString()))
                    {
                        comments = comments + step.FinishAt.ToString("yyyy-MM-dd HH:mm");
                    }
                }
            }
            else
            {
                comments = comments + (string.IsNullOrEmpty(step.AgentFullName) ? (string.IsNullOrEmpty(step.HandlerFullName) ? step.OwnerFullName : step.HandlerFullName) : step.AgentFullName) + "--(";
                if (!string.IsNullOrEmpty(step.FinishAt.ToString()))
                {
                    comments += "处理中...";
                }
            }
            comments += ") ";

            if (step.BelongConsignID != -1)
            {
                if (companyID == 2)
                {
                    try
                    {
                        DataTable dtConsign = new DataTable();
                        string SQlConsgin = "SELECT TOP 1 Comments FROM " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBNameSql + "BPMInstProcSteps With(NOLOCK) WHERE TaskID=@TaskID AND RisedConsignID = @RisedConsignID";
                        ParameterList parmConsign = new ParameterList();
                        parmConsign.addParameter("@TaskID", SqlDbType.Int, 0, step.TaskID);
                        parmConsign.addParameter("@RisedConsignID", SqlDbType.Int, 0, step.BelongConsignID);
                        COSystemLib.DataSource.Query(SQlConsgin, parmConsign, dtConsign);
                        if (dtConsign != null && dtConsign.Rows.Count > 0 && dtConsign.Rows[0]["Comments"].ToString().Contains("委托"))
                        {
                            comments += "(委托)";
                        }
                        else
                        {
                            comments += "(加签)";
                        }
                    }
                    catch
                    {
                        comments += "(加签)";
                    }
                }
                else
                { comments += "(加签)"; }
            }

            comments += "</span>";

            if (!string.IsNullOrEmpty(actionclass) && !"sa".Equals(step.HandlerAccount) && !string.IsNullOrEmpty(step.SelAction))
            {
                comments += "<span class=\"StepActionIcon " + actionclass + "\" title=\"" + actionname + "\" action=\"" + step.SelAction + "\" >&nbsp;</span>";
            }

            if (!string.IsNullOrEmpty(step.Comments))
            {
                comments += "<span>&nbsp;<span class='StepcommentOption' id=\"imgstep_" + step.StepID + "\" title=\"显示意见\" onclick=\"showstepcomments('imgstep_" + step.StepID + "','stepcomments_" + step.StepID + "');\">&nbsp;</span></span>";
                comments += "<div id=\"stepcomments_" + step.StepID + "\" class=\"divHide\">" + System.Web.HttpUtility.HtmlEncode(step.Comments).Replace("\r\n", "<br/>") + "</div>";
            }

            comments += "</div>";

            return comments;
        }

        private string GetUserCommentsInfoHTML(BPM.Client.BPMProcStep step, PrideNexControl.XObteLixSign sign)
        {
            string actionname = "";
            string actionclass = "";
            string handlerAccount = step.SelAction == "保存" ? " attr-commentCopy='1' " : "";
            string comments = "<div " + handlerAccount + " finished='" + step.Finished.ToString().ToLower() + "' handlerAccount='" + step.HandlerAccount + "' stepID='" + step.StepID + "' class=\"comments\"><span class=\"commentsTop\">";

            // The department is taken from the step's history before the sign control's FontType
            // decides how much of it to show.
            string departmentName = GetDepartmentName(step);
            try
            {
                if (sign.FontType == PrideNexControl.XObteLixSign.FontTypeEnum.LastDepartment)
                {
                    if (departmentName.LastIndexOf("->") > -1)
                    {
                        // LastDepartment keeps only the text after the last "->"; for example,
                        // "Head->Sales->East" becomes "East--". NoDepartment drops both the name
                        // and the "--".
                        departmentName = departmentName.Substring(departmentName.LastIndexOf("->") + 2, departmentName.Length - departmentName.LastIndexOf("->") - 2);
                    }
                    departmentName += "--";
                }
                else if (sign.FontType == PrideNexControl.XObteLixSign.FontTypeEnum.NoDepartment)
                {
                    departmentName = "";
                }
                else
                {
                    departmentName += "--";
                }
            }
            catch
            {
                // If reading FontType throws, the full department path with "--" is used.
                departmentName += "--";
            }
            comments += departmentName;

            if (step.Finished)
            {
                if (step.HandlerAccount.Equals("sa") || step.AutoProcess)
                {
                    comments = comments + step.OwnerFullName + "--(";
                    if (!string.IsNullOrEmpty(step.FinishAt.ToString()))
                    {
                        // A step handled by "sa" that was not auto-processed is labelled "超时自动同意",
                        // and an auto-processed step "自动同意".
                        if (!step.AutoProcess)
                        {
                            comments = comments + step.FinishAt.ToString("yyyy-MM-dd HH:mm") + "超时自动同意";
                        }
                        else
                        {
                            comments = comments + step.FinishAt.ToString("yyyy-MM-dd HH:mm") + "自动同意";
                        }
                        // Overwrites step.Comments, so the comments section below shows this fixed
                        // text instead of whatever the step held.
                        step.Comments = "同意原文意见";
                    }
                }
                else
                {
                    actionname = PrideNex.BPMGlobal.StepAction.GetStepActionName(DtHumanStep, step);
                    actionclass = PrideNex.BPMGlobal.StepAction.GetStepActionClass(DtHumanStep, step);
                    comments = comments + step.HandlerFullName + "--(";
                    if (!string.IsNullOrEmpty(step.FinishAt.ToString()))
                    {
                        comments = comments + step.FinishAt.ToString("yyyy-MM-dd HH:mm");
                    }
                }
            }
            else
            {
                comments = comments + (string.IsNullOrEmpty(step.AgentFullName) ? (string.IsNullOrEmpty(step.HandlerFullName) ? step.OwnerFullName : step.HandlerFullName) : step.AgentFullName) + "--(";
                if (!string.IsNullOrEmpty(step.FinishAt.ToString()))
                {
                    comments += "处理中...";
                }
            }
            comments += ") ";

            if (step.BelongConsignID != -1)
            {
                if (companyID == 2)
                {
                    try
                    {
                        DataTable dtConsign = new DataTable();
                        string SQlConsgin = "SELECT TOP 1 Comments FROM " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBNameSql + "BPMInstProcSteps With(NOLOCK) WHERE TaskID=@TaskID AND RisedConsignID = @RisedConsignID";
                        ParameterList parmConsign = new ParameterList();
                        parmConsign.addParameter("@TaskID", SqlDbType.Int, 0, step.TaskID);
                        parmConsign.addParameter("@RisedConsignID", SqlDbType.Int, 0, step.BelongConsignID);
                        COSystemLib.DataSource.Query(SQlConsgin, parmConsign, dtConsign);
                        if (dtConsign != null && dtConsign.Rows.Count > 0 && dtConsign.Rows[0]["Comments"].ToString().Contains("委托"))
                        {
                            comments += "(委托)";
                        }
                        else
                        {
                            comments += "(加签)";
                        }
                    }
                    catch
                    {
                        comments += "(加签)";
                    }
                }
                else
                { comments += "(加签)"; }
            }

            comments += "</span>";

            if (!string.IsNullOrEmpty(actionclass) && !"sa".Equals(step.HandlerAccount) && !string.IsNullOrEmpty(step.SelAction))
            {
                comments += "<span class=\"StepActionIcon " + actionclass + "\" title=\"" + actionname + "\" action=\"" + step.SelAction + "\" >&nbsp;</span>";
            }

            if (!string.IsNullOrEmpty(step.Comments))
            {
                string colorStyle = "";
                try
                {
                    // ColorTranslator.ToHtml returns an empty string for Color.Empty, so a sign
                    // control with no font colour adds no style attribute; a failure likewise
                    // leaves the style out.
                    colorStyle = string.IsNullOrEmpty(System.Drawing.ColorTranslator.ToHtml(sign.FontColor)) ? "" : "style=\"color: " + System.Drawing.ColorTranslator.ToHtml(sign.FontColor) + ";\"";
                }
                catch
                {
                    colorStyle = "";
                }
                comments += "<span>&nbsp;<span class='StepcommentOption' id=\"imgstep_" + step.StepID + "\" title=\"显示意见\" onclick=\"showstepcomments('imgstep_" + step.StepID + "','stepcomments_" + step.StepID + "');\">&nbsp;</span></span>";
                comments += "<div id=\"stepcomments_" + step.StepID + "\" class=\"divHide\" " + colorStyle + ">" + step.Comments.Replace("<", "&lt;").Replace(">", "&gt;").Replace("\r\n", "<br/>") + "</div>";
            }

            // The reader list is attached only to one step. The inner query takes the two lowest
            // ToStepIDs routed from FromStepID -1, and the outer query picks the higher of them:
            // routes to 101 and 102 give 102, a single route to 101 gives 101.
            try
            {
                DataTable dtFirstStep = new DataTable();
                string sqlFirstStep = " select top 1 ToStepID from (SELECT TOP 2 ToStepID FROM " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBNameSql + "BPMInstRouting With(NOLOCK) WHERE  TaskID=@TaskID and FromStepID='-1' order by ToStepID ASC) as T  order by T.ToStepID DESC";
                ParameterList parmFirstStep = new ParameterList();
                parmFirstStep.addParameter("@TaskID", SqlDbType.Int, 0, step.TaskID);
                COSystemLib.DataSource.Query(sqlFirstStep, parmFirstStep, dtFirstStep);
                if (dtFirstStep != null && dtFirstStep.Rows.Count > 0)
                {
                    if (dtFirstStep.Rows[0]["ToStepID"].ToString() == step.StepID.ToString())
                    {
                        DataTable dtIndicate = new DataTable();
                        // Lists the task's "sysIndicate" steps in StepID order, joined to
                        // System_Users to get each owner's UserName.
                        string sqlIndicate = "SELECT  B.UserName,A.FinishAt,A.Comments  FROM " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBNameSql + "BPMInstProcSteps A With(NOLOCK)";
                        sqlIndicate += " INNER JOIN System_Users B With(NOLOCK) ON A.OwnerAccount = B.Account AND TaskID=@TaskID AND NodeName = 'sysIndicate'";
                        sqlIndicate += " ORDER BY A.StepID";
                        ParameterList parmIndicate = new ParameterList();
                        parmIndicate.addParameter("@TaskID", SqlDbType.Int, 0, step.TaskID);
                        COSystemLib.DataSource.Query(sqlIndicate, parmIndicate, dtIndicate);
                        if (dtIndicate != null && dtIndicate.Rows.Count > 0)
                        {
                            comments += "<span class=\"commentsTop\">阅示人:";
                            for (int i = 0; i < dtIndicate.Rows.Count; i++)
                            {
                                // A reader counts as "已阅" only when both FinishAt and Comments are
                                // non-empty, and as "未阅" otherwise; entries are comma-separated.
                                if (!string.IsNullOrEmpty(dtIndicate.Rows[i]["FinishAt"].ToString()) && !string.IsNullOrEmpty(dtIndicate.Rows[i]["Comments"].ToString()))
                                {
                                    comments += string.Format("{0}(已阅)", dtIndicate.Rows[i]["UserName"]);
                                }
                                else
                                {
                                    comments += string.Format("{0}(未阅)", dtIndicate.Rows[i]["UserName"]);
                                }
                                if (i != dtIndicate.Rows.Count - 1)
                                {
                                    comments += ",";
                                }
                            }
                            comments += "</span>";
                        }
                    }
                }
            }
            catch
            {
            }

            comments += "</div>";

            return comments;
        }

        /// <summary>
        /// Builds the same layout as the XObteLixSign overload but decides auto-approval from work
        /// minutes, does not overwrite step.Comments, and HTML-encodes the comments. It adds the
        /// reader list for every step, not only the first routed step.
        /// </summary>
        private string GetUserCommentsInfoHTMLV2(BPM.Client.BPMProcStep step, PrideNexControl.XObteLixSignV2 sign)
        {
            string actionname = "";
            string actionclass = "";
            string handlerAccount = step.SelAction == "保存" ? " attr-commentCopy='1' " : "";
            string comments = "<div " + handlerAccount + " finished='" + step.Finished.ToString().ToLower() + "' handlerAccount='" + step.HandlerAccount + "' stepID='" + step.StepID + "' class=\"comments\"><span class=\"commentsTop\">";

            string departmentName = GetDepartmentName(step);
            try
            {
                if (sign.FontType == PrideNexControl.XObteLixSignV2.FontTypeEnum.LastDepartment)
                {
                    if (departmentName.LastIndexOf("->") > -1)
                    {
                        departmentName = departmentName.Substring(departmentName.LastIndexOf("->") + 2, departmentName.Length - departmentName.LastIndexOf("->") - 2);
                    }
                    departmentName += "--";
                }
                else if (sign.FontType == PrideNexControl.XObteLixSignV2.FontTypeEnum.NoDepartment)
                {
                    departmentName = "";
                }
                else
                {
                    departmentName += "--";
                }
            }
            catch
            {
                departmentName += "--";
            }
            comments += departmentName;

            if (step.Finished)
            {
                if (step.StandardMinutesWork > -1 && step.UsedMinutesWork > step.StandardMinutesWork)
                {
                    comments = comments + step.OwnerFullName + "--(";
                    if (!string.IsNullOrEmpty(step.FinishAt.ToString()))
                    {
                        comments = comments + step.FinishAt.ToString("yyyy-MM-dd HH:mm") + "自动同意";
                    }
                }
                else
                {
                    actionname = PrideNex.BPMGlobal.StepAction.GetStepActionName(DtHumanStep, step);
                    actionclass = PrideNex.BPMGlobal.StepAction.GetStepActionClass(DtHumanStep, step);
                    comments = comments + step.HandlerFullName + "--(";
                    if (!string.IsNullOrEmpty(step.FinishAt.ToString()))
                    {
                        comments = comments + step.FinishAt.ToString("yyyy-MM-dd HH:mm");
                    }
                }
            }
            else
            {
                comments = comments + (string.IsNullOrEmpty(step.AgentFullName) ? (string.IsNullOrEmpty(step.HandlerFullName) ? step.OwnerFullName : step.HandlerFullName) : step.AgentFullName) + "--(";
                if (!string.IsNullOrEmpty(step.FinishAt.ToString()))
                {
                    comments += "处理中...";
                }
            }
            // Unlike the other builders, there is no space after the closing bracket here.
            comments += ")";

            if (step.BelongConsignID != -1)
            {
                if (companyID == 2)
                {
                    try
                    {
                        DataTable dtConsign = new DataTable();
                        string SQlConsgin = "SELECT TOP 1 Comments FROM " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBNameSql + "BPMInstProcSteps With(NOLOCK) WHERE TaskID=@TaskID AND RisedConsignID = @RisedConsignID";
                        ParameterList parmConsign = new ParameterList();
                        parmConsign.addParameter("@TaskID", SqlDbType.Int, 0, step.TaskID);
                        parmConsign.addParameter("@RisedConsignID", SqlDbType.Int, 0, step.BelongConsignID);
                        COSystemLib.DataSource.Query(SQlConsgin, parmConsign, dtConsign);
                        if (dtConsign != null && dtConsign.Rows.Count > 0 && dtConsign.Rows[0]["Comments"].ToString().Contains("委托"))
                        {
                            comments += "(委托)";
                        }
                        else
                        {
                            comments += "(加签)";
                        }
                    }
                    catch
                    {
                        comments += "(加签)";
                    }
                }
                else
                { comments += "(加签)"; }
            }

            comments += "</span>";

            if (!string.IsNullOrEmpty(actionclass) && !"sa".Equals(step.HandlerAccount) && !string.IsNullOrEmpty(step.SelAction))
            {
                comments += "<span class=\"StepActionIcon " + actionclass + "\" title=\"" + actionname + "\" action=\"" + step.SelAction + "\" >&nbsp;</span>";
            }

            if (!string.IsNullOrEmpty(step.Comments))
            {
                string colorStyle = "";
                try
                {
                    colorStyle = string.IsNullOrEmpty(System.Drawing.ColorTranslator.ToHtml(sign.FontColor)) ? "" : "style=\"color: " + System.Drawing.ColorTranslator.ToHtml(sign.FontColor) + ";\"";
                }
                catch
                {
                    colorStyle = "";
                }
                // The toggle is spaced with margin-left instead of the leading &nbsp; used in the
                // XObteLixSign builder; the id pairing with the hidden div is unchanged.
                comments += "<span style='margin-left:10px;'><span class='StepcommentOption' id=\"imgstep_" + step.StepID + "\" title=\"显示意见\" onclick=\"showstepcomments('imgstep_" + step.StepID + "','stepcomments_" + step.StepID + "');\">&nbsp;</span></span>";
                comments += "<div id=\"stepcomments_" + step.StepID + "\" class=\"divHide\" " + colorStyle + ">" + System.Web.HttpUtility.HtmlEncode(step.Comments).Replace("\r\n", "<br/>") + "</div>";
            }

            try
            {
                DataTable dtIndicate = new DataTable();
                string sqlIndicate = "SELECT  B.UserName,A.FinishAt,A.Comments  FROM " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBNameSql + "BPMInstProcSteps A With(NOLOCK)";
                sqlIndicate += " INNER JOIN System_Users B With(NOLOCK) ON A.OwnerAccount = B.Account AND TaskID=@TaskID AND NodeName = 'sysIndicate'";
                sqlIndicate += " ORDER BY A.StepID";
                ParameterList parmIndicate = new ParameterList();
                parmIndicate.addParameter("@TaskID", SqlDbType.Int, 0, step.TaskID);
                COSystemLib.DataSource.Query(sqlIndicate, parmIndicate, dtIndicate);
                if (dtIndicate != null && dtIndicate.Rows.Count > 0)
                {
                    comments += "<span class=\"commentsTop\">阅示人:";
                    for (int i = 0; i < dtIndicate.Rows.Count; i++)
                    {
                        // Here a reader counts as "已阅" as soon as FinishAt is non-empty, whether
                        // or not a comment was left.
                        if (!string.IsNullOrEmpty(dtIndicate.Rows[i]["FinishAt"].ToString()))
                        {
                            comments += string.Format("{0}(已阅)", dtIndicate.Rows[i]["UserName"]);
                        }
                        else
                        {
                            comments += string.Format("{0}(未阅)", dtIndicate.Rows[i]["UserName"]);
                        }
                        if (i != dtIndicate.Rows.Count - 1)
                        {
                            comments += ",";
                        }
                    }
                    comments += "</span>";
                }
            }
            catch
            {
            }

            comments += "</div>";

            return comments;
        }

        /// <summary>
        /// 获取部门名称
        /// </summary>
        /// <param name="step"></param>
        /// <returns></returns>
        private string GetDepartmentName(BPM.Client.BPMProcStep step)
        {
            string handlerAccount = "";
            // The account is chosen as the handler, else the agent, else the owner. This order
            // differs from the agent-first order used for names of unfinished steps, so the
            // department shown can belong to someone other than the person named.
            handlerAccount = string.IsNullOrEmpty(step.HandlerAccount) ? (string.IsNullOrEmpty(step.AgentAccount) ? step.OwnerAccount : step.AgentAccount) : step.HandlerAccount;

            // The lookup also receives the consign owner, step id, position and finish time; the
            // department is resolved through the user-department history rather than the account's
            // current department.
            return COSystemLib.BPMWorkFlow.BPMUserDepartmentManager.GetHistoryDepartmentName(handlerAccount, step.ConsignOwnerAccount, step.StepID, step.OwnerPositionID, step.FinishAt);
        }

        /// <summary>
        /// 获取环节名称
        /// </summary>
        /// <param name="step"></param>
        /// <returns></returns>
        private string GetNodeNameHTML(BPM.Client.BPMProcStep step)
        {
            // Steps named "sysTaskOpt" return "", and the comment filters use that to skip them.
            // Otherwise the title is NodeName, or "NodeName\SubNodeName" such as "Review\Legal".
            if (BPM.NameCompare.EquName(step.NodeName, "sysTaskOpt"))
                return "";
            string title;
            if (string.IsNullOrEmpty(step.SubNodeName))
                title = step.NodeName;
            else
                title = step.NodeName + "\\" + step.SubNodeName;
            return title;
        }

        /// <summary>
        /// 获取已处理过的环节
        /// </summary>
        /// <param name="taskID"></param>
        /// <returns></returns>
        public string GetDoneStepStr(int taskID)
        {
            // Lists each distinct node name with a finished human step for the task, each followed
            // by "$", for example "Draft$Review$". A taskID of 0 returns "" without a query, and
            // with no ORDER BY the name order is not guaranteed.
            if (taskID != 0)
            {
                string sql = "select distinct NodeName from BPMInstProcSteps where TaskID=@TaskID and HumanStep=1 and FinishAt is not null ";
                COSystemLib.Base.ParameterList parm = new COSystemLib.Base.ParameterList();
                parm.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, taskID);
                DataTable dt = new DataTable();
                // This query runs on a connection built from a separately configured BPM
                // connection string, and the table name is not prefixed with DBNameSql as in the
                // other queries.
                SqlConnection cnSqlConnection = new SqlConnection(Obtelix.Interface.HandleMinoFenOA.BPMConnectionString);
                COSystemLib.DataSource.Query(cnSqlConnection, sql, parm, dt);
                StringBuilder commentsSB = new StringBuilder();
                if (dt != null && dt.Rows.Count > 0)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        commentsSB.Append(dt.Rows[i]["NodeName"]);
                        commentsSB.Append("$");
                    }

                }
                return commentsSB.ToString();
            }
            return "";
        }
    }
}
