// 替身：BPM 引擎（FlowPortal）客户端 SDK 的简单替身——流程：定义（表 BPMSysProcessNodes、BPMSysProcessTables）、
// 任务表单数据、提交表单发起任务（写 BPMInstTasks、BPMInstProcSteps 及表单的表）
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using COSystemLib.Base;
using COSystemLib.OfficeMacro;

namespace BPM.Client.TaskTrace
{
    /// <summary>
    /// 流程图的一个节点
    /// </summary>
    public class NodeItem
    {
        public string Name { get; set; }
        /// <summary>节点类型：StartNode、HumanNode、EndNode ...</summary>
        public string TypeName { get; set; }
    }

    public class NodeItemCollection : BPMList<NodeItem>
    {
    }

    /// <summary>
    /// 流程图的连线
    /// </summary>
    public class LinkItemCollection
    {
    }
}

namespace BPM.Client
{
    /// <summary>
    /// 提交结果类型
    /// </summary>
    public enum PostResultType
    {
        HasSentToOtherUsers,
        Saved
    }

    /// <summary>
    /// 提交结果
    /// </summary>
    public class PostResult
    {
        public int TaskID { get; set; }
        public PostResultType PostResultType { get; set; }
    }

    /// <summary>
    /// 流程名称
    /// </summary>
    public static class ProcessNameManager
    {
        public static BPMObjectNameCollection GetProcessNames(BPMConnection cn)
        {
            BPMObjectNameCollection names = new BPMObjectNameCollection();
            names.AddRange(cn.Query("SELECT * FROM BPMSysProcessNodes").Rows.Cast<DataRow>()
                .Select(r => PublicFuction.CNullToStr(r["ProcessName"])).Distinct());
            return names;
        }
    }

    /// <summary>
    /// 流程
    /// </summary>
    public static class BPMProcess
    {
        /// <summary>
        /// 流程（该版本，version 为 null 时不限版本）的节点，按表中顺序
        /// </summary>
        public static void GetTaskTraceInfo(BPMConnection cn, string processName, Version version, out TaskTrace.NodeItemCollection nodes, out TaskTrace.LinkItemCollection links)
        {
            nodes = new TaskTrace.NodeItemCollection();
            links = new TaskTrace.LinkItemCollection();
            foreach (DataRow row in cn.Query("SELECT * FROM BPMSysProcessNodes WHERE ProcessName=@ProcessName", "@ProcessName", processName).Rows)
            {
                if (version == null || new Version(PublicFuction.CNullToStr(row["ProcessVersion"])) == version)
                {
                    nodes.Add(new TaskTrace.NodeItem { Name = BPMConnection.Str(row, "NodeName"), TypeName = BPMConnection.Str(row, "TypeName") });
                }
            }
        }

        /// <summary>
        /// 开始节点的名称，没有时为 null
        /// </summary>
        public static string GetStartNodeName(BPMConnection cn, string processName, Version version)
        {
            TaskTrace.NodeItemCollection nodes;
            TaskTrace.LinkItemCollection links;
            GetTaskTraceInfo(cn, processName, version, out nodes, out links);
            return nodes.Where(n => n.TypeName == "StartNode").Select(n => n.Name).FirstOrDefault();
        }

        /// <summary>
        /// 任务的表单数据：流程的表（BPMSysProcessTables）中该任务（列 TaskID）的行
        /// </summary>
        public static FlowDataSet GetFormDataForRead(BPMConnection cn, int taskID)
        {
            DataTable task = cn.Query("SELECT * FROM BPMInstTasks WHERE TaskID=@TaskID", "@TaskID", taskID);
            if (task.Rows.Count == 0)
            {
                throw new BPMException("任务不存在：" + taskID);
            }
            FlowDataSet ds = new FlowDataSet();
            foreach (DataRow t in cn.Query("SELECT * FROM BPMSysProcessTables WHERE ProcessName=@ProcessName", "@ProcessName", task.Rows[0]["ProcessName"]).Rows)
            {
                FlowDataTable table = new FlowDataTable();
                table.TableName = BPMConnection.Str(t, "TableName");
                table.DataSourceName = BPMConnection.Str(t, "DataSourceName");
                table.IsRepeatableTable = BPMConnection.Bool(t, "IsRepeatableTable");
                table.AllowAddRecord = BPMConnection.Str(t, "AllowAddRecord") == "" || BPMConnection.Bool(t, "AllowAddRecord");
                DataTable dt = cn.Query("SELECT * FROM " + table.TableName + " WHERE TaskID=@TaskID", "@TaskID", taskID);
                foreach (DataRow r in dt.Rows)
                {
                    FlowDataRow row = new FlowDataRow();
                    foreach (DataColumn c in dt.Columns)
                    {
                        row[c.ColumnName] = r[c] is DBNull ? null : r[c];
                    }
                    table.Rows.Add(row);
                }
                ds.Tables.Add(table);
            }
            return ds;
        }

