using System;
using System.Collections;
using System.Data;
using COSystemLib;
using COSystemLib.Base;

namespace HumanResourceLib.Recruitting
{
    /// <summary>
    /// 资讯发布（新闻）及其浏览权限
    /// </summary>
    public class Resource
    {
        /// <summary>
        /// 新增资讯及浏览权限（存储过程 HR_Recruitting_Resource_Add，返回新ID）
        /// </summary>
        /// <param name="htParams">资讯字段</param>
        /// <param name="htPower">浏览权限：PowerType 0 所有人 1 指定人员 2 指定部门，PowerUser 人员ID或部门</param>
        /// <param name="newID">新资讯ID</param>
        public ReturnCode Add(Hashtable htParams, Hashtable htPower, ref long newID)
        {
            ParameterList pl = PublicFunction.Hashtable2PlNoTrans(htParams);
            foreach (DictionaryEntry de in htPower)
            {
                pl.addParameter("@" + de.Key, de.Value);
            }
            DataTable dt = new DataTable();
            ReturnCode rc = DataSource.RunProc("HR_Recruitting_Resource_Add", pl, dt);
            if (rc.Code < 0)
            {
                throw new Exception(rc.Summary);
            }
            if (dt.Rows.Count > 0)
            {
                newID = PublicFuction.CNullToInt64(dt.Rows[0][0]);
            }
            return rc;
        }
    }
}
