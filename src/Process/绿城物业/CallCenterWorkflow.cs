/*
 * Drives a complaint-handling task's CRM record and its text-message reminders. For steps other
 * than the form-filling and submit steps, DoCustomBusiness sends reminders through
 * GetDataAndSendMsg when isSaved is "0". While the task runs, it stores the task ID on the CRM
 * record named by RecordID and marks that record Processing, and on completion marks it Complete.
 * RecedeBack sends reminders when a step is sent back, and TaskDelete resets the record to Created
 * and clears its task link. Whether reminders go out, and their text, come from one system
 * parameter.
 */
using System;
using System.Text;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;
using System.Xml;
using COSystemLib;
using System.Data;
using COSystemLib.Ado;
using ServiceLib.CallCenter;
using Obtelix.Interface;
using System.Collections;

namespace PrideNex.Process.绿城物业
{
    public class CallCenterWorkflow : CustomBPMHandler
    {
        public CallCenterWorkflow() { this.processName = "投诉处理流程"; }
        public CallCenterWorkflow(int taskid) : base(taskid) { this.processName = "投诉处理流程"; }
        /// <summary>
        /// This constructor keeps the process name the base sets.
        /// </summary>
        public CallCenterWorkflow(int taskid, string processName) : base(taskid, processName) { }


        /// <summary>
        /// Passes an empty TaskID so GetDataAndSendMsg looks it up from the step ID; this override
        /// always returns an empty string.
        /// </summary>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            GetDataAndSendMsg("",fromStepID.ToString());

            return "";
        }


        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            //自定义业务处理,对于特殊逻辑的流程节点可以写在此处,同时也可以作为事件处理程序
            XmlNode history = doc.SelectSingleNode("XForm/Header/StepName");
            // Reminders go out only when the current step name is none of the six listed fill-in
            // or submit names and isSaved is "0".
            if(history.InnerText != "填写投诉单" && history.InnerText != "填写表扬单" && history.InnerText != "填写意见单" && history.InnerText != "填写其他单" && history.InnerText != "填写园区服务单" && history.InnerText != "送审" )
                if (isSaved == "0")
                {
                    GetDataAndSendMsg(TaskID,StepID);
                }

            XmlNode idNode = doc.SelectSingleNode("XForm/FormData/BPM_投诉处理单/RecordID");

            // On each unfinished action of a real task (not empty, not "-1") that has a RecordID,
            // the record is first linked to the task, then set to Processing; the first failing
            // step returns its Message and the second is skipped.
            if (IsFinished.Equals("0") && idNode != null && !idNode.InnerText.Equals("")&&!TaskID.Equals("")&&!TaskID.Equals("-1"))
            {//保存
                // Convert.ToInt32 throws on a non-numeric RecordID, and nothing here catches it.
                int id = Convert.ToInt32(idNode.InnerText);

                var res = UpdateRecordInfo(id, Convert.ToInt32(TaskID));//保存引用的报修taskID

                if (res.Code != 100)
                {
                    return res.Message;
                }

                var recRet = UpdateRecord(id, (int)RecordStatus.Processing);

                if (recRet.Code != 100)
                {
                    return recRet.Message;
                }
            }

            // On completion only the record ID is checked, not the task ID.
            if (IsFinished.Equals("1") && idNode != null && !idNode.InnerText.Equals(""))
            {//流程结束
                int id = Convert.ToInt32(idNode.InnerText);

                var recRet = UpdateRecord(id, (int)RecordStatus.Complete);

                if (recRet.Code != 100)
                {
                    return recRet.Message;
                }
            }