        /// <summary>
        /// 提交表单 XML（XForm/Header/{Method,ProcessName,Action,Comment}，XForm/FormData/表/列）发起任务：
        /// 写任务、已完成的开始步骤和表单各表的行（TaskID 为新任务号）
        /// </summary>
        public static PostResult Post(BPMConnection cn, Stream xml)
        {
            if (xml.CanSeek)
            {
                xml.Position = 0;
            }
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(xml);
            string method = Text(doc, "XForm/Header/Method");
            string processName = Text(doc, "XForm/Header/ProcessName");
            int taskID = NextID(cn, "TaskID", "BPMInstTasks");
            int stepID = NextID(cn, "StepID", "BPMInstProcSteps");
            DateTime now = DateTime.Now;
            cn.Execute("INSERT INTO BPMInstTasks(TaskID,ProcessName,OwnerAccount,CreateAt,State) VALUES(@TaskID,@ProcessName,@OwnerAccount,@CreateAt,@State)",
                "@TaskID", taskID, "@ProcessName", processName, "@OwnerAccount", cn.Account, "@CreateAt", now, "@State", "Running");
            cn.Execute("INSERT INTO BPMInstProcSteps(StepID,TaskID,ProcessName,NodeName,OwnerAccount,HandlerAccount,ReceiveAt,FinishAt,SelAction,Comments,HumanStep) VALUES(@StepID,@TaskID,@ProcessName,@NodeName,@OwnerAccount,@OwnerAccount,@ReceiveAt,@ReceiveAt,@SelAction,@Comments,1)",
                "@StepID", stepID, "@TaskID", taskID, "@ProcessName", processName, "@NodeName", GetStartNodeName(cn, processName, null), "@OwnerAccount", cn.Account,
                "@ReceiveAt", now, "@SelAction", Text(doc, "XForm/Header/Action"), "@Comments", Text(doc, "XForm/Header/Comment"));
            foreach (XmlElement table in doc.SelectNodes("XForm/FormData/*").OfType<XmlElement>().Where(e => e.FirstChild is XmlElement))
            {
                XmlElement[] columns = table.ChildNodes.OfType<XmlElement>().Where(c => c.Name != "TaskID").ToArray();
                cn.Execute("INSERT INTO " + table.Name + "(TaskID," + string.Join(",", columns.Select(c => c.Name)) + ") VALUES(@TaskID," + string.Join(",", columns.Select(c => "@" + c.Name)) + ")",
                    new object[] { "@TaskID", taskID }.Concat(columns.SelectMany(c => new object[] { "@" + c.Name, c.InnerText })).ToArray());
            }
            return new PostResult { TaskID = taskID, PostResultType = "Post".Equals(method, StringComparison.OrdinalIgnoreCase) ? PostResultType.HasSentToOtherUsers : PostResultType.Saved };
        }

        private static string Text(XmlDocument doc, string path)
        {
            XmlNode node = doc.SelectSingleNode(path);
            return node == null ? "" : node.InnerText;
        }

        /// <summary>表中最大号 + 1</summary>
        private static int NextID(BPMConnection cn, string column, string table)
        {
            return cn.Query("SELECT " + column + " FROM " + table).Rows.Cast<DataRow>().Select(r => PublicFuction.CNullToInt(r[column])).DefaultIfEmpty(0).Max() + 1;
        }
    }
}
