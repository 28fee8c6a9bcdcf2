/*
 * Completes a fixed-asset transfer once its approval workflow finishes, by copying the approved
 * transfer from the workflow's form tables into the asset tables. Both the normal finish path
 * (DoCustomBusiness) and batch approval (StepBtachApproved) read the company ID. For company 104
 * they run ChangeManageDepartment, which moves every asset listed in the detail table. For any
 * other company they run DoTransferBusiness, which moves the single asset named in the form. Each
 * business method reports failure as false with the text in msg, and its caller turns that into an
 * NSBPMException or a returned error string. Each write is one SQL batch inside an explicit
 * transaction that updates Assets_AssetsInfo and appends Assets_AssetsChange records.
 */
using System;
using System.Xml;

using COSystemLib.BPMWorkFlow;
using System.Data;

/******************************************
 * 固定资产转移转移申请流程
 *  
 ******************************************/

namespace PrideNex.Process.OA
{
    /// <summary>
    /// Workflow handler whose constructors all set processName to the same fixed title.
    /// </summary>
    public class AssetsTransfer : CustomBPMHandler
    {
        public AssetsTransfer()
        {
            this.processName = "固定资产转移申请流程";
        }

        public AssetsTransfer(int taskid)
            : base(taskid)
        {
            this.processName = "固定资产转移申请流程";
        }

        /// <summary>
        /// The processName argument goes to the base constructor, but the field is then overwritten
        /// with the fixed title, so a caller cannot change it through this overload.
        /// </summary>
        public AssetsTransfer(int taskid, string processName)
            : base(taskid, processName)
        {
            this.processName = "固定资产转移申请流程";

        }

        /// <summary>
        /// 自定义业务逻辑-将数据从BPM对应表中保存到业务表中
        /// </summary>
        /// <param name="TaskID"></param>
        /// <param name="StepID"></param>
        /// <param name="Method"></param>
        /// <param name="doc"></param>
        /// <returns></returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {     

            // Business tables change only when the workflow reports it finished with "1". Any
            // other value, including null, returns an empty string without touching data.
            if (IsFinished == "1")
            {                
                try
                {
                    bool ret = true;
                    string msg = "";
                    COSystemLib.Ado.SystemCompany syscompany = new COSystemLib.Ado.SystemCompany();
                    int companyid = syscompany.CompanyID;                    
                    // Company 104 takes the multi-asset path, which changes DepartmentID for every
                    // detail row. Every other company takes the single-asset path, which changes
                    // ManageDepartmentID and DepreciateSum.
                    if (companyid == 104)
                    {
                        ret = ChangeManageDepartment(TaskID, out msg);
    
                    }
                    else
                    {
                        ret = DoTransferBusiness(TaskID, out msg);
                    }
                    if (!ret)
                        throw new NSBPMException(msg);
                }
                catch (Exception ex)
                {
                    // Every failure, including the NSBPMException thrown just above, is rewrapped
                    // as a new NSBPMException carrying only the message.
                    throw new NSBPMException(ex.Message);
                }
            }
            // The empty string is returned both on success and when the workflow has not finished.
            // Errors leave this method only as exceptions.
            return "";
        }

