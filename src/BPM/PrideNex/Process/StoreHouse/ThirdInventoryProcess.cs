/*
 * Maps three workflow callbacks to fixed codes (1 from LLApproved, 5 from LLBack, 6 from LLReject)
 * and passes each code to Inventory.ThirdInventoryBillCheck with the inherited Incident and
 * WyglConn. A Code of zero or less turns into an exception carrying the Summary.
 */
using System;
using System.Collections.Generic;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;
using COSystemLib;
using WyglClass.StoreHouseNew;
using WyglClass.StoreHouseNew.Entity;

namespace PrideNex.Process.StoreHouse
{
    public class ThirdInventoryProcess : TSBPMHandler
    {


        #region 第三方接口
        public override bool LLApproved(string XmlData, List<RKNCAndPriceE> rKNCAndPriceEs)
        {
            ReturnCode codeObj = new Inventory().ThirdInventoryBillCheck(1, Incident, WyglConn);
            if (codeObj.Code > 0)
            {
                return true;
            }
            else
            {
                throw new Exception(codeObj.Summary);
            }
        }

        /// <summary>
        /// Passes code 5 rather than the 3 the stock-bill handlers use for the same callback.
        /// </summary>
        public override bool LLBack(string XmlData, List<RKNCAndPriceE> rKNCAndPriceEs)
        {
            //数据打回
            ReturnCode codeObj = new Inventory().ThirdInventoryBillCheck(5, Incident, WyglConn);
            if (codeObj.Code > 0)
            {
                return true;
            }
            else
            {
                throw new Exception(codeObj.Summary);
            }
        }
        /// <summary>
        /// Passes code 6 for reject.
        /// </summary>
        public override bool LLReject(string XmlData, List<RKNCAndPriceE> rKNCAndPriceEs)
        {
            //数据打回
            ReturnCode codeObj = new Inventory().ThirdInventoryBillCheck(6, Incident, WyglConn);
            if (codeObj.Code > 0)
            {
                return true;
            }
            else
            {
                throw new Exception(codeObj.Summary);
            }
        }
        #endregion
    }
}
