/*
 * Forwards the approve, back and reject callbacks of a third-party scrap-disposal workflow to
 * InOutStock.ThirdBFCLBillCheck. Each passes status 1, 3 or 4 with the incident, the inherited
 * WyglConn and the rKNCAndPriceEs list. Unlike the other third-party handlers, it makes no
 * under-approval check of its own. A positive code returns true, and anything else throws with the
 * summary.
 */
using COSystemLib.Base;
using System;
using WyglClass;

namespace PrideNex.Process.StoreHouse
{
    /// <summary>
    /// 第三方报废处理-->报废出库
    /// </summary>
    public class ThirdBFCLProcess : TSBPMHandler
    {
        public override bool LLApproved(string XmlData, System.Collections.Generic.List<WyglClass.StoreHouseNew.Entity.RKNCAndPriceE> rKNCAndPriceEs)
        {
            // This is the only handler here that passes the rKNCAndPriceEs list on; the other
            // third-party handlers ignore it.
            ReturnCode rc = new WyglClass.StoreHouseNew.InOutStock().ThirdBFCLBillCheck(1, this.Incident, WyglConn, rKNCAndPriceEs);
                if (rc.Code > 0)
                {
                    return true;
                }
                else
                {
                    throw new Exception(rc.Summary);
                }
        }
        /// <summary>
        /// 流程中回退为上一审批步骤
        /// </summary>
        /// <param name="XmlData"></param>
        /// <param name="rKNCAndPriceEs"></param>
        /// <returns></returns>
        public override bool LLBack(string XmlData, System.Collections.Generic.List<WyglClass.StoreHouseNew.Entity.RKNCAndPriceE> rKNCAndPriceEs)
        {
            ReturnCode rc = new WyglClass.StoreHouseNew.InOutStock().ThirdBFCLBillCheck(3, this.Incident, WyglConn,rKNCAndPriceEs);
            if (rc.Code > 0)
            {
                return true;
            }
            else
            {
                throw new Exception(rc.Summary);
            }
        }
        public override bool LLReject(string XmlData, System.Collections.Generic.List<WyglClass.StoreHouseNew.Entity.RKNCAndPriceE> rKNCAndPriceEs)
        {
            ReturnCode rc = new WyglClass.StoreHouseNew.InOutStock().ThirdBFCLBillCheck(4, this.Incident, WyglConn,rKNCAndPriceEs);
            if (rc.Code > 0)
            {
                return true;
            }
            else
            {
                throw new Exception(rc.Summary);
            }
        }

        
    }
}