        /// <summary>
        /// 转移审批流程(目录修改)
        /// </summary>
        /// <param name="TaskID"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public bool DoTransferBusiness(string TaskID, out string msg)
        {
            string sqlStr = string.Empty;
            string businessdb = string.Empty;
            string department = string.Empty;

            // The form table lives in the workflow database, so its name is prefixed in the
            // db..table form.
            businessdb = COSystemLib.BPMWorkFlow.BPMDBSetting.DBName;
            // TaskID passes through CNullToInt64 before concatenation, so the where clause
            // receives the text of a long. 变动流水 is aliased to ID and later used as the
            // Assets_AssetsInfo key.
            sqlStr = @" select 调出部门,调入部门,调入部门_ID,变动流水 as ID,当前净值 from " + businessdb + @"..BPM_固定资产转移审批流程 where TaskID=" + COSystemLib.Base.PublicFuction.CNullToInt64(TaskID) + @" 
                         ";
            // An out parameter must be assigned on every path, so the success text is set first
            // and the catch block replaces it on failure.
            msg = "操作成功";

            decimal NewValue =0;
            string msgremark = "";

            try
            {
                DataTable dt = new DataTable();

                COSystemLib.DataSource.Query(sqlStr, null, dt);
                DataRow row = null;
                // Only the first matching row is used. No row at all is an error.
                if (dt.Rows.Count > 0)
                {
                    row = dt.Rows[0];
                    department = COSystemLib.Base.PublicFuction.CNullToStr(row["调出部门"]);
                    string outdp = COSystemLib.Base.PublicFuction.CNullToStr(row["调入部门"]);
                    indepid = COSystemLib.Base.PublicFuction.CNullToStr(row["调入部门_ID"]);
                    NewValue = COSystemLib.Base.PublicFuction.CNullToDec(row["当前净值"]);
                    // department holds the 调出 (from) value and outdp holds the 调入 (to) value. The
                    // remark built from them is stored on the change record.
                    msgremark = department + " 转移到 " + outdp;

                    if (string.IsNullOrEmpty(indepid))
                        throw new Exception("调入部门不能为空!");

                    // Strips the fixed URI prefix and keeps the text before the first hyphen; for
                    // example, prefix + "42-Sales" becomes "42".
                    indepid= indepid.Replace("ObtelixOU://", "").Split('-')[0];
                    long indepidValue;
                    if (!long.TryParse(indepid, out indepidValue))
                        throw new Exception("调入部门不正确!");
                    // Writing the parsed long back as text normalises it, for example " 042"
                    // becomes "42", so only plain digits are concatenated into the update.
                    indepid = indepidValue.ToString();
                }
                else
                {
                    throw new Exception("找不到需转移的资产信息");
                }

                // The update and the history insert share one Begin/Commit Transaction batch, so
                // the asset row and its change record are applied together. DepreciateSum takes
                // the form's current net value. The change row gets subject code 6012, amount 1,
                // the current user as both dealing and acting user, and the TaskID.
                sqlStr = @"Begin Transaction 
                                update Assets_AssetsInfo set ManageDepartmentID=" + indepid + @",DepreciateSum="+NewValue+@" where ID=" + COSystemLib.Base.PublicFuction.CNullToStr(row["ID"]) + @" 
                                insert into Assets_AssetsChange(AssetsID,SubjectCode,Amount,OpDate,DealUserID,ActionDate,ActionUserID,Remark,TaskID) 
                                values(" + COSystemLib.Base.PublicFuction.CNullToStr(row["ID"]) + @",6012,1,getdate()," + COSystemLib.Ado.SystemUsers.UserID + @",getdate()," + COSystemLib.Ado.SystemUsers.UserID + @",'"+msgremark.Replace("'", "''")+@"','"+COSystemLib.Base.PublicFuction.CNullToInt64(TaskID)+@"') 
                                Commit Transaction";
                COSystemLib.Base.ReturnCode rc = COSystemLib.DataSource.Execute(sqlStr, null);
                // A negative Code means the batch failed, and its Summary becomes msg through the
                // catch.
                if (rc.Code < 0)
                    throw new Exception(rc.Summary);

            }
            catch (Exception ex)
            {
                // Every exception above, including the validation ones, ends here as a false
                // return carrying its message.
                msg = ex.Message;
                return false;
            }


            return true;
        }
        
        /// <summary>
        /// 转移审批流程(目录修改)
        /// </summary>
        /// <param name="TaskID"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public bool ChangeManageDepartment(string TaskID, out string msg)
        {
            string sqlStr = string.Empty;
            string businessdb = string.Empty;
            string department = string.Empty;
            msg = "操作成功";

            string msgremark = "";

            // Here the database name comes from a system parameter lookup, not from BPMDBSetting
            // as in DoTransferBusiness.
            businessdb = new COSystemLib.Ado.SystemParamValue().getParamValue("100801", "2");

            // Two result sets come back in one round trip: the form header, then the detail rows
            // left-joined to Assets_AssetsInfo by equipment number. Line feeds and carriage
            // returns are stripped from the number first, so a value pasted with a trailing
            // newline still matches.
            sqlStr = @" select Department,申请转入单位,申请转入单位_ID from " + businessdb + @"..BPM_固定资产转移申请流程 where TaskID=" + COSystemLib.Base.PublicFuction.CNullToInt64(TaskID) + @" 
                          select a.*,b.ID from " + businessdb + @"..BPM_固定资产转移申请流程子表 a LEFT JOIN  Assets_AssetsInfo b on replace(replace(a.设备编号,char(10),''),char(13),'')=b.AssetsID where a.TaskID=" + COSystemLib.Base.PublicFuction.CNullToInt64(TaskID) + @" 
                        "; 
            try
            {
                DataSet ds = new DataSet(); 

                COSystemLib.DataSource.Query(sqlStr, ds);
                // Rows[0] is read without a count check, so a missing header row raises an
                // exception that the catch turns into a false return.
                department = COSystemLib.Base.PublicFuction.CNullToStr(ds.Tables[0].Rows[0]["Department"]);
                string outdp = COSystemLib.Base.PublicFuction.CNullToStr(ds.Tables[0].Rows[0]["申请转入单位"]);
                string indepid = COSystemLib.Base.PublicFuction.CNullToStr(ds.Tables[0].Rows[0]["申请转入单位_ID"]);

                if (string.IsNullOrEmpty(indepid))
                    throw new Exception("转入单位不能为空!");

                // Same prefix-and-hyphen parsing as in DoTransferBusiness, applied to the 转入单位 ID.
                indepid = indepid.Replace("ObtelixOU://", "").Split('-')[0];
                long indepidValue;
                if (!long.TryParse(indepid, out indepidValue))
                    throw new Exception("转入单位不正确!");
                indepid = indepidValue.ToString();
                msgremark = "";
                sqlStr = "Begin Transaction \n";

                // One update and one insert are appended per detail row, so all assets move in a
                // single transaction. With no detail rows the batch is only Begin/Commit and
                // changes nothing.
                foreach (System.Data.DataRow dr in ds.Tables[1].Rows)
                {
                    msgremark = department + " 转移到 " + outdp;

                    // Unlike DoTransferBusiness, this updates DepartmentID, leaves the net value
                    // alone and stores no TaskID on the change record.
                    sqlStr += @"                            
                            update Assets_AssetsInfo set DepartmentID=" + indepid + @" where ID=" + COSystemLib.Base.PublicFuction.CNullToStr(dr["ID"]) + @" 
                            insert into Assets_AssetsChange(AssetsID,SubjectCode,Amount,OpDate,DealUserID,ActionDate,ActionUserID,Remark) 
                            values(" + COSystemLib.Base.PublicFuction.CNullToStr(dr["ID"]) + @",6012,1,getdate()," + COSystemLib.Ado.SystemUsers.UserID + @",getdate()," + COSystemLib.Ado.SystemUsers.UserID + @",'" + msgremark.Replace("'", "''") + @"') 
                          ";
                }

             
                sqlStr += "Commit Transaction";

                COSystemLib.Base.ReturnCode rc = COSystemLib.DataSource.Execute(sqlStr, null);
                if (rc.Code < 0)
                    throw new Exception(rc.Summary);
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                return false;
            }

            return true;
        }

        #region logger
        /// <summary>
        /// Shared by all instances. StepBtachApproved writes its trace lines to the database log
        /// through it.
        /// </summary>
        private static COSystemLib.Log.ILogger dbLog = new COSystemLib.Log.DBLogger();
        #endregion


        /// <summary>
        /// 批量审批操作
        /// </summary>
        /// <param name="isTaskFinish"></param>
        /// <param name="stepid"></param>
        /// <returns></returns>
        public override string StepBtachApproved(bool isTaskFinish, int stepid)
        {
            string errorMsg = string.Empty;
            // The format puts the timestamp ({1}) before the finish flag, TaskID and step ({0}).
            dbLog.LogMessage(String.Format("{1},>1：{0}", (isTaskFinish ? "isTaskFinish:1,TaskID:" : "isTaskFinish:0,TaskID:") + this.TaskID
                    + ",stepid:" + stepid.ToString(), DateTime.Now));
            // The step is approved first. The asset tables change only if that returns no error
            // and this is the final step.
            errorMsg = this.StepApproved(stepid);
            dbLog.LogMessage(String.Format("{1},>2：{0}", errorMsg, DateTime.Now));
            if (String.IsNullOrEmpty(errorMsg))
            {
                if (isTaskFinish)
                {
                    bool ret = true;
                    string msg = "";
                    COSystemLib.Ado.SystemCompany syscompany = new COSystemLib.Ado.SystemCompany();
                    int companyid = syscompany.CompanyID;                   
                    if (companyid == 104)
                    {
                        // Same company branch as in DoCustomBusiness, with the numeric TaskID
                        // property passed as text.
                        ret = ChangeManageDepartment(TaskID.ToString(), out msg);
                    }
                    else
                    {
                        ret = DoTransferBusiness(TaskID.ToString(), out msg);
                    }
                    // A failed transfer returns its message without calling Approved. On success,
                    // Approved() provides the result.
                    if (!ret)
                        errorMsg = msg;
                    else
                        errorMsg = this.Approved();
                }
            }
            return errorMsg;
        }


        /// <summary>
        /// 检验自定义规则是否通过。流程流转前调用
        /// </summary>
        /// <param name="Method"></param>
        /// <param name="doc"></param>
        /// <returns></returns>
        public override bool BeforeStepApproved(bool isBatchApproved, string Method, System.Xml.XmlDocument doc)
        {
            // No extra rule, so every step may proceed.
            return true;
        }

    }
}
