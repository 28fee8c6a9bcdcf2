/*
 * Handles the fixed-asset purchase approval workflow. While a form is submitted with an empty
 * StepID, it checks the asset number in the form XML. When the task finishes, it writes one
 * Assets_AssetsInfo row for each purchased unit. DoCustomBusiness drives both stages: it calls
 * IsAssetsIdExist, IsUpper and IsNum to validate, and AssetAdd to insert. AssetAdd reads every
 * detail row of the task, then either keeps the entered number or asks the Asset_GetAssetsID
 * procedure for a numbering plan, and sends all rows as one multi-row insert batch whose
 * parameters come from AddRowParameters. AddLog records start and end entries around the work.
 */
using System;
using System.Collections.Generic;

using COSystemLib;
using COSystemLib.BPMWorkFlow;
using System.Xml;
using System.Data.SqlClient;
using System.Data;
using System.Data.OleDb;
using COSystemLib.Base;
using COSystemLib.Ado;

namespace PrideNex.Process.OA
{
    public class AssetsApplyAdd : CustomBPMHandler
    {
        public AssetsApplyAdd()
        {
            // Every constructor ends by assigning this fixed process name.
            this.processName = "固定资产审批单";
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="taskid">任务单ID</param>
        public AssetsApplyAdd(int taskid)
            : base(taskid)
        {
            this.processName = "固定资产审批单";
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="taskid">任务单ID</param>
        /// <param name="processName">当前流程名称</param>
        public AssetsApplyAdd(int taskid, string processName)
            : base(taskid, processName)
        {
            // This runs after base(taskid, processName), so the processName argument is replaced
            // by the fixed name.
            this.processName = "固定资产审批单";
        }
        /// <param name="TaskID">任务ID</param>
        /// <param name="StepID">步骤ID</param>
        /// <param name="Method">是否审批</param>
        /// <param name="IsFinished">是否结束</param>
        /// <param name="doc">XML的数据:XmlDocument类型</param>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            // The start entry is written before any check, so a failed validation leaves this
            // entry without a matching end entry.
            AddLog(string.Format("资产批量申购流程业务执行开始:TaskID={0};IsFinished={1}", TaskID, IsFinished));

            // The format and duplicate checks run only when StepID is empty and TaskID is not
            // "-1". Calls that carry a step ID go straight to the IsFinished test.
            if (StepID == "" && TaskID != "-1")
            {
                XmlNode formData = doc.SelectSingleNode("XForm/FormData/BPM_固定资产审批流程子表");

                // A missing sub-table node aborts with an exception. A sub-table that has no 编号
                // node passes without any check.
                if (formData != null)
                {
                    // SelectSingleNode returns the first matching node, so when there are several
                    // detail rows only the first number is checked here.
                    XmlNode node = doc.SelectSingleNode("XForm/FormData/BPM_固定资产审批流程子表/编号");
                    if (node != null)
                    {
                        string assetsId = node.InnerText;
                        //检测资产编号是否已存在
                        if (IsAssetsIdExist(assetsId) == true)
                        {
                            throw new NSBPMException("资产编号已存在");
                        }

                        // The format rules apply only when the current company ID is 144. Other
                        // companies accept any number that IsAssetsIdExist does not reject.
                        int companyId = new COSystemLib.Ado.SystemCompany().CompanyID;
                        #region 检验资产编号格式
                        //只有约定的公司有格式要求
                        if (companyId == 144)
                        {
                            //资产编号规定：GD-个人-部门-年月日-序号---;//GD-020203-130101-00-00001
                            if (assetsId.Length != 21)
                            {
                                throw new NSBPMException("请检查资产编号是否正确(格式为：GD(或者DZ)-XXXX-XXXX-XX-00001)？如不清楚编号规则请与上级部门联系！");
                            }
                            //检测资产编号的格式.
                            //GD-个人-部门-年月日-序号---;//GD-020203-130101-00-00001
                            string splitChar1 = assetsId.Substring(0, 3);//GD-
                            // The five pieces overlap on their dashes: characters 0-2, 2-7, 7-12,
                            // 12-15 and 16-20. For GD-ABCD-EFGH-IJ-00001 they are "GD-", "-ABCD-",
                            // "-EFGH-", "-IJ-" and "00001", and all of them pass. The length test
                            // of 21 keeps every Substring call in range.
                            string splitChar2 = assetsId.Substring(2, 6);//-020203-
                            string splitChar3 = assetsId.Substring(7, 6);//-130101-
                            string splitChar4 = assetsId.Substring(12, 4);//-00-
                            string splitChar5 = assetsId.Substring(16, 5);//00001

                            // Only the prefixes GD- and DZ- are accepted.
                            if (splitChar1 != "GD-" && splitChar1 != "DZ-")
                            {
                                throw new NSBPMException("请检查资产编号是否正确？如不清楚编号规则请与上级部门联系！");
                            }
                            // Each middle piece must be a dash, then uppercase letters only, then
                            // a dash, and the last piece must be all numeric. A lowercase letter
                            // or a digit inside a middle piece fails IsUpper.
                            if (IsUpper(splitChar2) == false
                                || IsUpper(splitChar3) == false
                                || IsUpper(splitChar4) == false
                                || IsNum(splitChar5) == false)
                            {
                                throw new NSBPMException("请检查资产编号是否正确(格式为：GD(或者DZ)-XXXX-XXXX-XX-00001)？如不清楚编号规则请与上级部门联系！");
                            }
                        }
                        #endregion
                    }
                }
                else
                {
                    throw new NSBPMException("流程xml数据为空！");
                }
            }
            // Only the finishing call inserts assets; every other call just writes the two log
            // entries.
            if (IsFinished == "1")
            {
                try
                {
                    bool SF = true;
                    string msg = "";
                    AddLog(string.Format("资产批量申购流程业务执行:TaskID={0}", TaskID));
                    //入资产信息表
                    SF = AssetAdd(TaskID, out msg);
                    if (!SF)
                    {
                        throw new NSBPMException(msg);
                    }
                }
                catch (Exception e)
                {
                    // Any failure, including the NSBPMException thrown just above, is rethrown as
                    // a new NSBPMException that carries only the message.
                    throw new NSBPMException(e.Message);
                }
            }
            AddLog(string.Format("资产批量申购流程业务执行结束:TaskID={0}", TaskID));
            // An empty string is returned on every path that does not throw.
            return "";
        }
        //判断是否全数字
        private static bool IsNum(string text)
        {
            // An empty string returns true. Char.IsNumber also accepts non-ASCII Unicode numeric
            // characters, not only 0-9.
            for (int i = 0; i < text.Length; i++)
            {
                if (!Char.IsNumber(text, i))
                {
                    return false;
                }
            }
            return true;
        }
        //判断是否是首尾都为-的英文大写字母
        private static bool IsUpper(string text)
        {
            // The text must begin and end with a dash. A lone "-" passes both tests and, having no
            // inner characters, returns true.
            if (!text.StartsWith("-") || !text.EndsWith("-"))
            {
                return false;
            }
            else 
            {

                // Only the characters between the two dashes are checked. Char.IsUpper is
                // Unicode-aware, so uppercase letters from other scripts also pass.
                for (int i = 1; i < text.Length - 1; i++)
                {
                    if (!Char.IsUpper(text, i))
                    {
                        return false;
                    }
                }
                return true;
            }
        }
        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            // There is no pre-approval check here; approval always proceeds from this handler.
            return true;
        }

