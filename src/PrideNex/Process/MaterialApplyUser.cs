/*
 * Keeps a stock-issue bill in SH_StoreHouseBill in step with its workflow task, and adjusts the
 * frozen stock quantities of the bill's items as the task moves. Every workflow hook first finds
 * the bill through GetStoreHouseBillID, which reads it from the workflow form table by the task
 * ID. The hook then writes a TaskCheckStatus: 1 when the task starts, 2 when it finishes, 3 on
 * Reject, 4 on RecedeRestart, and 0 on delete. UpdateStoreMaterialBalance adds the bill's detail
 * amounts to FreezeAmount when the task starts and takes them away on reject, recede or delete. It
 * selects the details by the bill's stored TaskID, so each hook writes that TaskID before it calls
 * the balance update.
 */
using COSystemLib;
using COSystemLib.Ado;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using System;
using System.Data;
using System.Xml;

namespace PrideNex.Process
{
	/// <summary>
	/// 物品领用单的流程
	/// </summary>
	public class MaterialApplyUser : CustomBPMHandler
	{
		public MaterialApplyUser()
		{
			processName = "";
		}
		/// <summary>
		/// The base constructor receives the task ID, and the handler then clears processName.
		/// </summary>
		public MaterialApplyUser(int taskid) : base(taskid)
		{
			processName = "";
		}
		public MaterialApplyUser(int taskid, string processName) : base(taskid, processName)
		{
			processName = "";
		}

		/// <summary>
		/// 在Activity里的自定义方法
		/// </summary>
		/// <returns></returns>
		public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
		{
			// An exception in the try block sets Code to -999 and Summary to the replaced message.
			// With no exception, the return value depends on the Code that a new ReturnCode starts
			// with.
			ReturnCode obj = new ReturnCode();
			try
			{
				//获取此次流程操作的单据ID
				long storeHouseBillID = GetStoreHouseBillID();
				//有流程审批时，如果当前步骤是最后一步审批 ， 需要检核单据是否通过此次的流程审报
                string sql="";
                // An empty StepID is treated as having no workflow step. IsFinished "1" on a real
                // step means final approval, so the bill is marked status 2 and stamped with the
                // current user as checker and the server time.
                if (StepID!="" && IsFinished == "1")
                {
                    sql = "UPDATE SH_StoreHouseBill SET TaskCheckStatus=2,TaskID='" + PublicFuction.CNullToInt(TaskID) + "',IsCheck=1,CheckUserID='" + SystemUsers.UserID + "',CheckDate=GETDATE() WHERE ID="+ storeHouseBillID;
                    COSystemLib.DataSource.Execute(sql);
                }
				//有流程审批时，如果当前步骤为开始步骤时， 或者 没有流程审批操作时 扣除单据对应的物品的库存余额
                if ((StepID == "" || StepName == "开始") && taskID!=-1)
				{
                    // This runs at the start step, or when there is no step, and only if the
                    // handler's taskID is not -1. The bill's TaskID is written before the balance
                    // call, because UpdateStoreMaterialBalance only finds details whose bill has
                    // b.TaskID equal to the task ID. isAdd 1 adds each detail amount to
                    // FreezeAmount.
                    sql = "UPDATE SH_StoreHouseBill SET TaskCheckStatus=1,TaskID='" + PublicFuction.CNullToInt(TaskID) + "' WHERE ID=" + storeHouseBillID;
                    COSystemLib.DataSource.Execute(sql);
                    UpdateStoreMaterialBalance(PublicFuction.CNullToInt(TaskID), storeHouseBillID, 1);
				}
                //处理经办人信息
                if (IsFinished != "1" && taskID != -1)
                {
                    // On every call that does not finish the task, the drawer, departments and
                    // operation date are copied again from the form row.
                    UpdateBillInfo(storeHouseBillID);
                } 
			}
			catch (Exception ex)
			{
				obj.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
				obj.Code = -999;

			}
			// A Code of 100 means success and is reported to the workflow as an empty string. Any
			// other Code returns its Summary as the error text.
			if (obj.Code == 100)
			{
				return "";
			}
			else
			{
				return obj.Summary;
			}
		}

		/// <summary>
		/// 根据当前的TaskID获取StoreHouseBillID
		/// </summary>
		/// <returns></returns>
		private long GetStoreHouseBillID()
		{
			long storeHouseBillID = 0;
			// When the form table has no row for this TaskID, the method returns 0. The later
			// updates then affect a bill only if one has ID 0.
			string sql = "SELECT * FROM " + BPMUtility.GetDbName() + "..BPM_物品领用单的流程 with(nolock) where TaskID=" + TaskID;
			DataTable dt = new DataTable();
			DataSource.Query(sql, null, dt);
			if (dt.Rows.Count > 0)
			{
				storeHouseBillID = PublicFuction.CNullToInt64(dt.Rows[0]["storeHouseBillID"]);
			}
			return storeHouseBillID;
		}

