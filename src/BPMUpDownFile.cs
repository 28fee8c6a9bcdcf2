/*
 * Sends attachment files to the browser through the HTTP response. Each file comes from one of
 * three sources: OSS object storage, a local store directory, or a remote attachment web service
 * read in fixed-size chunks. DownloadBPMAttachment looks up one attachment row by FileID and
 * chooses a source from its OSS and URL columns. DownloadZip looks up several rows, reads each one
 * fully into memory from the same sources, and sends them as one zip. DownFile and DownloadFile
 * call the web service directly by name and path instead of by row. The web service address comes
 * from a system parameter, with a local default when the parameter is empty.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.IO;
using System.Web;
using System.Web.Services;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado;
using Obtelix.Interface;

namespace PrideNex
{
    #region 文件处理
    public class BPMUpDownFile
    {
        /// <summary>
        /// Stores a preview address against one attachment row and returns whatever
        /// DataSource.Execute reports. No other method in this class calls it.
        /// </summary>
        public ReturnCode UpdatePreviewURL(string FileID,string PreviewURL)
        {
            string sSQL = "update YZAppAttachment set PreviewURL = @PreviewURL where FileID = @FileID";
            ParameterList parameterList = new ParameterList();
            parameterList.addParameter("@PreviewURL", SqlDbType.VarChar, 500, PreviewURL);
            parameterList.addParameter("@FileID", SqlDbType.VarChar, 0, FileID);
            System.Data.SqlClient.SqlConnection myCon = new System.Data.SqlClient.SqlConnection(HandleMinoFenOA.BPMConnectionString);
            return DataSource.Execute(myCon, sSQL, parameterList);
        }
        /// <summary>
        /// 这个下载接口给工作流使用
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="storepath"></param>
        /// <returns></returns>
        public static void DownFile(string TaskID, string filename, string storepath)
        {
            // The service client receives TaskID, filename and storepath unchanged, so the service
            // alone decides which file they identify.
            PrideNex.BPMAttach.Attach ws = new PrideNex.BPMAttach.Attach();
            string myDownAttachServiceAddr = string.Empty;
            // The service address comes from a system parameter. An empty value falls back to a
            // fixed local address, the same lookup GetDownAttachServiceAddr performs.
            myDownAttachServiceAddr = new COSystemLib.Ado.SystemParamValue().getParamValue("90100580", "1");
            if (string.IsNullOrEmpty(myDownAttachServiceAddr))
            {
                myDownAttachServiceAddr = "http://localhost/BPMAttachService/Attach.asmx";
            }
            ws.Url = myDownAttachServiceAddr;
            try
            {
                HttpContext.Current.Response.Clear();
                HttpContext.Current.Response.ClearHeaders();
                // With buffering off, each Flush in the loop below sends its chunk to the client
                // straight away instead of holding the whole file in server memory.
                HttpContext.Current.Response.Buffer = false;

                HttpContext.Current.Response.Charset = "utf-8";
                HttpContext.Current.Response.ContentEncoding = System.Text.Encoding.UTF8;
                // The name is URL-encoded as UTF-8 so that non-ASCII file names can travel in the
                // header.
                HttpContext.Current.Response.AppendHeader("Content-Disposition", "attachment;filename=" + HttpUtility.UrlEncode(filename, System.Text.Encoding.UTF8));
                HttpContext.Current.Response.ContentType = "application/octet-stream";


                // Each service call asks for at most 102400 bytes starting at the current offset.
                int buflen = 102400;

                byte[] bytes = new byte[buflen];
                long offset = 0;
                int status = 1;
                long filelen = 0;

                // Each call returns the next chunk and reports the total file length through
                // filelen. A null chunk ends the loop. For a 250000-byte file sent in full chunks,
                // the offsets are 0, 102400 and 204800, then a call at 250000 ends it.
                while (status > 0)
                {
                    bytes = ws.DownByPeriod(TaskID, filename, storepath, offset, buflen, out filelen);
                    // Content-Length is added only on the first call, and only when the service
                    // reports a positive length.
                    if (offset == 0 && filelen > 0)
                        HttpContext.Current.Response.AppendHeader("Content-Length", filelen.ToString());
                    if (bytes != null)
                    {
                        offset += bytes.Length;
                        HttpContext.Current.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        HttpContext.Current.Response.Flush();
                    }
                    else
                    {
                        status = -1;
                    }

                }

                // If the last reported length is zero, the file is treated as missing, even after
                // a loop that sent nothing.
                if (filelen == 0)
                    throw new Exception("文件不存在！");
            }
            catch (Exception ex)
            {
                // On any failure the headers are cleared before the exception is passed on to the
                // caller.
                HttpContext.Current.Response.ClearHeaders();
                throw ex;
            }
        }

        //下载附件的基本
        public static DataTable GetAttachment(string fileId)
        {
            // WITH(NOLOCK) lets the read go ahead without waiting on row locks. Callers use only
            // the first row returned.
            string Sql = "SELECT FileID,Name,Size,Ext,SysFileID,OSS,URL,BucketName,[Endpoint],PreviewURL FROM YZAppAttachment WITH(NOLOCK) WHERE FileID=@FileID";
            DataTable dt = new DataTable();
            System.Data.SqlClient.SqlConnection myCon = new System.Data.SqlClient.SqlConnection(HandleMinoFenOA.BPMConnectionString);
            ParameterList parameterList = new ParameterList();
            parameterList.addParameter("@FileID", SqlDbType.NVarChar, 1000, fileId);
            DataSource.Query(myCon, Sql, parameterList, dt);
            return dt;
        }
        public static void DownloadBPMAttachment(string fileId,HttpResponse Response, bool IsAndroid)
        {
            try
            {
                DataTable dt = GetAttachment(fileId);
                if (dt.Rows.Count > 0)
                {
                    DataRow dr = dt.Rows[0];
                    // OSS equal to 1 sends the row to the object-storage helper. Any other value
                    // goes to Download, which checks OSS and URL again itself.
                    if (PublicFuction.CNullToInt(dr["OSS"]) == 1)
                    {
                        DownloadOSS(dr, Response,IsAndroid);
                    }
                    else
                    {
                        // Download writes to HttpContext.Current.Response rather than the Response
                        // argument. It also decides the Android content type from the request's
                        // user agent, not from IsAndroid.
                        Download(dr);
                    }
                }
                else
                {
                    throw new Exception("文件不存在！");
                }
            }
            catch (Exception ex)
            {
                Response.ClearHeaders();
                throw ex;
            }
        }
        /// <summary>
        /// Defaults IsAndroid to false.
        /// </summary>
        public static void DownloadBPMAttachment(string fileId, HttpResponse Response)
        {
            DownloadBPMAttachment(fileId, Response,false);
        }
        /// <summary>
        /// Defaults to the current request's response.
        /// </summary>
        public static void DownloadBPMAttachment(string fileId)
        {
            DownloadBPMAttachment(fileId, HttpContext.Current.Response);
        }
        /// <summary>
        ///Oss下
        /// </summary>
        /// <param name="dr"></param>
        /// <param name="Response"></param>
        private static void DownloadOSS(DataRow dr,HttpResponse Response, bool IsAndroid)
        {
            // BucketName, Size, URL and Name are all the helper needs. The Endpoint column is read
            // by GetAttachment but not passed here.
            string BucketName = dr["BucketName"].ToString();
            long Size = PublicFuction.CNullToInt64(dr["Size"]);
            string URL = dr["URL"].ToString();
            string Name = dr["Name"].ToString();
            //Endpoint 下载的时候不需要
            COSystemLib.Tools.OSS.OssHelper.Download(BucketName, Size, URL, Name, Response, false, IsAndroid);
        }
        /// <summary>
        /// Overloads that default IsAndroid to false and the response to the current one. No method
        /// in this file calls them.
        /// </summary>
        private static void DownloadOSS(DataRow dr, HttpResponse Response)
        {
            DownloadOSS(dr, Response, false);
        }
        private static void DownloadOSS(DataRow dr)
        {
            DownloadOSS(dr, HttpContext.Current.Response);
        }
        /// <summary>
        /// 本地
        /// </summary>
        /// <param name="dr"></param>
        private static void Download(DataRow dr)
        {
            //有URL，文件在本地计算机
            if (PublicFuction.CNullToInt(dr["OSS"]) == 0 && !string.IsNullOrEmpty(dr["URL"].ToString()))
            {
                // In this branch, URL holds a path that is joined onto the store directory taken
                // from a system parameter.
                SystemParamValue mySysInfo = new SystemParamValue();
                string strStore = mySysInfo.getParamValue("90100511", "1");
                string Name = dr["Name"].ToString();
                string file = System.IO.Path.Combine(strStore, dr["URl"].ToString());
                // Any error from clearing is swallowed, so the header setup below still runs.
                try
                {
                    HttpContext.Current.Response.Clear();
                    HttpContext.Current.Response.ClearHeaders();
                }
                catch { }
                HttpContext.Current.Response.Buffer = false;
                HttpContext.Current.Response.Charset = "utf-8";
                HttpContext.Current.Response.ContentEncoding = System.Text.Encoding.UTF8;
                HttpContext.Current.Response.AddHeader("Content-Disposition", "attachment;filename=" + HttpUtility.UrlEncode(Name));//下载文件类型 
                string responeType = "application/octet-stream";
                // Android user agents get a content type worked out from the file name instead of
                // the generic octet-stream.
                if (HttpContext.Current.Request.UserAgent.IndexOf("Android") > -1)
                {
                    responeType = SystemFile.GetResponseContentType(Name);
                }
                HttpContext.Current.Response.ContentType = responeType;              
                using (System.IO.Stream sFile = System.IO.File.OpenRead(file))
                {
                    byte[] buffer = new byte[10000];
                    int msgLen;
                    long fLen = sFile.Length;
                    // fLen counts down the bytes still to send. A 25000-byte file goes out as
                    // reads of 10000, 10000 and 5000. The loop stops early once the client
                    // disconnects.
                    while (fLen > 0)
                    {
                        if (HttpContext.Current.Response.IsClientConnected)
                        {
                            msgLen = sFile.Read(buffer, 0, 10000);
                            HttpContext.Current.Response.OutputStream.Write(buffer, 0, msgLen);
                            HttpContext.Current.Response.Flush();
                            fLen -= msgLen;
                        }
                        else
                        {
                            break;
                        }
                    }
                    buffer = null;
                }              
                HttpContext.Current.Response.Flush();
            }
            else//从远程计算机取文件
            {
                // This branch runs when OSS is not 0 or URL is empty. The file is fetched from the
                // attachment service by FileID alone.
                string fileName = dr["Name"].ToString();
                string fileId = dr["FileID"].ToString();
                PrideNex.BPMAttach.Attach downAttach = new PrideNex.BPMAttach.Attach();
                downAttach.Url = GetDownAttachServiceAddr();
                HttpContext.Current.Response.Clear();
                HttpContext.Current.Response.ClearHeaders();
                HttpContext.Current.Response.Buffer = false;

                HttpContext.Current.Response.Charset = "utf-8";
                HttpContext.Current.Response.ContentEncoding = System.Text.Encoding.UTF8;
                // The header name here comes from SystemFile.GetDownloadFileName rather than the
                // UrlEncode used by the local branch.
                string fileNameDownLoad = SystemFile.GetDownloadFileName(fileName);
                HttpContext.Current.Response.AppendHeader("Content-Disposition", "attachment;filename=" + fileNameDownLoad);
                string responeType = "application/octet-stream";
                if (HttpContext.Current.Request.UserAgent.IndexOf("Android") > -1)
                {
                    responeType = SystemFile.GetResponseContentType(fileName);
                }
                HttpContext.Current.Response.ContentType = responeType;

                int buflen = 102400;

                byte[] bytes = new byte[buflen];
                long offset = 0;
                int status = 1;
                long filelen = 0;
                
                while (status > 0)
                {
                    // Uses the same chunk protocol as DownFile, 102400 bytes per call with null
                    // ending the loop, but the file is keyed only by fileId.
                    bytes = downAttach.DownBPMAttachmentByPeriod(fileId, offset, buflen, out filelen);
                    if (offset == 0 && filelen > 0)
                        HttpContext.Current.Response.AppendHeader("Content-Length", filelen.ToString());
                    if (bytes != null)
                    {
                        offset += bytes.Length;
                        HttpContext.Current.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        HttpContext.Current.Response.Flush();
                    }
                    else
                    {
                        status = -1;
                    }

                }

                if (filelen == 0)
                {
                    throw new Exception("文件不存在！");
                }
            }
        }
        /// <summary>
        /// Shared address lookup for the attachment service. An empty parameter value gives the
        /// fixed local default.
        /// </summary>
        private static string GetDownAttachServiceAddr()
        {
            string myDownAttachServiceAddr = string.Empty;
            SystemParamValue mySysInfo = new SystemParamValue();
            myDownAttachServiceAddr = mySysInfo.getParamValue("90100580", "1");
            if (string.IsNullOrEmpty(myDownAttachServiceAddr))
            {
                myDownAttachServiceAddr = "http://localhost/BPMAttachService/Attach.asmx";
            }
            return myDownAttachServiceAddr;
        }
        /// <summary>
        /// 下载文件
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="path"></param>
        public static void DownloadFile(string filename, bool isWuye)
        {
            // Overload with an empty user path.
            DownloadFile(filename, string.Empty, isWuye);
        }
        public static void DownloadFile(string filename, string userpath, bool isWuye)
        {
            SystemParamValue systemParamValue = new SystemParamValue();

            // This uses a different system parameter from the chunked downloads. When it is empty,
            // a message is shown and nothing is written to the response.
            string myDownAttachServiceAddr = systemParamValue.getParamValue("90100581", "1"); 
            if (string.IsNullOrEmpty(myDownAttachServiceAddr))
            {
                PublicFuction.PopMsg("系统还没有配置对应的Web服务地址！请到设置中心->系统设置->参数设置中配置相关参数！");
                return;
            }
            byte[] data = null;
            try
            {
                PrideNex.BPMAttach.Attach Attach = new PrideNex.BPMAttach.Attach();
                Attach.Url = myDownAttachServiceAddr;
                
                // Any non-empty filename reaches the same service call, whether or not it is a
                // .wav file. An empty name writes a not-found message instead.
                if (isWuye && !string.IsNullOrEmpty(filename) && filename.EndsWith(".wav"))
                {
                    data = Attach.DownloadFile(filename,userpath,isWuye);
                }
                else if (!string.IsNullOrEmpty(filename))
                {
                    data = Attach.DownloadFile(filename,userpath,isWuye);
                }
                else
                {
                    HttpContext.Current.Response.Write("抱歉,找不到指定的文件!文件名:" + filename);
                }
            }
            catch (Exception ex)
            {
                // Service errors are written into the response as text, not thrown. data stays
                // null, so the not-found message below is appended as well.
                HttpContext.Current.Response.Write(ex.Message);
            }

            if (data != null)
            {
                string result = string.Empty;
                // The service reports failure by returning text that begins with "error", so the
                // first five bytes are decoded to check. A payload of five bytes or fewer leaves
                // result empty and is written out as text.
                if (data.Length > 5)
                {
                    result = System.Text.Encoding.UTF8.GetString(data, 0, 5);
                }
                if (!string.IsNullOrEmpty(result) && !"error".Equals(result))
                {
                    string ext;
                    // For isWuye names, the extension is taken from the first dot onward, so
                    // "a.b.wav" gives ".b.wav". Names without a dot, and every non-isWuye name,
                    // get ".wav". The extension is appended to the full name, so "rec.wav" is sent
                    // as "rec.wav.wav".
                    if (isWuye)
                    {
                        if (filename.IndexOf('.') > 0)
                        {
                            ext = filename.Substring(filename.IndexOf('.'));
                        }
                        else
                        {
                            ext = ".wav";
                        } 
                    }
                    else
                    {
                        ext = ".wav";
                    }
                    HttpContext.Current.Response.Clear();
                    HttpContext.Current.Response.ClearHeaders();
                    HttpContext.Current.Response.Buffer = false;

                    HttpContext.Current.Response.Charset = "utf-8";
                    HttpContext.Current.Response.ContentEncoding = System.Text.Encoding.UTF8;
                    HttpContext.Current.Response.AppendHeader("Content-Disposition", "attachment;filename=" + HttpUtility.UrlEncode(filename, System.Text.Encoding.UTF8) + ext);
                    HttpContext.Current.Response.AppendHeader("Content-Length", data.Length.ToString());
                    HttpContext.Current.Response.ContentType = "application/octet-stream";
                    HttpContext.Current.Response.BinaryWrite(data);
                    // Response.End ends the request here, so nothing after the file data is sent.
                    HttpContext.Current.Response.End();
                }
                else
                {
                    HttpContext.Current.Response.Write(System.Text.Encoding.UTF8.GetString(data));
                }
            }
            else
            {
                HttpContext.Current.Response.Write("抱歉,找不到指定的文件!");
            }
        }

        /// <summary>
        /// The service returns "size#length" as text, so "12#34" gives fileSize 12 and filelen 34.
        /// A reply without a '#' writes a not-found message.
        /// </summary>
        private static void GetFile(PrideNex.BPMAttach.Attach Attach, string FileName, string Path)
        {
            string file = Attach.DownloadFileLength(FileName, Path);
            string[] sList = file.Split(new char[] { '#' });
            if (sList.Length <= 1)
            {
                HttpContext.Current.Response.Write("远程服务器上找不到指定的文件!");
                return;
            }
            long fileSize = PublicFuction.CNullToInt(sList[0]);
            long filelen = PublicFuction.CNullToInt(sList[1]);
            //fileSize=0 filelen=0 时  sList[1]是以error开头的错误信息
            if (fileSize == 0 && filelen == 0 && sList[1] != "0")
            {
                HttpContext.Current.Response.Write(sList[1]);
                return;
            }

            long offset = 0;
            while (offset < filelen)
            {
                offset++;
            }
        }

        /// <summary>
        /// Copies the stream one byte at a time until ReadByte returns -1. The source stream is
        /// left open.
        /// </summary>
        private static byte[] ConvertStreamToByteBuffer(System.IO.Stream s){
          System.IO.MemoryStream memStream = new System.IO.MemoryStream();
          int b;
          while((b = s.ReadByte()) != -1){
            memStream.WriteByte((byte) b);
          }

          byte[] bytes= memStream.ToArray();
          memStream.Close();

          return bytes;
        }

        /// <summary>
        /// A value with fewer than two ids after unescaping goes to the single-file download, which
        /// is given the original, un-unescaped string.
        /// </summary>
        public static void DownloadZip(string fileIds, HttpResponse Response, bool IsAndroid)
        {
            string commaFileId = PublicFunction.unescape(fileIds);
            string[] fileIdArray = commaFileId.Split(new char[] { ',', ';' });
            //少于2个,检查是否是OSS的文件
            if (fileIdArray.Length < 2)
            {
                DownloadBPMAttachment(fileIds,Response, IsAndroid);
                return;
            }

            DataTable tabAttachMent = new DataTable();
            ParameterList parameterList = new ParameterList();
            string[] paramNames = new string[fileIdArray.Length];
            // Builds one parameter per id for the IN list, so "a,b" becomes "@FileID0,@FileID1".
            for (int i = 0; i < fileIdArray.Length; i++)
            {
                paramNames[i] = "@FileID" + i;
                parameterList.addParameter(paramNames[i], SqlDbType.NVarChar, 1000, fileIdArray[i]);
            }
            string strAttachMent = string.Format("SELECT * FROM YZAppAttachment WITH(NOLOCK) WHERE FileID IN({0}) ORDER BY LastUpdate DESC", string.Join(",", paramNames));
            System.Data.SqlClient.SqlConnection myCon = new System.Data.SqlClient.SqlConnection(HandleMinoFenOA.BPMConnectionString);
            DataSource.Query(myCon, strAttachMent, parameterList, tabAttachMent);
            // If fewer than two rows match, the whole fileIds string is passed on as a single id.
            if (tabAttachMent == null || tabAttachMent.Rows.Count < 2)
            {
                DownloadBPMAttachment(fileIds, Response, IsAndroid);
                return;
            }  

            byte[] bytes = null;
            COSystemLib.ZipFileGet zf = new COSystemLib.ZipFileGet();
                //创建压缩包
            PrideNex.BPMAttach.Attach myBPMAttach = null;
            Dictionary<string, byte[]> buffers = new Dictionary<string, byte[]>();
            SystemParamValue mySysInfo = new SystemParamValue();
            string strStore = mySysInfo.getParamValue("90100511", "1");

            // Rows arrive newest first by LastUpdate, which sets the order of entries and which
            // duplicate name keeps its original form.
            foreach (DataRow dr in tabAttachMent.Rows)
            {
                string Name=dr["Name"].ToString();
                byte[] buffer;

                // This OSS test compares text with "1", while the single-file path compares the
                // converted integer.
                if (dr["OSS"].ToString() == "1")
                {
                    buffer = ConvertStreamToByteBuffer(COSystemLib.Tools.OSS.OssHelper.DownloadFS(dr["BucketName"].ToString(), dr["URL"].ToString()));
                }
                else
                {
                        //downAttach下文件服务
                    if (myBPMAttach == null)
                    {
                        myBPMAttach = new PrideNex.BPMAttach.Attach();
                        myBPMAttach.Url = GetDownAttachServiceAddr();
                    }

                    // An empty URL means the file lives only on the attachment service. Otherwise
                    // URL is a path under the local store directory.
                    if (string.IsNullOrEmpty(dr["URL"].ToString()))
                    {
                    //不是oss文件的话，则直接从文件服务器下载
                        buffer = DownloadBuffer(myBPMAttach, dr["FileID"].ToString());
                    }
                    else 
                    {
                        buffer = null;
                        {
                            string file = System.IO.Path.Combine(strStore, dr["URl"].ToString());
                            using (System.IO.Stream sFile = System.IO.File.OpenRead(file))
                            {
                                byte[] sbuffer = new byte[10000];
                                int msgLen;
                                long fLen = sFile.Length;
                                while (fLen > 0)
                                {
                                    msgLen = sFile.Read(sbuffer, 0, 10000);
                                    fLen -= msgLen;
                                    // The buffer grows by one resize per read. A 25000-byte file
                                    // grows to 10000, then 20000, then 25000 bytes.
                                    int oldLength = buffer == null ? 0 : buffer.Length;
                                    Array.Resize(ref buffer, oldLength + msgLen);
                                    Array.Copy(sbuffer, 0, buffer, oldLength, msgLen);
                                }
                                sbuffer = null;
                            }
                        }
                        
                    }
                }

                // Repeated names get numbered suffixes. Three rows named "a.txt" become "a.txt",
                // "a(1).txt" and "a(2).txt".
                string entryName = Name;
                int dup = 1;
                while (buffers.ContainsKey(entryName))
                {
                    entryName = System.IO.Path.GetFileNameWithoutExtension(Name) + "(" + dup++ + ")" + System.IO.Path.GetExtension(Name);
                }
                buffers.Add(entryName, buffer);
            }
                
            //压缩传回来的流
            bytes = zf.GetFileFromBuffer(buffers);
            HttpContext.Current.Response.Clear();
            HttpContext.Current.Response.ClearHeaders();
            // The zip is named from the server's current local time, down to the second.
            HttpContext.Current.Response.AppendHeader("Content-Disposition", "attachment;filename=" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".zip");
            HttpContext.Current.Response.BinaryWrite(bytes);
            HttpContext.Current.Response.Flush();
        }

        /// <summary>
        /// Collects every chunk from the service into one array. It returns null when the first
        /// call already returns null.
        /// </summary>
        private static byte[] DownloadBuffer(PrideNex.BPMAttach.Attach downAttach, string fileId)
        {
            byte[] bytes = null;
            int buflen = 102400;
            byte[] buffer = new byte[buflen];
            long offset = 0;
            int status = 1;
            
            long filelen = 0;
                
            while (status > 0)
            {
                buffer = downAttach.DownBPMAttachmentByPeriod(fileId, offset, buflen, out  filelen);
                if (buffer != null)
                {
                    offset += buffer.Length;
                    if (bytes == null)
                    {
                        bytes = buffer;
                    }
                    else
                    {
                        Array.Resize(ref bytes, bytes.Length + buffer.Length);
                        // The new chunk is copied into the space just added at the end of the
                        // array.
                        buffer.CopyTo(bytes, bytes.Length - buffer.Length);
                    }
                }
                else
                {
                    status = -1;
                }
            }
            return bytes;
        }

        /// <summary>
        /// 支持省略
        /// </summary>
        public class BPMFileInfo
        {
            /// <summary>
            /// These are plain public fields with no logic. No method in this file creates or reads
            /// this type.
            /// </summary>
            public string FileName;
            public string ShortFileName;
            public string SavePath;
            public string FilePath;
            public string URL;
            public bool OSS;
            public long FileSize;
            public long ID;
            public string BucketName;
            public string Endpoint;

            public string ServerPath;
            public string ServerFileName;

            public string PreviewURL;//预览URL
            /// <summary>
            /// 0-不支持，1-支持;从客户端上传后来的
            /// </summary>
            public string EnID;

            /// <summary>
            /// 是否需要预览;0-不需要,1-需要;客户端新增时自动判断后的值,判断条件:offcice类型文档(excel,word,ppt),pdf等等
            /// </summary>
            public int IsNeedPreview;

            /// <summary>
            /// 文件类型;原始文件的如excel,docx,ppt,pdf
            /// </summary>
            public string FileType;

            /// <summary>
            /// bpm的文件id,与客户端的id不一样,但是名称和id一样,为了传给pdf预览时使用
            /// </summary>
            public string BPMFileID;
        }
    }
    #endregion
}
