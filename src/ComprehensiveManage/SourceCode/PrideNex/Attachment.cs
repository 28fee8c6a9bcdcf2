/*
 * Updates rows of YZAppAttachment and stores uploaded files for them. SaveDoc looks up the
 * attachment row for a file ID. It then either writes the posted file to disk or, when the row's
 * OSS flag is 1, streams it to object storage through OssHelper. After an upload it calls
 * UpdateOSSAttachment to record the object key, size, bucket and endpoint on that same row.
 * ToggleAttachmentDisplay is separate and only changes the hidden flag and the audit columns.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Drawing;
using System.Drawing.Imaging;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado;
using COSystemLib.Tools;
using COSystemLib.Tools.OSS;
using BPM;
using BPM.Client;

using BPM.User;

namespace PrideNex
{
    public class Attachment
    {
        /// <summary>
        /// Sets IsHidden on the row matching fileId and stamps the updating account and the server
        /// time. The ReturnCode is whatever DataSource.Execute reports; the number of rows matched
        /// is not checked.
        /// </summary>
        public ReturnCode ToggleAttachmentDisplay(string fileId, int isHidden, string updateAccount)
        {
            string sqlStr = "update YZAppAttachment WITH(ROWLOCK) set IsHidden=@IsHidden,UpdateAccount = @UpdateAccount,UpdateDate=getdate() where FileID=@FileID";
            ParameterList pl = new ParameterList();

            pl.addParameter("@FileID", SqlDbType.NVarChar, 50, fileId);

            pl.addParameter("@IsHidden", SqlDbType.Int, 0, isHidden);
            pl.addParameter("@UpdateAccount", SqlDbType.VarChar, 0, updateAccount);

            SqlConnection cn = new SqlConnection(Obtelix.Interface.HandleMinoFenOA.BPMConnectionString);
            ReturnCode rc = DataSource.Execute(cn, sqlStr, pl);
            return rc;
        }

        /// <summary>
        /// Stores the storage key in URL along with the byte size. Bucket and endpoint are read
        /// from OssHelper.OssConfig at call time, so they describe the configuration in force when
        /// the upload finished.
        /// </summary>
        public static ReturnCode UpdateOSSAttachment(string fileId, string URL, long FileSize)
        {
            SqlConnection cn = new SqlConnection(Obtelix.Interface.HandleMinoFenOA.BPMConnectionString);
            string sqlStr = "Update YZAppAttachment WITH(ROWLOCK) Set URL=@URL,Size=@Size,BucketName=@BucketName,Endpoint=@Endpoint where FileID=@FileID";
            ParameterList pl = new ParameterList();

            pl.addParameter("@FileID", SqlDbType.NVarChar, 50, fileId);

            pl.addParameter("@URL", SqlDbType.VarChar, 2000, URL);
            pl.addParameter("@Size", SqlDbType.BigInt, 0, FileSize);
            pl.addParameter("@BucketName", SqlDbType.VarChar, -1, OssHelper.OssConfig.BucketName);
            pl.addParameter("@Endpoint", SqlDbType.VarChar, -1, OssHelper.OssConfig.Endpoint);
            return DataSource.Execute(cn, sqlStr, pl);
        }

        public static ReturnCode SaveDoc(HttpPostedFile myFile, string filepath, string filename, string fileID)
        {
            
            // With no attachment row for fileID, the file goes to filepath/filename on disk, the
            // same as when OSS is off. The Summary prefix (0-, oss- or 1-) tells which of the
            // three paths was taken.
            DataTable dt = BPMUpDownFile.GetAttachment(fileID);
            ReturnCode rtn = new ReturnCode();
            try
            {
                //没有配置OSS时动作不变
                if (dt == null || dt.Rows.Count == 0)
                {
                    FileUoload.SaveAsFile(myFile, string.Format("{0}/{1}", filepath, filename));
                    rtn.Code = 100;
                    rtn.Summary = "0-保存成功！";
                    return rtn;
                }
                //文档保存信息
                DataRow row = dt.Rows[0];
                //直接上传到OSS
                if (PublicFuction.CNullToInt(row["OSS"]) == 1)
                {
                    long FileSize = myFile.ContentLength;
                    string Ext = row["Ext"].ToString();
                    // The key is Flow/, the year and month, then fileID, the time as hhmmss, then
                    // Ext. For fileID F1 at 03:04:05 with Ext stored as .pdf, the last part is
                    // F1030405.pdf.
                    string OSSKey = string.Format("Flow/{0}/{1}{3}{2}", DateTime.Now.ToString("yyyyMM"), fileID, Ext, DateTime.Now.ToString("hhmmss"));

                    OssHelper.UploadPart(OSSKey, myFile.InputStream);

                    //数据库更新OSS标志
                    ReturnCode updRc = UpdateOSSAttachment(fileID, OSSKey, FileSize);
                    // The object is already uploaded when this check runs, so a failed row update
                    // returns its own code while the object stays in storage.
                    if (updRc.Code != 100)
                    {
                        return updRc;
                    }
                    rtn.Code = 100;
                    rtn.Summary = "oss-保存成功！";
                }
                else 
                {
                    FileUoload.SaveAsFile(myFile, string.Format("{0}/{1}", filepath, filename));
                    rtn.Code = 100;
                    rtn.Summary = "1-保存成功！";
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown inside the try (disk save, upload or row update) come back as
                // Code -100 with the exception message, whereas this method reports success as
                // 100.
                rtn.Code = -100;
                rtn.Summary = ex.Message;
            }
            return rtn;
        }

    }
}