            return "";
        }

        /// <summary>
        /// Saves only the Status key through Record.Save for the record with this ID.
        /// </summary>
        private ReturnCode UpdateRecord(int id,int Status)
        {
            Hashtable parameters = new Hashtable();
            parameters.Add("Status", Status);
            return new Record().Save(parameters, id);
        }

        /// <summary>
        /// Writes the task ID to CRM_Record with direct SQL rather than through Record.Save.
        /// </summary>
        private ReturnCode UpdateRecordInfo(int id, int taskId)
        {
            var sql = "update CRM_Record set TaskID=@TaskID where ID=@RecordID";
            var p = new ParameterList();
            p.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, taskId);
            p.addParameter("@RecordID", System.Data.SqlDbType.BigInt, 0, id);

            return DataSource.Execute(sql, p);
        }

        public override string TaskDelete(bool fromBPM)
        {
            DataTable dtRecord = new DataTable();
            ReturnCode ret = new ReturnCode();
            // Exceptions become Code -999 with the message passed through GetReplacedMessage; any
            // Code other than 100 returns Summary.
            try
            {
                DataSource.Query(@"select * from CRM_Record where TaskID='" + base.TaskID + @"'", null, dtRecord);
                long RecordID = 0;
                // Only the first matching record is reset; with no match RecordID stays 0 and Save
                // is still called with 0.
                if (dtRecord.Rows.Count > 0)
                {
                    RecordID = PublicFuction.CNullToInt64(dtRecord.Rows[0]["id"]);
                }
                Hashtable parameters = new Hashtable();
                parameters.Add("Status", (int)RecordStatus.Created);
                // Status goes back to Created and TaskID is set to null.
                parameters.Add("TaskID", null);
                ret = new Record().Save(parameters,RecordID);
            }
            catch (Exception ex) { ret.Summary = new PublicFrame().GetReplacedMessage(ex.Message); ret.Code = -999; }
            if (ret.Code == 100)
                return "";
            else
                return ret.Summary;
        }

        private void GetDataAndSendMsg(string TaskID, string StepID)
        {
            DataTable dt = new DataTable();
            DataTable dtHouse = new DataTable();
            DataTable dtCrmHouseInfo = new DataTable();

            string sql = "";
            sql += @" IF (@TaskID='') SELECT @TaskID=TaskID FROM " + BPMDBSetting.DBName + @"..BPMInstProcSteps where StepID=@StepID     select a.*,b.UserID,b.MobilePhone,u2.UserID UserID2,u2.MobilePhone MobilePhone2,case when a.precinctID=0 then '其他'else c.HouseName end as HouseName
      from " + BPMDBSetting.DBName + @"..BPM_投诉处理单 a
      inner join (select * from " + BPMDBSetting.DBName + @"..BPMInstProcSteps where TaskID = @TaskID and StepID > @StepID) aNew on a.TaskID = aNew.TaskID
      left join System_Users b on a.主责部门全称 = b.Account and exists(select 1 from " + BPMDBSetting.DBName + @"..BPMInstProcSteps where TaskID = @TaskID and StepID > @StepID and NodeName = '物业服务中心客服专员处理' )
      left join System_Users u2 on a.处理方案初审人帐号 = u2.Account and exists(select 1 from " + BPMDBSetting.DBName + @"..BPMInstProcSteps where TaskID = @TaskID and StepID > @StepID and NodeName = '质量主管处理' )
      left join CRM_HouseInfo c on a.precinctID=c.ID
      where  a.TaskID = @TaskID  
     and (aNew.NodeName = '质量主管处理' or aNew.NodeName='物业服务中心客服专员处理')  
";
            ParameterList paramList = new ParameterList();
            // Both IDs are bound as varchar(100), so the SQL's empty-string test compares text.
            paramList.addParameter("@TaskID", SqlDbType.VarChar, 100, TaskID);
            paramList.addParameter("@StepID", SqlDbType.VarChar, 100, StepID);
            DataSource.Query(sql, paramList, dt);
            // Only the first row is used, even when several later steps match.
            if (dt.Rows.Count > 0)
            {
                SystemParamValue spValue = new SystemParamValue();
                // A parameter value of "0" turns reminders off; any other value is used as the
                // message template.
                if (spValue.getParamValue("60302001", "1") != "0")
                {
                    SystemSendMobile sendMobile = new SystemSendMobile();
                    string sProjectName = dt.Rows[0]["HouseName"].ToString();
                    // Cuts the house name to at most 20 bytes in the default encoding by adding
                    // characters one at a time and dropping the one that passes 20. E.g. at two
                    // bytes per character, a 12-character name (24 bytes) stops at 10 characters,
                    // exactly 20 bytes.
                    if (System.Text.Encoding.Default.GetByteCount(sProjectName) > 20)
                    {
                        string sProjectName1 = "";
                        int num = 1;
                        while (System.Text.Encoding.Default.GetByteCount(sProjectName1) < 20)
                        {
                            sProjectName1 = sProjectName.Substring(0, num);
                            if (System.Text.Encoding.Default.GetByteCount(sProjectName1) > 20)
                            {
                                sProjectName1 = sProjectName.Substring(0, num - 1);
                                break;
                            }
                            num++;
                        }
                        sProjectName = sProjectName1;

                    }
                    // A phone shorter than 11 characters gets no message; a longer one is cut to
                    // its first 11.
                    if (dt.Rows[0]["MobilePhone"].ToString().Length < 11)
                    {
                    }
                    else
                    {
                        //项目经理手机号，长度可能修改
                        string MobilePhone = dt.Rows[0]["MobilePhone"].ToString().Substring(0, 11);
                        try
                        {
                            // long.Parse acts as a digit check: a non-numeric number throws, and
                            // the empty catch skips this message without stopping the second one.
                            long ttt = long.Parse(MobilePhone);
                            //项目经理短信提醒：
                            string sMsg = spValue.getParamValue("60302001", "1").Replace("(ServicesID)", dt.Rows[0]["ServicesID"].ToString()).Replace("(PrecinctName)", sProjectName);
                            // The number and the filled template are passed to PrepareToSend, with
                            // the last two arguments empty. The template's (ServicesID) and
                            // (PrecinctName) are replaced by the row's ServicesID and the
                            // shortened house name.
                            sendMobile.PrepareToSend(MobilePhone, sMsg,"","");
                        }
                        catch (Exception ex)
                        {
                        }
                    }

                    // The second phone goes through the same checks and receives the same message
                    // text.
                    if (dt.Rows[0]["MobilePhone2"].ToString().Length < 11)
                    {
                    }
                    else
                    {
                        //主管手机号，长度可能修改
                        string MobilePhone = dt.Rows[0]["MobilePhone2"].ToString().Substring(0, 11);
                        try
                        {
                            long ttt = long.Parse(MobilePhone);
                            //主管短信提醒：
                            string sMsg = spValue.getParamValue("60302001", "1").Replace("(ServicesID)", dt.Rows[0]["ServicesID"].ToString()).Replace("(PrecinctName)", sProjectName);
                            sendMobile.PrepareToSend(MobilePhone, sMsg,"","");
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }
            }

        }



    }
}