        /// <summary>
        ///  入资产信息表
        /// </summary>
        /// <param name="TaskID"></param>
        /// <param name="msg"></param>
        public bool AssetAdd(string TaskID, out string msg)
        {
            msg = "执行成功!";
            string sql = "select a.*,t.OwnerAccount,t.CreateAt," +
                "u.UserID,u2.UserID DealUserID,u.DepartmentID MangeUserDepartmentID," +
                "Replace(Substring(b.DepartmentFullName,0,charindex('-',b.DepartmentFullName)),'ObtelixOU://','') AS DepartmentID," +
                "b.资产来源,b.请示内容,b.备注,b.申购时间,b.通过时间,b.入账时间,b.Number as NumRemark from " + BPMDBSetting.DBName + "..BPM_固定资产审批流程子表 a with (nolock) \n";
            sql += " left join " + BPMDBSetting.DBName + "..BPMInstTasks t with (nolock) on a.TaskID=t.TaskID \n";
            sql += " left join " + BPMDBSetting.DBName + "..BPM_固定资产审批流程 b with (nolock) on b.TaskID=a.TaskID \n";
            sql += " left join System_Users u with (nolock) on t.OwnerAccount=u.Account \n";
            sql += " left join System_Users u2 with (nolock) on a.领用人账号=u2.Account \n";
            sql += " where a.TaskID=@TaskID";
            ParameterList queryParam = new ParameterList();
            queryParam.addParameter("@TaskID", SqlDbType.BigInt, 50, TaskID);
            DataTable dt = new DataTable();
            DataSource.Query(sql, queryParam, dt);

            // When the task has no detail rows, nothing is written and the method still reports
            // success.
            if (dt.Rows.Count > 0)
            {
                try
                {
                    // Each key has the form type:catalog:company and maps to the next free
                    // sequence number. Later detail rows that share a key therefore continue the
                    // numbering within this call instead of restarting at the procedure's start
                    // value.
                    Dictionary<string, int> autoNums = new Dictionary<string, int>();//自动编码List【类型+分类 , 编号】

                    string sqlFrom = string.Empty;
                    // All inserts go into one batch wrapped in Begin/Commit Transaction, run by a
                    // single Execute after the loop.
                    sqlFrom = "Begin Transaction \n";
                    //入资产信息表
                    sqlFrom += @"insert into Assets_AssetsInfo(AssetsID,AssetsName,CatalogID,Spec,Amouts,OrgValue,NetSum,BuyDate,OpDate,FinanceDate,DealUserID,ManagerUserID,
                                ManageDepartmentID, Status ,Remark,TypeID,Brand,Attribute,Source,BuyAccount,ApplyMonth,RemainRate,ManageCompanyId,Depreciate,DepartmentID
                                ) values ";
                    // Holds the parameters for every row. Names are made unique per detail row by
                    // the @rN_ prefix and per unit by the numeric suffix on AssetsID.
                    ParameterList insertParam = new ParameterList();
                    int rowIndex = 0;

                    string assetsId;//资产编号
                    string assetsName;//资产名称
                    string portraitId;//资产画像ID
                    string specClass;//规格型号
                    string OwnerUser;//OwnerUser
                    string departmentID;//departmentID
                    string depreciate;//是否折旧 1：折旧，0，不折旧
                    string companyID;//公司ID
                    string subCompanyID;//部门
                    string typeID;//属性
                    string propty;//属性
                    string brand;//品牌
                    string remark;//备注
                    string assetSource;//资产来源
                    string netDate;//申购时间
                    string passDate;//审批通过时间
                    string entryDate;//入账时间
                    string reason;//审批备注
                    string period;//预计使用月份
                    string rateRemain;//净残值率
                    int amount;//数量
                    decimal OrgValue;//单价
                    string numRemark;
                    int CompanyID;
                    string departmentFullName;

                    foreach (DataRow dr in dt.Rows)
                    {
                        // Both values are reset for each row. depreciate is written into the
                        // Status position of the insert, and departmentFullName into the final
                        // DepartmentID position.
                        depreciate = "0";
                        departmentFullName = "-1";
                        ////资固定产购买数量
                        amount = PublicFuction.CNullToInt(dr["购买数量"]);
                        // A missing, zero or negative quantity counts as one unit. Each unit
                        // becomes its own row with Amouts fixed to 1.
                        amount = amount > 0 ? amount : 1;
                        //OrgValue单价
                        OrgValue = PublicFuction.CNullToDec(dr["单价"]);
                        //资产编号
                        assetsId = PublicFuction.CNullToStr(dr["编号"]);
                        // Company 2 reads the asset name from 资产名称; every other company reads it
                        // from 品名.
                        CompanyID = new COSystemLib.Ado.SystemCompany().CompanyID;
                        if (CompanyID == 2)
                        {
                            //资产名称
                            assetsName = PublicFuction.CNullToStr(dr["资产名称"]);
                        }
                        else
                        {
                            //资产名称
                            assetsName = PublicFuction.CNullToStr(dr["品名"]);
                        }
                        //资产分类
                        portraitId = PublicFuction.CNullToStr(dr["分类"]);
                        //规格型号
                        specClass = PublicFuction.CNullToStr(dr["规格型号"]);
                        ////组织部门
                        OwnerUser = PublicFuction.CNullToStr(dr["UserID"]);
                        ////使用部门
                        departmentID = PublicFuction.CNullToStr(dr["DepartmentID"]);

                        companyID = PublicFuction.CNullToStr(dr["管理公司"]);
                        // This 管理公司名称 text becomes ManageCompanyId in the auto-numbering branch,
                        // after the parsing below.
                        subCompanyID = PublicFuction.CNullToStr(dr["管理公司名称"]);
                        //属性
                        typeID = PublicFuction.CNullToStr(dr["TypeID"]);
                        //属性
                        propty = PublicFuction.CNullToStr(dr["属性"]);

                        //品牌
                        brand = PublicFuction.CNullToStr(dr["品牌"]);
                        //备注
                        remark = PublicFuction.CNullToStr(dr["备注"]);
                        //资产来源
                        assetSource = PublicFuction.CNullToStr(dr["资产来源"]);
                        //申购时间
                        netDate = PublicFuction.CNullToStr(dr["申购时间"]);
                        //审批通过时间
                        passDate = PublicFuction.CNullToStr(dr["通过时间"]);
                        //入账时间
                        entryDate = PublicFuction.CNullToStr(dr["入账时间"]);
                        //请示内容
                        reason = PublicFuction.CNullToStr(dr["请示内容"]);
                        //预计使用期限
                        period = string.IsNullOrEmpty(PublicFuction.CNullToStr(dr["预计使用期间数"])) ? "0" : PublicFuction.CNullToStr(dr["预计使用期间数"]);
                        //净残值率
                        rateRemain = string.IsNullOrEmpty(PublicFuction.CNullToStr(dr["净残值率"])) ? "0" : PublicFuction.CNullToStr(dr["净残值率"]);
                        numRemark = PublicFuction.CNullToStr(dr["NumRemark"]);
                        int CompanyIDNew = new SystemCompany().CompanyID;
                        // For company 144, the main form's Number field is appended directly onto
                        // the remark with no separator.
                        if (CompanyIDNew == 144)
                        {
                            remark = remark + numRemark;
                        }
                        // When system parameter 30502020/82 is 1, the last insert column gets the
                        // task owner's department ID from the join; otherwise it stays -1. The
                        // value is placed into the SQL text inside quotes rather than passed as a
                        // parameter.
                        if (PublicFuction.CNullToInt(new COSystemLib.Ado.SystemParamValue().getParamValue("30502020", "82")) == 1)
                        {
                            departmentFullName = PublicFuction.CNullToInt64(dr["MangeUserDepartmentID"]).ToString();
                        }

                        // Produces one prefix per detail row, e.g. @r0_, @r1_. rowIndex advances
                        // on both branches, so prefixes never collide.
                        string prefix = "@r" + rowIndex.ToString() + "_";
                        rowIndex++;

                        // An empty number means numbers are generated from the coding plan;
                        // otherwise the entered number is used.
                        if (assetsId == null || assetsId == "")
                        {
                            //编码取管理公司                    
                            if (subCompanyID != "")
                            {
                                subCompanyID = subCompanyID.Substring(subCompanyID.IndexOf("//") + 2);
                                subCompanyID = subCompanyID.Split('-')[0];
                            }
                            // In this branch the recipient's user ID, not the task owner's, fills
                            // DealUserID and ManagerUserID.
                            OwnerUser = PublicFuction.CNullToStr(dr["DealUserID"]);

                            ParameterList param = new ParameterList();
                            param.addParameter("@TypeID", SqlDbType.Int, 8, typeID);
                            param.addParameter("@CatalogID", SqlDbType.Int, 8, portraitId);
                            param.addParameter("@CompanyID", SqlDbType.BigInt, 18, subCompanyID);

                            DataTable dtCode = new DataTable();
                            // The procedure's first cell must read prefix,start,suffix. Anything
                            // that does not split into exactly three parts aborts the whole call.
                            DataSource.RunProc("Asset_GetAssetsID", param, dtCode);
                            if (dtCode == null || dtCode.Rows.Count == 0 || dtCode.Rows[0][0].ToString().Split(',').Length != 3)
                                throw new Exception("资产编号生成失败，请检查编码规则设置！");

                            if (dtCode != null && dtCode.Rows.Count > 0)
                            {
                                if (dtCode.Rows[0][0].ToString().Split(',').Length == 3)
                                {
                                    String PlanStrStart = (dtCode.Rows[0][0].ToString().Split(','))[0];//编码前后缀
                                    String PlanStrEnd = (dtCode.Rows[0][0].ToString().Split(','))[2];
                                    // int.Parse throws on a non-numeric middle part. The outer
                                    // catch turns that into a false result carrying the message.
                                    int PlanNumStart = int.Parse((dtCode.Rows[0][0].ToString().Split(','))[1]);

                                    // Example with the plan GD,5,X: a first row with amount 3
                                    // stores 8 and gets GD0005X, GD0006X and GD0007X. A second row
                                    // with the same key and amount 2 starts from the stored 8,
                                    // gets GD0008X and GD0009X, and stores 10.
                                    if (autoNums.ContainsKey(typeID + ":" + portraitId + ":" + subCompanyID))
                                    {
                                        PlanNumStart = autoNums[typeID + ":" + portraitId + ":" + subCompanyID];
                                        autoNums[typeID + ":" + portraitId + ":" + subCompanyID] = PlanNumStart + amount;
                                    }
                                    else
                                    {
                                        autoNums.Add(typeID + ":" + portraitId + ":" + subCompanyID, PlanNumStart + amount);
                                    }
                                    AddRowParameters(insertParam, prefix, assetsName, portraitId, specClass, OrgValue, netDate, passDate, entryDate,
                                        OwnerUser, departmentID, remark, typeID, brand, propty, assetSource, reason, period, rateRemain);
                                    // Only this branch passes the parsed company as
                                    // ManageCompanyId; the entered-number branch writes a literal
                                    // 0 instead.
                                    insertParam.addParameter(prefix + "ManageCompanyId", SqlDbType.NVarChar, 4000, subCompanyID);
                                    for (int i = 0; i < amount; i++)
                                    {
                                        // {0:d4} pads to at least four digits, so 5 becomes 0005
                                        // while 12345 stays 12345.
                                        assetsId = PlanStrStart + string.Format("{0:d4}", PlanNumStart + i) + PlanStrEnd;//￼新增资产编号
                                        insertParam.addParameter(prefix + "AssetsID" + i.ToString(), SqlDbType.NVarChar, 4000, assetsId);
                                        // Values map by position onto the 25 listed columns. The
                                        // unit price fills both OrgValue and NetSum, and the user
                                        // ID fills both DealUserID and ManagerUserID. depreciate
                                        // fills Status, the literal 1 fills Depreciate, and
                                        // departmentFullName fills DepartmentID. Each tuple ends
                                        // with a comma that is trimmed after the loop.
                                        sqlFrom += " \n (" + prefix + "AssetsID" + i.ToString() + ","
                                          + prefix + "AssetsName,"
                                          + prefix + "CatalogID,"
                                          + prefix + "Spec,"
                                          + "1,"
                                          + prefix + "OrgValue,"
                                          + prefix + "OrgValue,"
                                          + prefix + "BuyDate,"
                                          + prefix + "OpDate,"
                                          + prefix + "FinanceDate,"
                                          + prefix + "UserID,"
                                          + prefix + "UserID,"
                                          + prefix + "DepartmentID,"
                                          + depreciate + ","
                                          + prefix + "Remark,"
                                          + prefix + "TypeID,"
                                          + prefix + "Brand,"
                                          + prefix + "Attribute,"
                                          + prefix + "Source,"
                                          + prefix + "BuyAccount,"
                                          + prefix + "ApplyMonth,"
                                          + prefix + "RemainRate,"
                                          + prefix + "ManageCompanyId,1,'" + departmentFullName + "'),";
                                    }
                                }
                            }
                        }
                        else
                        {
                            AddRowParameters(insertParam, prefix, assetsName, portraitId, specClass, OrgValue, netDate, passDate, entryDate,
                                OwnerUser, departmentID, remark, typeID, brand, propty, assetSource, reason, period, rateRemain);
                            for (int i = 0; i < amount; i++)//多入几行
                            {
                                string assetsIdNew = assetsId;
                                // The first unit keeps the entered number and later units get -1,
                                // -2 and so on, so amount 3 on A001 yields A001, A001-1 and
                                // A001-2. These derived numbers are not passed through
                                // IsAssetsIdExist.
                                if (i > 0) assetsIdNew = assetsId + "-" + i.ToString();//重复，后面加-序号
                                insertParam.addParameter(prefix + "AssetsID" + i.ToString(), SqlDbType.NVarChar, 4000, assetsIdNew);
                                sqlFrom += " \n (" + prefix + "AssetsID" + i.ToString() + ","
                                        + prefix + "AssetsName,"
                                        + prefix + "CatalogID,"
                                        + prefix + "Spec,"
                                        + "1,"
                                        + prefix + "OrgValue,"
                                        + prefix + "OrgValue,"
                                        + prefix + "BuyDate,"
                                        + prefix + "OpDate,"
                                        + prefix + "FinanceDate,"
                                        + prefix + "UserID,"
                                        + prefix + "UserID,"
                                        + prefix + "DepartmentID,"
                                        + depreciate + ","
                                        + prefix + "Remark,"
                                        + prefix + "TypeID,"
                                        + prefix + "Brand,"
                                        + prefix + "Attribute,"
                                        + prefix + "Source,"
                                        + prefix + "BuyAccount,"
                                        + prefix + "ApplyMonth,"
                                        + prefix + "RemainRate,0,1,'" + departmentFullName + "'),";
                            }
                        }
                    }

                    // Removes the comma after the last tuple and closes the transaction.
                    sqlFrom = sqlFrom.TrimEnd(',') + "Commit Transaction";
                    // The column list alone splits into 25 pieces, and each value tuple adds 24
                    // commas, so one row gives 49 pieces. The threshold of 46 therefore lets the
                    // batch run only when at least one tuple was appended.
                    if (sqlFrom.Split(',').Length >= 46)
                    {
                        ReturnCode rs = DataSource.Execute(sqlFrom, insertParam);
                        // A negative return code is turned into an exception so that the catch
                        // reports its summary.
                        if (rs.Code < 0)
                        {
                            throw new Exception(rs.Summary);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Every failure, including procedure and parse errors, becomes a false result
                    // with the message; nothing is rethrown here.
                    msg = e.Message;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 添加一条申购明细共用的插入参数
        /// </summary>
        private static void AddRowParameters(ParameterList param, string prefix, string assetsName, string portraitId, string specClass, decimal orgValue,
            string netDate, string passDate, string entryDate, string ownerUser, string departmentID, string remark, string typeID,
            string brand, string propty, string assetSource, string reason, string period, string rateRemain)
        {
            // Registers the values shared by all units of one detail row under the given prefix.
            // The insert tuples refer to these names, so this must run before the batch executes.
            // In the mapping, reason fills BuyAccount, period fills ApplyMonth, portraitId fills
            // CatalogID, and the three dates fill BuyDate, OpDate and FinanceDate.
            param.addParameter(prefix + "AssetsName", SqlDbType.NVarChar, 4000, assetsName);
            param.addParameter(prefix + "CatalogID", SqlDbType.NVarChar, 4000, portraitId);
            param.addParameter(prefix + "Spec", SqlDbType.NVarChar, 4000, specClass);
            // OrgValue is the only decimal parameter; all the others are NVarChar(4000), so
            // conversion to the column types happens in SQL Server.
            param.addParameter(prefix + "OrgValue", SqlDbType.Decimal, 18, orgValue);
            param.addParameter(prefix + "BuyDate", SqlDbType.NVarChar, 4000, netDate);
            param.addParameter(prefix + "OpDate", SqlDbType.NVarChar, 4000, passDate);
            param.addParameter(prefix + "FinanceDate", SqlDbType.NVarChar, 4000, entryDate);
            param.addParameter(prefix + "UserID", SqlDbType.NVarChar, 4000, ownerUser);
            param.addParameter(prefix + "DepartmentID", SqlDbType.NVarChar, 4000, departmentID);
            param.addParameter(prefix + "Remark", SqlDbType.NVarChar, 4000, remark);
            param.addParameter(prefix + "TypeID", SqlDbType.NVarChar, 4000, typeID);
            param.addParameter(prefix + "Brand", SqlDbType.NVarChar, 4000, brand);
            param.addParameter(prefix + "Attribute", SqlDbType.NVarChar, 4000, propty);
            param.addParameter(prefix + "Source", SqlDbType.NVarChar, 4000, assetSource);
            param.addParameter(prefix + "BuyAccount", SqlDbType.NVarChar, 4000, reason);
            param.addParameter(prefix + "ApplyMonth", SqlDbType.NVarChar, 4000, period);
            param.addParameter(prefix + "RemainRate", SqlDbType.NVarChar, 4000, rateRemain);
        }

        /// <summary>
        /// 调用自定义存储检测该资产编号是否已存在[同时检测申请单中的资产编号和资产表中的资产编号]...
        /// </summary>
        /// <returns></returns>
        public bool IsAssetsIdExist(string AssetsID)
        {
            // The database holding the form tables comes from system parameter 100801/2 and is
            // spliced into the SQL as a name.
            string planDataBase = new COSystemLib.Ado.SystemParamValue().getParamValue("100801", "2");

            string sql = "Select ";
            // IN with a single parameter matches exactly that number.
            sql += " (Select Count(0) From Assets_AssetsInfo(nolock) Where AssetsID In (@AssetsID))";
            sql += " + ";
            sql += " (Select Count(0) From " + planDataBase + "..BPM_固定资产审批流程子表 with(nolock) Where 编号 In (@AssetsID))\n";
            ParameterList param = new ParameterList();
            param.addParameter("@AssetsID", SqlDbType.NVarChar, 4000, AssetsID);
            DataTable dt = new DataTable();
            DataSource.Query(sql, param, dt);
            // The two counts are added together. Exactly one match across both tables returns
            // false; two or more return true.
            if (dt != null && PublicFuction.CNullToInt(dt.Rows[0][0]) > 1)
            {
                return true;
            }
            return false;
        }
        private static void AddLog(string msg)
        {
            // Writes the entry under the current user, with an empty IP and TypeID 0.
            string sql = @"INSERT INTO dbo.System_OperationLog(UserID,Summary,OperatorDate,IP,TypeID )
                            VALUES (@UserID,@Summary,GETDATE(),'',0)";

            ParameterList param = new ParameterList();
            param.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            param.addParameter("@Summary", SqlDbType.VarChar, 500, msg);

            // The returned code is not checked.
            DataSource.Execute(sql, param);
        }
    }
}