		/// <summary>
		/// 取消撤回操作 -- 注意没有撤回操作
		/// </summary>
		/// <param name="fromBPM">是否在工作流审批界面中操作</param>
		/// <returns></returns>
		public override string RecedeRestart(bool fromBPM)
		{
			ReturnCode result = new ReturnCode();
			try
			{
				//获取此次流程操作的单据ID
				long storeHouseBillID = GetStoreHouseBillID();
				//修改出入库单的调整取消标记为已调整
				string sql = "UPDATE SH_StoreHouseBill SET TaskCheckStatus=4,TaskID='" + TaskID + "' WHERE ID=" + storeHouseBillID;
				// The status becomes 4 and the TaskID is written first, so the following balance
				// call still matches the bill's details. isAdd 0 then subtracts the amounts that
				// the start step added.
				DataSource.Execute(sql);
				//扣除单据对应的物品的库存余额
				UpdateStoreMaterialBalance(TaskID, storeHouseBillID, 0);
			}
			catch (Exception ex)
			{
				result.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
				result.Code = -999;
			}
			if (result.Code == 100)
			{
				return "";
			}
			else
			{
				return result.Summary;
			}
		}

		/// <summary>
		/// 作废操作
		/// </summary>
		/// <param name="fromBPM">是否在工作流审批界面中操作</param>
		/// <returns></returns>
		public override string Reject(bool fromBPM)
		{
			ReturnCode result = new ReturnCode();
			try
			{
				//获取此次流程操作的单据ID
				long storeHouseBillID = GetStoreHouseBillID();
				//修改出入库单的作废标记为已作废
				string sql = "UPDATE SH_StoreHouseBill SET TaskCheckStatus=3,TaskID='" + TaskID + "',IsCheck=1,CheckUserID='" + SystemUsers.UserID + "',CheckDate=GETDATE() WHERE ID=" + storeHouseBillID;
				// Reject sets status 3, stamps the checker and the date, and then takes the bill's
				// amounts back out of FreezeAmount.
				DataSource.Execute(sql);
				//扣除单据对应的物品的库存余额
				UpdateStoreMaterialBalance(TaskID, storeHouseBillID, 0);
			}
			catch (Exception ex)
			{
				result.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
				result.Code = -999;
			}
			if (result.Code == 100)
			{
				return "";
			}
			else
			{
				return result.Summary;
			}
		}

		/// <summary>
		/// 删除操作
		/// </summary>
		/// <param name="fromBPM">是否在工作流审批界面中操作</param>
		/// <returns></returns>
		public override string TaskDelete(bool fromBPM)
		{
			ReturnCode result = new ReturnCode();
			try
			{
				//获取此次流程操作的单据ID
				long storeHouseBillID = GetStoreHouseBillID();
				//获取单据的作废或者取消标记
                int TaskCheckStatus = GetTaskCheckStatus(storeHouseBillID);
				//如果此时的单据不是已作废和已取消时删除流程时需要扣除已增加的物品的库存余额
				if (TaskCheckStatus != 3 && TaskCheckStatus != 4)
				{
					// Reject (3) and RecedeRestart (4) have already subtracted the amounts, so in
					// those states the subtraction is skipped. This avoids taking the same amounts
					// out twice. The subtraction must come before the reset below, because setting
					// TaskID to 0 would stop the detail query from matching.
					UpdateStoreMaterialBalance(TaskID, storeHouseBillID, 0);
				}
				//修改出入库单的作废和取消标记为未作废未取消
				string sql = "UPDATE SH_StoreHouseBill SET TaskCheckStatus=0,TaskID=0 WHERE ID=" + storeHouseBillID;
				// Clearing TaskCheckStatus and TaskID to 0 detaches the bill from the deleted
				// task.
				DataSource.Execute(sql);
			}
			catch (Exception ex)
			{
				result.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
				result.Code = -999;
			}
			if (result.Code == 100)
			{
				return "";
			}
			else
			{
				return result.Summary;
			}
		}

