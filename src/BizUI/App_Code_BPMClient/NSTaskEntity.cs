/*
 * Holds one workflow task record as plain settable fields, plus read-only properties that derive
 * display values from those fields: formatted create and finish times, a state name looked up from
 * State, a per-task token built from TaskID, and a department name cut from
 * DepartmentAncestorName. It derives from NSEntityBase, and QueryHistory in
 * ThirdSystemTaskCollection wraps its result table in an NSList<NSTaskEntity>. No setter validates
 * input, so State, UrgentLevel and the URL fields hold whatever the caller or data row supplies.
 */
using System;

using System.Collections.Generic;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;

namespace PrideNex.Client
{
    /// <summary>
    /// 任务实体
    /// </summary>
    public class NSTaskEntity : COSystemLib.Base.NSEntityBase
    {
        /// <summary>
        /// 任务id
        /// </summary>
        private int _TaskID;

        /// <summary>
        /// 任务id
        /// </summary>
        public int TaskID
        {
            get { return _TaskID; }
            set { _TaskID = value; }
        }


        /// <summary>
        /// Step identifier kept next to TaskID; nothing else in this class reads it.
        /// </summary>
        private int _StepID;

        public int StepID
        {
            get { return _StepID; }
            set { _StepID = value; }
        }


        /// <summary>
        /// 流程名
        /// </summary>
        private string _ProcessName;

        /// <summary>
        /// 流程名
        /// </summary>
        public string ProcessName
        {
            get { return _ProcessName; }
            set { _ProcessName = value; }
        }


        /// <summary>
        /// 持有者
        /// </summary>
        private string _OwnerPosition;

        /// <summary>
        /// 持有者
        /// </summary>
        public string OwnerPosition
        {
            get { return _OwnerPosition; }
            set { _OwnerPosition = value; }
        }


        /// <summary>
        /// 持有人
        /// </summary>
        private string _OwnerAccount;

        /// <summary>
        /// 持有人
        /// </summary>
        public string OwnerAccount
        {
            get { return _OwnerAccount; }
            set { _OwnerAccount = value; }
        }


        /// <summary>
        /// 接收时间
        /// </summary>
        private DateTime _CreateAt;

        /// <summary>
        /// 接收时间
        /// </summary>
        public DateTime CreateAt
        {
            get { return _CreateAt; }
            set { _CreateAt = value; }
        }

        /// <summary>
        /// Formatted from CreateAt through the ToFriendlyString extension on every read and never
        /// cached, so a change to CreateAt shows up here at once; an unset CreateAt is
        /// DateTime.MinValue and is formatted like any other value.
        /// </summary>
        public string CreateAtDisplayStr
        {
            get { return CreateAt.ToFriendlyString(); }
        }

        /// <summary>
        /// 任务名
        /// </summary>
        private string _Description;

        /// <summary>
        /// 任务名
        /// </summary>
        public string Description
        {
            get { return _Description; }
            set { _Description = value; }
        }



        /// <summary>
        /// 处理时间
        /// </summary>
        private DateTime _FinishAt;

        /// <summary>
        /// 处理时间
        /// </summary>
        public DateTime FinishAt
        {
            get { return _FinishAt; }
            set { _FinishAt = value; }
        }

        /// <summary>
        /// Built the same way as CreateAtDisplayStr but from FinishAt, so it also follows any later
        /// change to FinishAt.
        /// </summary>
        public string FinishAtDisplayStr
        {
            get { return FinishAt.ToFriendlyString(); }
        }


        /// <summary>
        /// 任务状态,1表示审批(为任务最终结果),0表示未完成,2表示定稿(结果非最终,但可用于流程控制)
        /// </summary>
        private string _State;

        /// <summary>
        /// 任务状态,1表示审批(为任务最终结果),0表示未完成,2表示定稿(结果非最终,但可用于流程控制)
        /// </summary>
        public string State
        {
            // Kept as a string rather than a number, so comparisons against the codes must use
            // "0", "1" and "2".
            get { return _State; }
            set { _State = value; }
        }

