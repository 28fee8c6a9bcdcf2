/*
 * Keeps each user's list of recently used processes in the HabitProcessConfig table and reads
 * draft comments from BPMInstDrafts, all through parameterized queries via DataSource.
 * SetCommonProcess either refreshes an existing entry or records a new one, keeping the list at a
 * fixed size, and GetHabitProcess reads it back newest first. The write and delete methods report
 * only the ReturnCode message, or the exception message when the call throws.
 */
using System;
using System.Collections.Generic;
using System.Web;
using COSystemLib.Base;
using System.Data;
using COSystemLib;
using COSystemLib.BPMWorkFlow;
namespace PrideNex
{
    public class ProcessHabit
    {
        public DataTable GetHabitProcess(string UserID, int TopCount)
        {
            DataTable dt = new DataTable();
            string topSql = "";
            // A TopCount of zero or less adds no TOP clause and returns every row for the user.
            // With 5, the query becomes SELECT TOP 5 * ordered by CreateAt descending.
            if (TopCount > 0)
            {
                topSql = "TOP " + TopCount.ToString();
            }
            string sql = "SELECT " + topSql + " * FROM " + BPMDBSetting.DBNameSql + "HabitProcessConfig WHERE UserID = @UserID ORDER BY [CreateAt] DESC";
            ParameterList list = new ParameterList();
            list.addParameter("@UserID", UserID ?? string.Empty);
            DataSource.Query(sql, list, dt);
            return dt;
        }

        public string SetCommonProcess(string UserID, string ProcessName, string ProcessDescription, string bpmVersion)
        {
            ReturnCode rc = new ReturnCode();
            try
            {
                // An existing row with the same version, user and process name only has its
                // description and CreateAt refreshed. Otherwise, once the user has 12 or more rows
                // (count above 11), the oldest by CreateAt is overwritten in place; below that a
                // new row is inserted, so this path never grows a user's list past 12.
                string sql = @" DECLARE @Pcount INT;
                                SELECT @Pcount=COUNT(*) FROM " + BPMDBSetting.DBNameSql + @"HabitProcessConfig WHERE BpmVersion = @BpmVersion AND USERID=@UserID AND ProcessName=@ProcessName;
                                IF @Pcount>0 BEGIN
									UPDATE " + BPMDBSetting.DBNameSql + @"HabitProcessConfig SET ProcessName=@ProcessName,ProcessDescription=@ProcessDescription,CreateAt=GETDATE() WHERE USERID=@UserID AND ProcessName=@ProcessName;
                                END
                                ELSE BEGIN
                                    SELECT @Pcount=COUNT(*) FROM " + BPMDBSetting.DBNameSql + @"HabitProcessConfig WHERE USERID=@UserID;
                                    IF(@Pcount>11) BEGIN
	                                    DECLARE @HpID BIGINT
                                        SET @HpID=(SELECT TOP 1 [ID] FROM  " + BPMDBSetting.DBNameSql + @"HabitProcessConfig WHERE USERID=@UserID ORDER BY CreateAt ASC);
	                                    UPDATE " + BPMDBSetting.DBNameSql + @"HabitProcessConfig SET ProcessName=@ProcessName,ProcessDescription=@ProcessDescription,CreateAt=GETDATE() WHERE [ID]=@HpID;
                                    END
                                    ELSE BEGIN
	                                    INSERT INTO " + BPMDBSetting.DBNameSql + @"HabitProcessConfig ([BpmVersion],[UserID],[ProcessName],[ProcessDescription],[CreateAt]) VALUES (@BpmVersion,@UserID,@ProcessName,@ProcessDescription,GETDATE());
                                    END
                                END";
                ParameterList list = new ParameterList();
                // Null arguments are sent as empty strings, so they match or store empty values
                // instead of NULL.
                list.addParameter("@BpmVersion", bpmVersion ?? string.Empty);
                list.addParameter("@UserID", UserID ?? string.Empty);
                list.addParameter("@ProcessName", ProcessName ?? string.Empty);
                list.addParameter("@ProcessDescription", ProcessDescription ?? string.Empty);

                rc = DataSource.Execute(sql, list);
            }
            catch (Exception ex)
            {
                rc.Message = ex.Message;
            }

            return rc.Message;
        }

        public string DelCommonProcess(List<string> IDs)
        {
            ReturnCode rc = new ReturnCode();
            try
            {
                // A null or empty list runs no query and returns the message of a fresh
                // ReturnCode.
                if (IDs != null && IDs.Count > 0)
                {
                    string sparr = "";
                    ParameterList list = new ParameterList();
                    int i = 0;
                    // There is one parameter per ID: three IDs give @ID0,@ID1,@ID2, and the
                    // trailing comma is cut before the IN clause is built.
                    foreach (string s in IDs)
                    {
                        sparr += "@ID" + i + ",";
                        list.addParameter("@ID" + i, s ?? string.Empty);
                        i++;
                    }
                    sparr = sparr.Substring(0, sparr.Length - 1);
                    string sql = "DELETE " + BPMDBSetting.DBNameSql + "HabitProcessConfig WHERE ID IN (" + sparr + ")";
                    rc = DataSource.Execute(sql, list);
                }
            }
            catch (Exception ex)
            {
                rc.Message = ex.Message;
            }
            return rc.Message;
        }
        /// <summary>
        /// 通过草稿ID获取批注
        /// </summary>
        /// <param name="draftID"></param>
        /// <returns></returns>
        public string GetDraftsComments(string draftID)
        {
            string Comments = "";
            DataTable dt = new DataTable();
            // Any query error is swallowed, so an empty string means no draft, an empty comment or
            // a failed lookup alike.
            try
            {
                string sql = "SELECT TOP 1 * FROM " + BPMDBSetting.DBNameSql + "BPMInstDrafts WHERE DraftID = @DraftID";
                ParameterList list = new ParameterList();
                list.addParameter("@DraftID", draftID ?? string.Empty);
                DataSource.Query(sql, list, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    Comments = dt.Rows[0]["Comments"].ToString();
                }
            }
            catch { }
            return Comments;
        }

    }
}
