// Obtelix.Interface：附件下载的文件名与类型
using System.Web;

namespace Obtelix.Interface
{
    public static class SystemFile
    {
        public static string GetResponseContentType(string fileName)
        {
            return MimeMapping.GetMimeMapping(fileName);
        }

        public static string GetDownloadFileName(string fileName)
        {
            return HttpUtility.UrlEncode(fileName).Replace("+", "%20");
        }
    }
}
