// Obtelix.Interface：第三方 OA 连接测试
using System;
using Newtonsoft.Json.Linq;

namespace Obtelix.Interface
{
    public class SolvoZaOAProcess
    {
        /// <summary>
        /// 第三方 OA 中间服务是否可用
        /// </summary>
        public bool TestConnection()
        {
            try
            {
                HandleMinoFenOA.Send("TestConnection", new JObject());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
