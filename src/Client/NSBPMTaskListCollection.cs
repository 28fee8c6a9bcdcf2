/*
 * Builds a sortable list of task items, from either a DataTable of task rows or an existing
 * BPMTaskListCollection, attaching extension data to each item's Extend. The DataTable path opens
 * one BPM connection for the whole batch and asks it for each task's in-process steps to build a
 * comma-joined list of current handler names. The collection path instead fetches task and step
 * extension tables in two batch queries keyed by comma-joined IDs and pairs their rows by TaskID.
 * Sort then orders the filled list, and several of its orders depend on Extend values set during
 * reading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using COSystemLib.Ado;
using BPM;
using PrideNex.BPMGlobal;
using BPM.Client;

namespace PrideNex.Client
{
    public class NSBPMTaskListCollection : BPMList<NSBPMTaskListItem>, IPackableCollection
    {
        #region Fields
        /// <summary>
        /// This field is set only by the constructor, and Read(DataTable) copies it into each
        /// item's Extend.IsInShare.
        /// </summary>
        private bool _isShare;
        #endregion

        #region Property
        public bool IsShare
        {
            get { return this._isShare; }
        }
        #endregion

        #region Constructor
        public NSBPMTaskListCollection()
        {
        }

        public NSBPMTaskListCollection(bool isShare)
        {
            _isShare = isShare;
        }
        #endregion

        #region Public Method

        /// <summary>
        /// GetNewItem and InterAdd serve IPackableCollection. InterAdd casts with as, which yields
        /// null for any value that is not an NSBPMTaskListItem.
        /// </summary>
        public virtual IPackableItem GetNewItem()
        {
            return new NSBPMTaskListItem();
        }
        public void InterAdd(IPackableItem value)
        {
            this.Add(value as NSBPMTaskListItem);
        }

        /// <summary>
        /// The connection is created before the try, so the finally closes it on every path,
        /// including a null dt where Open was never called.
        /// </summary>
        public virtual void Read(DataTable dt)
        {
            BPMConnection connection = new BPMConnection();
            try
            {
                if (dt != null)
                {
                    SystemParamValue param = new SystemParamValue();
                    // Two values read through SystemParamValue feed CnnData along with
                    // SystemUsers.Account and an empty string, and the second value is converted
                    // with CNullToInt first.
                    string ip = param.getParamValue("100801", "5");
                    int dataBaseType = COSystemLib.Base.PublicFuction.CNullToInt(param.getParamValue("100801", "6"));
                    CnnData data = new CnnData(ip, SystemUsers.Account, string.Empty, dataBaseType);
                    connection.Open(data);
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        DataRow row = dt.Rows[i];
                        NSBPMTaskListItem item = new NSBPMTaskListItem();
                        item.Read(row);
                        item.Extend.IsInShare = this.IsShare;
                        // IsNewMobile is 1 only when the table has a Context column and this row's
                        // Context converts to non-empty text; otherwise it is 0.
                        item.Extend.IsNewMobile = dt.Columns.Contains("Context") && COSystemLib.Base.PublicFuction.CNullToStr(row["Context"]) != "" ? 1 : 0;
                        //当前步骤用
                        BPMStepCollection steps = BPMTask.GetInProcessSteps(connection, COSystemLib.Base.PublicFuction.CNullToInt(row["TaskID"]));
                        item.Extend.CurrStepHandleName = this.GetCurrStepHandleName(steps);
                        this.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// 从移动版使用的列表中读取，获取相关扩展数据
        /// </summary>
        /// <param name="oldList"></param>
        public void Read(BPMTaskListCollection oldList)
        {
            // This overload reads the list with isInShare set to false.
            this.Read(oldList, false);
        }

        /// <summary>
        /// 从移动版使用的列表中读取，获取相关扩展数据
        /// </summary>
        /// <param name="oldList"></param>
        public void Read(BPMTaskListCollection oldList, bool isInShare)
        {
            // A null or empty oldList adds nothing and skips both queries, which also keeps the
            // trailing-comma Remove calls below from running on an empty builder.
            if (null != oldList && oldList.Count > 0)
            {
                StringBuilder sbTask = new StringBuilder();
                for (int i = 0; i < oldList.Count; i++)
                {
                    sbTask.Append(oldList[i].TaskID).Append(",");
                }
                // Removing the last character drops the final comma, so IDs 101, 102 and 103
                // become "101,102,103".
                sbTask.Remove(sbTask.Length - 1, 1);
                StringBuilder sbStep = new StringBuilder();
                // StepIDs are joined the same way, in list order, and duplicates are kept.
                for (int i = 0; i < oldList.Count; i++)
                {
                    sbStep.Append(oldList[i].StepID).Append(",");
                }
                sbStep.Remove(sbStep.Length - 1, 1);
                DataTable dtTask = NSBPMUtility.GetTaskExtendInfoDataTable(sbTask.ToString());
                DataTable dtStep = NSBPMUtility.GetStepExtendInfoDataTable(sbStep.ToString());
                Dictionary<int, NSBPMTaskListItemExtend> dictTaskExtend = new Dictionary<int, NSBPMTaskListItemExtend>();
                if (dtTask.Rows.Count > 0)
                {
                    for (int i = 0; i < dtTask.Rows.Count; i++)
                    {
                        int taskID = COSystemLib.Base.PublicFuction.CNullToInt(dtTask.Rows[i]["TaskID"]);
                        // If a TaskID appears twice in dtTask, only its first row is kept.
                        if (!dictTaskExtend.ContainsKey(taskID))
                        {
                            NSBPMTaskListItemExtend extend = new NSBPMTaskListItemExtend();
                            extend.TaskID = taskID;
                            extend.UrgentLevel = COSystemLib.Base.PublicFuction.CNullToInt(dtTask.Rows[i]["UrgentLevel"]);
                            extend.OwnterDepartmentID = COSystemLib.Base.PublicFuction.CNullToStr(dtTask.Rows[i]["DepartmentID"]);
                            extend.OwnterDepartmentFullName = COSystemLib.Base.PublicFuction.CNullToStr(dtTask.Rows[i]["AncestorName"]);
                            extend.HistoryDepartmentFullName = COSystemLib.Base.PublicFuction.CNullToStr(dtTask.Rows[i]["HistoryAncestorName"]);
                            extend.HistoryDepartmentID = COSystemLib.Base.PublicFuction.CNullToStr(dtTask.Rows[i]["HistoryDepartmentID"]);
                            extend.HistoryDepartmentName = COSystemLib.Base.PublicFuction.CNullToStr(dtTask.Rows[i]["HistoryDepartmentName"]);
                            extend.IsInShare = isInShare;
                            extend.UserID = COSystemLib.Base.PublicFuction.CNullToStr(dtTask.Rows[i]["UserID"]);
                            // Step data is attached only when exactly one dtStep row has this
                            // TaskID. Otherwise RisedConsignID, AgentAccount and HandlerRead keep
                            // their defaults.
                            DataRow[] rowStep = dtStep.Select(" TaskID=" + taskID);
                            if (rowStep.Length == 1)
                            {
                                extend.RisedConsignID = COSystemLib.Base.PublicFuction.CNullToInt(rowStep[0]["RisedConsignID"]);
                                extend.AgentAccount = COSystemLib.Base.PublicFuction.CNullToStr(rowStep[0]["AgentAccount"]);
                                extend.HandlerRead = COSystemLib.Base.PublicFuction.CNullToInt(rowStep[0]["HandlerRead"]);
                            }
                            dictTaskExtend.Add(taskID, extend);
                        }
                    }
                }
                for (int i = 0; i < oldList.Count; i++)
                {
                    NSBPMTaskListItem item = new NSBPMTaskListItem();
                    // A task with no extension row still gets an item, but its new
                    // NSBPMTaskListItemExtend is not set from isInShare.
                    NSBPMTaskListItemExtend extend = dictTaskExtend.ContainsKey(oldList[i].TaskID) ? dictTaskExtend[oldList[i].TaskID] : new NSBPMTaskListItemExtend();
                    item.Read(oldList[i], extend);
                    this.Add(item);
                }
            }
        }

        /// <summary>
        /// 排序
        /// </summary>
        public void Sort(TaskOrderType sortType)
        {
            switch (sortType)
            {
                case TaskOrderType.CreateTimeDesc:
                    base.Sort((item1, item2) => item2.CreateAt.CompareTo(item1.CreateAt)); break;
                case TaskOrderType.ReveiceTimeDesc://降序
                    base.Sort((item1, item2) => item2.ReceiveAt.CompareTo(item1.ReceiveAt)); break;
                case TaskOrderType.UrgentLevelDesc://降序
                    // This system parameter is read on every sort. A value of 0 breaks urgency
                    // ties with the latest ReceiveAt first, and any other value puts the earliest
                    // first.
                    int IsTust = COSystemLib.Base.PublicFuction.CNullToInt(new SystemParamValue().getParamValue("10000001", "12"));
                    if (IsTust == 0)
                    {
                        base.Sort(delegate(NSBPMTaskListItem item1, NSBPMTaskListItem item2)
                        {
                            // Subtracting the levels puts the higher UrgentLevel first. For
                            // example, item1 at level 1 and item2 at level 3 give 2, so item2
                            // sorts ahead.
                            if (item2.Extend.UrgentLevel - item1.Extend.UrgentLevel != 0)
                            {
                                return item2.Extend.UrgentLevel - item1.Extend.UrgentLevel;
                            }
                            else
                            {
                                return item2.ReceiveAt.CompareTo(item1.ReceiveAt);
                            }
                        });
                    }
                    else
                    {
                        base.Sort(delegate(NSBPMTaskListItem item1, NSBPMTaskListItem item2)
                        {
                            if (item2.Extend.UrgentLevel - item1.Extend.UrgentLevel != 0)
                            {
                                return item2.Extend.UrgentLevel - item1.Extend.UrgentLevel;
                            }
                            else
                            {
                                return item1.ReceiveAt.CompareTo(item2.ReceiveAt);
                            }
                        });
                    }
                    break;

                // Despite this case's name, urgency still sorts descending first, and ascending
                // CreateAt only breaks ties.
                case TaskOrderType.CreateTimeAsc://升序
                    base.Sort(delegate(NSBPMTaskListItem item1, NSBPMTaskListItem item2)
                    {
                        if (item2.Extend.UrgentLevel - item1.Extend.UrgentLevel != 0)
                        {
                            return item2.Extend.UrgentLevel - item1.Extend.UrgentLevel;
                        }
                        else
                        {
                            return item1.CreateAt.CompareTo(item2.CreateAt);
                        }
                    });
                    break;
                case TaskOrderType.ReveiceTimeAsc:
                    base.Sort((item1, item2) => item1.ReceiveAt.CompareTo(item2.ReceiveAt)); break;
                case TaskOrderType.CurrStepHandleNumAsc://升序，按当前处理人个数
                    base.Sort(delegate(NSBPMTaskListItem item1, NSBPMTaskListItem item2)
                    {
                        if (item2.Extend.UrgentLevel - item1.Extend.UrgentLevel != 0)
                        {
                            return item2.Extend.UrgentLevel - item1.Extend.UrgentLevel;
                        }
                        else if (COSystemLib.Base.PublicFuction.CNullToStr(item1.Extend.CurrStepHandleName).Split(new char[1] { ',' }).Length - COSystemLib.Base.PublicFuction.CNullToStr(item2.Extend.CurrStepHandleName).Split(new char[1] { ',' }).Length != 0)
                        {
                            return COSystemLib.Base.PublicFuction.CNullToStr(item1.Extend.CurrStepHandleName).Split(new char[1] { ',' }).Length - COSystemLib.Base.PublicFuction.CNullToStr(item2.Extend.CurrStepHandleName).Split(new char[1] { ',' }).Length;
                        }
                        else
                        {
                            return item1.ReceiveAt.CompareTo(item2.ReceiveAt);
                        }
                    });
                    break;
            }
        }
        #endregion

        #region Private Method

        private string GetCurrStepHandleName(BPMStepCollection inProcessSteps)
        {
            string handleName = string.Empty;
            foreach (BPMProcStep step in inProcessSteps)
            {
                // Only human steps that are not finished contribute a name.
                if (step.IsHumanStep && !step.Finished)
                {
                    string stepnameText = string.IsNullOrEmpty(step.AgentDisplayName) ? string.IsNullOrEmpty(step.HandlerFullName) ? step.OwnerDisplayName : step.HandlerFullName : step.AgentDisplayName;
                    // A name is skipped when the list built so far already contains it followed by
                    // a comma.
                    if (handleName.IndexOf(stepnameText + ",") == -1)
                    {
                        handleName = handleName + (string.IsNullOrEmpty(step.AgentDisplayName) ? string.IsNullOrEmpty(step.HandlerFullName) ? step.OwnerDisplayName : step.HandlerFullName : step.AgentDisplayName) + ",";
                    }
                }
            }
            // This strips the final comma, so two handlers give "A,B", and no matching steps give
            // an empty string.
            if (handleName.Length > 0 && handleName.EndsWith(","))
            {
                handleName = handleName.Substring(0, handleName.Length - 1);
            }
            return handleName;
        }
        #endregion
    }
}
