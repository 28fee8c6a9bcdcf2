using System;
using System.Security.Cryptography;
using System.Text;

namespace COSystemLib.Base
{
    /// <summary>
    /// OA 接口用的 DES 加密（密钥同连接串，结果为十六进制大写）
    /// </summary>
    public class OADes
    {
        public string EncryStrHex(string s)
        {
            using (var des = new DESCryptoServiceProvider { Key = PublicFuction.DesKey, IV = PublicFuction.DesKey })
            {
                byte[] data = Encoding.UTF8.GetBytes(s ?? "");
                return BitConverter.ToString(des.CreateEncryptor().TransformFinalBlock(data, 0, data.Length)).Replace("-", "");
            }
        }
    }
}