        /// <summary>
        /// 代理人
        /// </summary>
        private string _AgentAccount;

        /// <summary>
        /// 代理人
        /// </summary>
        public string AgentAccount
        {
            get { return _AgentAccount; }
            set { _AgentAccount = value; }
        }


        /// <summary>
        /// 流水号
        /// </summary>
        private string _SerialNum;

        /// <summary>
        /// 流水号
        /// </summary>
        public string SerialNum
        {
            get { return _SerialNum; }
            set { _SerialNum = value; }
        }




        /// <summary>
        /// 操作员 
        /// </summary>
        private string _OptUser;

        /// <summary>
        /// 操作员 
        /// </summary>
        public string OptUser
        {
            get { return _OptUser; }
            set { _OptUser = value; }
        }

        /// <summary>
        /// 操作时间
        /// </summary>
        private DateTime _OptAt;

        /// <summary>
        /// 操作时间
        /// </summary>
        public DateTime OptAt
        {
            get { return _OptAt; }
            set { _OptAt = value; }
        }



        /// <summary>
        /// 操作说明
        /// </summary>
        private string _OptMemo;

        /// <summary>
        /// 操作说明
        /// </summary>
        public string OptMemo
        {
            get { return _OptMemo; }
            set { _OptMemo = value; }
        }


        /// <summary>
        /// 任务关联的业务数据
        /// </summary>
        private int _FormDataSetID;

        /// <summary>
        /// 任务关联的业务数据
        /// </summary>
        public int FormDataSetID
        {
            get { return _FormDataSetID; }
            set { _FormDataSetID = value; }
        }


        //任务步骤的重要性 0表示一般,1表示加急,2表示特急
        /// <summary>
        /// 任务步骤的重要性 0表示一般,1表示加急,2表示特急
        /// </summary>
        private int _UrgentLevel;

        //任务步骤的重要性 0表示一般,1表示加急,2表示特急
        /// <summary>
        /// 任务步骤的重要性 0表示一般,1表示加急,2表示特急
        /// </summary>
        public int UrgentLevel
        {
            get { return _UrgentLevel; }
            set { _UrgentLevel = value; }
        }
        /// <summary>
        /// Backing field shared by OwnerUserName and the read-only OwnerDisplayName.
        /// </summary>
        private string _OwnerUserName;
        //持有用户名

        /// <summary>
        ///持有用户名
        /// </summary>
        public string OwnerUserName
        {
            get { return _OwnerUserName; }
            set { _OwnerUserName = value; }
        }

        /// <summary>
        /// 持有用户
        /// </summary>
        public string OwnerDisplayName
        {
            get
            {
                // Returns OwnerUserName unchanged; there is no setter, so change OwnerUserName to
                // change this value.
                return this.OwnerUserName;
            }

        }

        /// <summary>
        /// 任务ID
        /// </summary>
        public int TaskId
        {
            // Read-only alias of TaskID with different casing, so both names always return the
            // same number.
            get { return TaskID; }
        }

        /// <summary>
        /// 接收时间
        /// </summary>
        public String CreateAtStr
        {
            // Uses ToDateTimeString, while FinishAtStr below uses ToDateString, so the two string
            // properties are produced by different extensions.
            get { return CreateAt.ToDateTimeString(); }
        }

        /// <summary>
        /// 提交时间
        /// </summary>
        public String FinishAtStr
        {
            get { return FinishAt.ToDateString(); }
        }

        /// <summary>
        /// 任务状态名称
        /// </summary>
        public String StateName
        {
            // Passes the raw State string to BPMUtility.GetTaskStateName on each read; nothing is
            // stored, so the name follows any later change to State.
            get { return BPMUtility.GetTaskStateName(this.State); }
        }
        #region 增加代理中人员的上级部门，用于手机端待办显示
        /// <summary>
        /// Raw ancestor path text; OwnerDepartmentName below cuts its first segment out of it.
        /// </summary>
        private string _DepartmentAncestorName;