        private int GetTaskCheckStatus(long storeHouseBillID)
        {
            // Returns 0 when the bill row is missing. TaskDelete therefore treats a missing bill
            // like a bill that was never rejected.
            int TaskCheckStatus = 0;
            string sql = "SELECT TaskCheckStatus FROM SH_StoreHouseBill WITH(NOLOCK) WHERE ID=" + storeHouseBillID;
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            if (dt.Rows.Count > 0)
            {
                TaskCheckStatus = PublicFuction.CNullToInt(dt.Rows[0][0]);
            }
            return TaskCheckStatus;
        }

		/// <summary>
		/// 更新物品的库存余额
		/// </summary>
		/// <param name="TaskID"></param>
		/// <param name="storeHouseBillID"></param>
		/// <param name="isAdd"></param>
		private void UpdateStoreMaterialBalance(int TaskID, long storeHouseBillID, int isAdd)
		{
			// The sign is pasted into the SQL text. For example, with isAdd 1 and two details of 3
			// and 5 units, the matching FreezeAmount rows rise by 3 and by 5. With any other isAdd
			// value they fall by the same amounts.
			string add = "-@Amount";
			if (isAdd == 1)
			{
				add = "+@Amount";
			}
			// The details are copied into a table variable whose identity IDs start at 1. The
			// WHILE loop walks those IDs from 1 to the row count and updates one balance row per
			// detail. A balance row is matched by material, storehouse and the BatchNo of the
			// source detail that FromDetialID points to.
			string sql = @"
                DECLARE @TempDetail TABLE(
	                ID BIGINT IDENTITY,
	                StoreHouseID BIGINT,
	                MaterialID BIGINT,
	                Amount DECIMAL(18,4),
	                BatchNo VARCHAR(100)
                )
                INSERT INTO @TempDetail(StoreHouseID,MaterialID,Amount,BatchNo)
                SELECT b.StoreHouseID,a.MaterialID,a.Amount,c.BatchNo
                FROM SH_StoreHouseBillDetail a WITH(NOLOCK)
                INNER JOIN SH_StoreHouseBill b WITH(NOLOCK) ON a.StoreHouseBillID=b.ID
                LEFT JOIN SH_StoreHouseBillDetail c WITH(NOLOCK) ON c.ID=a.FromDetialID
                WHERE b.TaskID=" + TaskID + " AND b.ID=" + storeHouseBillID + @"

                DECLARE @Count INT,@index INT
                SELECT @Count=COUNT(*) FROM @TempDetail
                SELECT @index=1

                WHILE(@index<=@Count)
                BEGIN
	                DECLARE @StoreHouseID BIGINT,@MaterialID BIGINT,@Amount DECIMAL(18,4),@BatchNo VARCHAR(100)
	                SELECT @StoreHouseID=StoreHouseID,@MaterialID=MaterialID,@Amount=Amount,@BatchNo=BatchNo FROM @TempDetail WHERE ID=@index
	
	                UPDATE SH_MaterialBalance SET FreezeAmount=FreezeAmount" + add + @" WHERE MaterialID=@MaterialID AND StoreHouseID=@StoreHouseID AND BatchNo=@BatchNo 

	                SELECT @index=@index+1
                END
            ";
			DataSource.Execute(sql);
		}

        /// <summary>
        /// 更新出库单信息
        /// </summary>
        /// <param name="storeHouseBillID"></param>
        private void UpdateBillInfo(long storeHouseBillID)
        {
            string sql = @"
                DECLARE @DrawDepartmentID VARCHAR(100),@CostDeparmetID VARCHAR(100),@Account VARCHAR(100),@UserID BIGINT,@UserName VARCHAR(100),@CreateDate varchar(10)
                SELECT @Account=DraftAccount,
                @DrawDepartmentID=Replace(Substring(DepartmentFullName,0,charindex('-',DepartmentFullName)),'ObtelixOU://',''),
                @CostDeparmetID=Replace(Substring(CostDepartmentID,0,charindex('-',CostDepartmentID)),'ObtelixOU://',''),
                @CreateDate=convert(varchar(10),CreateDate,121)
                FROM  " + BPMUtility.GetDbName() + "..BPM_物品领用单的流程 WITH(NOLOCK) WHERE TaskID='" + TaskID
                + @"'
                SELECT @UserID=UserID,@UserName=UserName FROM dbo.System_Users WITH(NOLOCK) WHERE Account=@Account
                UPDATE dbo.SH_StoreHouseBill SET DrawUserID=@UserID,DrawUName=@UserName,DrawDepartmentID=@DrawDepartmentID,CostDeparmetID=@CostDeparmetID,InOutOpdate=@CreateDate WHERE ID='" + storeHouseBillID + @"'";

            DataSource.Execute(sql);
        }
	}
}
