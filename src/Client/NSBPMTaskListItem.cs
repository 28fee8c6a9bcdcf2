/*
 * Defines a client task-list row that adds an owner position, a creator department and a display
 * step name to the base BPM task item. A companion object holds extra per-task data such as
 * urgency, owner and history departments, and read state. An item is filled either from a DataRow,
 * where several columns are optional, or by copying another base task item along with an extend
 * object the caller has already built. The Extend property creates its object on first read, so
 * callers can set its fields without checking for null. Department short names are derived on
 * demand from the stored full name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using COSystemLib.Base;
using BPM;
namespace PrideNex.Client
{
    /// <summary>
    /// The extend object is held in a private field but is always reached through the Extend
    /// property, including inside both Read methods.
    /// </summary>
    public class NSBPMTaskListItem : BPM.Client.BPMTaskListItem
    {
        /// <summary>
        /// Stays null until Extend is first read or assigned; assigning null lets the next read
        /// create a fresh empty object.
        /// </summary>
        private NSBPMTaskListItemExtend _extend;
        private string _ownerPosition;
        private string _creatDepartment;
        /// <summary>
        /// 办理人所属岗位
        /// </summary>
        public string OwnerPosition
        {
            get
            {
                return _ownerPosition;
            }
            set
            {
                _ownerPosition = value;
            }
        }
        /// <summary>
        /// 步骤名称(显示名称，需要中英文转换)
        /// </summary>
        public string DisplayStepName
        {
            get
            {
                // A null StepName yields an empty string rather than null.
                if (StepName != null)
                {
                    // Lowercasing makes the match case-insensitive: "SysInform" and "SYSINFORM"
                    // both map to 知会. Any other name, including an empty one, is returned as
                    // stored.
                    string lower = StepName.ToLower();
                    if (lower.Equals("sysindicate"))
                    {
                        return "阅示";
                    }
                    else if (lower.Equals("sysinform"))
                    {
                        return "知会";
                    }
                    else
                    {
                        return StepName;
                    }
                }
                else
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// 扩展属性
        /// </summary>
        public NSBPMTaskListItemExtend Extend
        {
            get
            {
                // Because of this lazy creation, Read(DataRow) can set UrgentLevel and HandlerRead
                // through Extend even on a newly constructed item.
                if (_extend == null)
                {
                    _extend = new NSBPMTaskListItemExtend();
                }
                return _extend;
            }
            set
            {
                _extend = value;
            }
        }
        /// <summary>
        /// 任务创建时间
        /// </summary>
        public string CreateAtStr
        {
            get
            {
                // Formatted again from CreateAt on every read; nothing is cached.
                return CreateAt.ToDateTimeString();
            }
        }
        /// <summary>
        /// 创建人部门
        /// </summary>
        public string CreatDepartment
        {
            get
            {
                return _creatDepartment;
            }
            set
            {
                _creatDepartment = value;
            }
        }

        #region BPMTaskListItem相关属性重载
        /// <summary>
        /// OwnerPosition, StepName, CreatDepartment, OwnerFullName and HandlerRead are optional
        /// columns; when absent, the first four keep their current values and HandlerRead becomes
        /// 0. Every other column named here must exist in the row's table, since DataRow's string
        /// indexer throws for an unknown column. How null or DBNull values are converted is left to
        /// the PublicFuction helpers.
        /// </summary>
        public virtual void Read(System.Data.DataRow dr)
        {
            this.TaskID = PublicFuction.CNullToInt(dr["TaskID"]);
            this.StepID = PublicFuction.CNullToInt(dr["StepID"]);
            this.ProcessName = PublicFuction.CNullToStr(dr["ProcessName"]);
            if (dr.Table.Columns.Contains("OwnerPosition"))
            {
                this.OwnerPosition = PublicFuction.CNullToStr(dr["OwnerPosition"]);
            }
            this.OwnerAccount = PublicFuction.CNullToStr(dr["OwnerAccount"]);
            this.AgentAccount = PublicFuction.CNullToStr(dr["AgentAccount"]);
            this.CreateAt = PublicFuction.CNullToDate(dr["CreateAt"]);
            this.Description = PublicFuction.CNullToStr(dr["Description"]);
            if (dr.Table.Columns.Contains("StepName"))
            {
                this.StepName = PublicFuction.CNullToStr(dr["StepName"]);
            }
            this.ReceiveAt = PublicFuction.CNullToDate(dr["ReceiveAt"]);
            // Share becomes true only when the column converts to exactly 1; any other value gives
            // false.
            this.Share = PublicFuction.CNullToInt(dr["Share"]) == 1;
            this.SerialNum = PublicFuction.CNullToStr(dr["SerialNum"]);
            this.TimeoutFirstNotifyDate = PublicFuction.CNullToDate(dr["TimeoutFirstNotifyDate"]);
            this.TimeoutDeadline = PublicFuction.CNullToDate(dr["TimeoutDeadline"]);
            this.TimeoutNotifyCount = PublicFuction.CNullToInt(dr["TimeoutNotifyCount"]);
            // Reading Extend here creates the extend object if none exists yet.
            Extend.UrgentLevel = PublicFuction.CNullToInt(dr["UrgentLevel"]);
            if (dr.Table.Columns.Contains("CreatDepartment"))
            {
                CreatDepartment = PublicFuction.CNullToStr(dr["CreatDepartment"]);
            }
            if (dr.Table.Columns.Contains("OwnerFullName"))
            {
                this.OwnerFullName = PublicFuction.CNullToStr(dr["OwnerFullName"]);
            }
            // Looking the column up by name returns null when it is missing, so a table without
            // HandlerRead gives 0 (unread) instead of an exception.
            Extend.HandlerRead = dr.Table.Columns["HandlerRead"] == null ? 0 : PublicFuction.CNullToInt(dr["HandlerRead"]);
        }
        #endregion

        /// <summary>
        /// Copies the base item's fields one by one and then stores the given extend object itself,
        /// so changes made through either reference are seen by both. This overload also copies
        /// AgentFullName and TaskState, which the DataRow overload does not set, and it leaves
        /// CreatDepartment untouched.
        /// </summary>
        internal void Read(BPM.Client.BPMTaskListItem bPMTaskListItem, NSBPMTaskListItemExtend extend)
        {
            this.TaskID = bPMTaskListItem.TaskID;
            this.StepID = bPMTaskListItem.StepID;
            this.ProcessName = bPMTaskListItem.ProcessName;
            this.OwnerPosition = bPMTaskListItem.OwnerFullName;
            this.OwnerAccount = bPMTaskListItem.OwnerAccount;
            this.OwnerFullName = bPMTaskListItem.OwnerFullName;
            this.AgentAccount = bPMTaskListItem.AgentAccount;
            this.AgentFullName = bPMTaskListItem.AgentFullName;
            this.CreateAt = bPMTaskListItem.CreateAt;
            this.Description = bPMTaskListItem.Description;
            this.StepName = bPMTaskListItem.StepName;
            this.ReceiveAt = bPMTaskListItem.ReceiveAt;
            this.Share = bPMTaskListItem.Share;
            this.TaskState = bPMTaskListItem.TaskState;
            this.SerialNum = bPMTaskListItem.SerialNum;
            this.TimeoutFirstNotifyDate = bPMTaskListItem.TimeoutFirstNotifyDate;
            this.TimeoutDeadline = bPMTaskListItem.TimeoutDeadline;
            this.TimeoutNotifyCount = bPMTaskListItem.TimeoutNotifyCount;
            this.Extend = extend;
        }
    }

    /// <summary>
    /// Carries per-task data the base task item lacks. NSBPMUtility.GetTaskExtendInfo fills TaskID,
    /// UrgentLevel and the owner and history department names, while Read(DataRow) fills
    /// UrgentLevel and HandlerRead.
    /// </summary>
    public class NSBPMTaskListItemExtend
    {
        private int _urgentLevel;
        private string _ownterDepartmentFullName;
        private string _ownterDepartmentID;
        private string _ownterDepartmentName;
        private string _historyDepartmentFullName;
        private string _historyDepartmentID;
        private string _historyDepartmentName;
        private string _taskSource;
        private string _dealUrl;
        private string _userID;
        private string _CurrStepHandleName;
        /// <summary>
        /// TaskID
        /// </summary>
        public int TaskID { get; set; }
        /// <summary>
        /// 急办等级
        /// </summary>
        public int UrgentLevel
        {
            get
            {
                return _urgentLevel;
            }
            set
            {
                _urgentLevel = value;
            }
        }

        /// <summary>
        /// 拥有者部门全称
        /// </summary>
        public string OwnterDepartmentFullName
        {
            get
            {
                return _ownterDepartmentFullName;
            }
            set
            {
                _ownterDepartmentFullName = value;
            }
        }
        /// <summary>
        /// 委托Id
        /// </summary>
        public int RisedConsignID { get; set; }
        /// <summary>
        /// 委托人
        /// </summary>
        public string AgentAccount { get; set; }

        /// <summary>
        /// 是不是协办任务
        /// </summary>
        public bool IsInShare { get; set; }
        /// <summary>
        /// 该任务是不是移动端新增的流程
        /// </summary>
        public int IsNewMobile { get; set; }
        /// <summary>
        /// 1代表处理人已阅读 0未阅读
        /// </summary>
        public int HandlerRead { get; set; }
        /// <summary>
        /// 拥有者部门Id
        /// </summary>
        public string OwnterDepartmentID
        {
            get
            {
                return _ownterDepartmentID;
            }
            set
            {
                _ownterDepartmentID = value;
            }
        }
        /// <summary>
        /// 拥有者部门
        /// </summary>
        public string OwnterDepartmentName
        {
            get
            {
                // There is no setter; the value is recomputed from OwnterDepartmentFullName on
                // each read, and the backing field only keeps the last result.
                if (string.IsNullOrEmpty(OwnterDepartmentFullName))
                {
                    this._ownterDepartmentName = "";
                }
                else
                {
                    string splitFlag = "";
                    // '>' is checked before '--', so a name containing both is cut at the first
                    // '>'. Example: "Sales->East" is cut at index 6 to "Sales-", and the trailing
                    // '-' is then dropped, giving "Sales". "Sales--East" has no '>', so it is cut
                    // at '--', also giving "Sales".
                    if (OwnterDepartmentFullName.IndexOf(">") > -1)
                    {
                        splitFlag = ">";
                    }
                    else if (OwnterDepartmentFullName.IndexOf("--") > -1)
                    {
                        splitFlag = "--";
                    }
                    if (!string.IsNullOrEmpty(splitFlag))
                    {
                        this._ownterDepartmentName = OwnterDepartmentFullName.Substring(0, OwnterDepartmentFullName.IndexOf(splitFlag));
                        // Only one trailing '-' is removed, which covers the dash left behind by a
                        // '->' separator.
                        if (this._ownterDepartmentName.EndsWith("-"))
                        {
                            this._ownterDepartmentName = this._ownterDepartmentName.Remove(this._ownterDepartmentName.Length - 1);
                        }
                    }
                    else
                    {
                        // With no separator, the whole full name is used as the short name.
                        this._ownterDepartmentName = OwnterDepartmentFullName;
                    }
                }
                return this._ownterDepartmentName;
            }
        }

        /// <summary>
        /// 给文档查询所用。才有了UARecord取当前的部门
        /// </summary>
        public string HistoryDepartmentFullName
        {
            get
            {
                return _historyDepartmentFullName;
            }
            set
            {
                _historyDepartmentFullName = value;
            }
        }
        /// <summary>
        /// 给文档查询所用。才有了UARecord取当前的部门
        /// </summary>
        public string HistoryDepartmentID
        {
            get
            {
                return _historyDepartmentID;
            }
            set
            {
                _historyDepartmentID = value;
            }
        }
        /// <summary>
        /// 给文档查询所用。才有了UARecord取当前的部门
        /// </summary>
        public string HistoryDepartmentName
        {
            get
            {
                return _historyDepartmentName;
            }
            set
            {
                _historyDepartmentName = value;
            }
        }
        public string TaskSource
        {
            get
            {
                return _taskSource;
            }
            set
            {
                _taskSource = value;
            }
        }
        public string DealUrl
        {
            get
            {
                return _dealUrl;
            }
            set
            {
                _dealUrl = value;
            }
        }

        public string UserID
        {
            get
            {
                return _userID;
            }
            set
            {
                _userID = value;
            }
        }
        public string CurrStepHandleName
        {
            get
            {
                return _CurrStepHandleName;
            }
            set
            {
                _CurrStepHandleName = value;
            }
        }
    }
}