        public string DepartmentAncestorName
        {
            get { return _DepartmentAncestorName; }
            set { _DepartmentAncestorName = value; }
        }
        private string _ownerDepartmentName;
        /// <summary>
        /// The value comes from DepartmentAncestorName on every read. For example, "Dept-&gt;Top"
        /// gives "Dept", "Sales--HQ" gives "Sales", and "Sales" with no separator is returned
        /// whole.
        /// </summary>
        public string OwnerDepartmentName
        {
            get
            {
                // A null or empty path yields "" rather than null.
                if (string.IsNullOrEmpty(DepartmentAncestorName))
                {
                    _ownerDepartmentName = "";
                }
                else
                {
                    string strsplit = "";
                    // ">" is checked first, so in "A--B>C" the cut happens at ">" and gives "A--B"
                    // even though "--" comes earlier.
                    if (DepartmentAncestorName.IndexOf(">") > -1)
                    {
                        strsplit = ">";
                    }
                    else if (DepartmentAncestorName.IndexOf("--") > -1)
                    {
                        strsplit = "--";
                    }
                    if (!string.IsNullOrEmpty(strsplit))
                    {
                        // Keeps everything before the first separator; a path that starts with the
                        // separator gives "".
                        string h = DepartmentAncestorName.Substring(0, DepartmentAncestorName.IndexOf(strsplit));
                        _ownerDepartmentName = h;
                        // Strips a single trailing dash left when a dash sits right before the
                        // separator. For example, "Dept->Top" cuts to "Dept-" and becomes "Dept";
                        // only one dash is removed.
                        if (_ownerDepartmentName.EndsWith("-"))
                        {
                            _ownerDepartmentName = _ownerDepartmentName.Remove(_ownerDepartmentName.Length - 1); //去掉最后一个字符
                        }
                    }
                    else
                    {
                        // With neither separator present, the whole ancestor path becomes the
                        // department name.
                        _ownerDepartmentName = DepartmentAncestorName;
                    }
                }
                // The field is rewritten before it is returned, so a value stored through the
                // setter is replaced on the next read.
                return _ownerDepartmentName;
            }
            set
            {
                // Stored only until the getter next runs and recomputes the field from
                // DepartmentAncestorName.
                _ownerDepartmentName = value;
            }
        }
        public string Token
        { 
            // Generated on every read from the TaskID text by SecurityHelper.GenToken; an unset
            // TaskID still gives a token, built from "0".
            get { return  XFormDesigner.Framework.SecurityHelper.GenToken(this.TaskID.ToString()); }
           
        }
        #endregion
        /// <summary>
        /// 任务来源
        /// </summary>
        private String _TaskSource;

        /// <summary>
        ///  待办来源
        /// </summary>
        public String TaskSource
        {
            get { return _TaskSource; }
            set { _TaskSource = value; }
        }

        /// <summary>
        /// 待办处理地址
        /// </summary>
        private String _DealUrl;

        /// <summary>
        /// 待办处理地址
        /// </summary>
        public String DealUrl
        {
            get { return _DealUrl; }
            set { _DealUrl = value; }
        }

        
        /// <summary>
        /// 手机待办处理地址
        /// </summary>
        private String _MobileDealUrl;
        /// <summary>
        /// 手机待办处理地址
        /// </summary>
        public String MobileDealUrl
        {
            // Set on its own; this class never falls back between MobileDealUrl and DealUrl.
            get { return _MobileDealUrl; }
            set { _MobileDealUrl = value; }
        }
        #region 增加当前步骤与步骤汇编信息
        private string  _CurStep;

        public string CurStep
        {
            get { return _CurStep; }
            set { _CurStep = value; }
        }

        private string _Context;

        public string Context
        {
            get { return _Context; }
            set { _Context = value; }
        }

        #endregion
    }
}
