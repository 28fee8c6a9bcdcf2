// 替身：SQL Server 及 ERP 数据库的简单替身（数据来自 DataSet XML 文件），TDS 监听：System.Data.SqlClient 自己的连接、命令、事务与 SqlBulkCopy 经它交给 StubEngine
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStub
{
    /// <summary>
    /// SQL Server 的 TDS 监听，只听 127.0.0.1，不加密。数据文件与日志取自登录所带的连接串 AttachDbFilename、Workstation ID，
    /// 相对路径以 baseDir 为准（StubConnection 以 AppDomain 基目录为准，网站与测试中两者相同）
    /// </summary>
    public static class TdsServer
    {
        private static readonly object startLock = new object();
        private static TcpListener listener;

        /// <summary>开始监听；本进程已开始时沿用</summary>
        public static void Start(int port, string baseDir)
        {
            lock (startLock)
            {
                if (listener != null) return;
                listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
            }
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => new TdsConnection(client, baseDir).Run()) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }
    }

    /// <summary>
    /// 一个 TDS 连接：SQL 批、RPC（存储过程按名称，sp_executesql 执行其语句）交给 StubEngine，结果集以 COLMETADATA/ROW 答出
    /// （字符串及其它类型为 nvarchar(max)，整数、bit、浮点、日期按其类型）；事务请求写日志 Tran: begin|commit|rollback，回滚撤销事务中的写入。
    /// SqlBulkCopy 的协议语句在这里作答：select @@trancount、SET FMTONLY ON select * from 表 SET FMTONLY OFF（表的列）、
    /// sp_tablecollations（每列一行）、insert bulk 表（记下表名），随后的批量数据每行加入该表并写日志：Bulk: 表 | @列=值; ...
    /// </summary>
    internal sealed class TdsConnection
    {
        private const int DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;
        // 排序规则 Chinese_PRC_CI_AS：LCID 0x0804，不分大小写、假名、全半角
        private static readonly byte[] collation = { 0x04, 0x08, 0xD0, 0x00, 0x00 };
        private static readonly Regex protocol = new Regex(@"select\s+@@trancount\b" +
            @"|SET\s+FMTONLY\s+ON\b(?<fmt>.*?)\bSET\s+FMTONLY\s+OFF\b" +
            @"|exec\s+\S*?sp_tablecollations\w*\s+N'(?<coll>(?:[^']|'')*)'" +
            @"|insert\s+bulk\s+(?<bulk>(?:\[[^\]]*\]|[^\s\[(]+)+).*", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly TcpClient client;
        private readonly Stream stream;
        private readonly string baseDir;
        private string dataPath, journalPath;
        private StubSession session = new StubSession();
        private long tran, lastTran;
        private string bulkTable;
        private MemoryStream output;
        private BinaryWriter w;
        private int lastDone;

        public TdsConnection(TcpClient client, string baseDir)
        {
            this.client = client;
            stream = client.GetStream();
            this.baseDir = baseDir;
        }

        public void Run()
        {
            using (client)
            {
                try
                {
                    byte type, status;
                    byte[] message;
                    while ((message = Read(out type, out status)) != null)
                    {
                        output = new MemoryStream();
                        w = new BinaryWriter(output);
                        lastDone = -1;
                        // 连接池再用连接（RESETCONNECTION）：会话重来
                        if ((status & 0x18) != 0)
                        {
                            // 未结束的事务回滚
                            StubEngine.Transaction(session, dataPath, false, false);
                            session = new StubSession { Database = session.Database };
                            tran = 0;
                        }
                        var r = new BinaryReader(new MemoryStream(message));
                        try
                        {
                            switch (type)
                            {
                                case 18: PreLogin(); break;
                                case 16: Login(message); break;
                                case 1: Batch(r); break;
                                case 3: Rpc(r); break;
                                case 14: Transaction(r); break;
                                case 7: BulkLoad(r); break;
                                case 6: Done(0xFD, 0x20, 0, 0); break;
                                default: throw new NotSupportedException("TDS 包类型 " + type);
                            }
                        }
                        catch (Exception e)
                        {
                            Error(e.Message);
                        }
                        if (type != 18 && lastDone < 0) Done(0xFD, 0, 0, 0);
                        if (lastDone >= 0) output.GetBuffer()[lastDone] &= 0xFE;
                        Send(output.ToArray());
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>读一条消息（各包的数据相连）；连接关闭时为 null</summary>
        private byte[] Read(out byte type, out byte status)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = status = 0;
            do
            {
                if (!Fill(header)) return null;
                type = header[0];
                status |= header[1];
                var data = new byte[(header[2] << 8 | header[3]) - 8];
                if (!Fill(data)) return null;
                message.Write(data, 0, data.Length);
            } while ((header[1] & 1) == 0);
            return message.ToArray();
        }

        private bool Fill(byte[] buffer)
        {
            for (int at = 0, n; at < buffer.Length; at += n)
                if ((n = stream.Read(buffer, at, buffer.Length - at)) <= 0) return false;
            return true;
        }

        /// <summary>应答（包类型 4），每包至多 4096 字节</summary>
        private void Send(byte[] data)
        {
            byte id = 1;
            for (int at = 0; ; at += 4088)
            {
                int n = Math.Min(4088, data.Length - at);
                var packet = new byte[n + 8];
                packet[0] = 4;
                packet[1] = (byte)(at + n >= data.Length ? 1 : 0);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                packet[6] = id++;
                Array.Copy(data, at, packet, 8, n);
                stream.Write(packet, 0, packet.Length);
                if (at + n >= data.Length) break;
            }
        }

        /// <summary>PRELOGIN：版本 11.0，不支持加密（ENCRYPT_NOT_SUP），无 MARS</summary>
        private void PreLogin()
        {
            w.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2, 0, 0 });
        }

        /// <summary>LOGIN7：主机名即 Workstation ID（日志），附加数据库文件即 AttachDbFilename（数据）；答 ENVCHANGE、LOGINACK（TDS 7.4）</summary>
        private void Login(byte[] m)
        {
            journalPath = FullPath(LoginString(m, 36));
            dataPath = FullPath(LoginString(m, 82));
            string database = LoginString(m, 68);
            session.Database = database;
            EnvChange(1, database == "" ? "ERP" : database, "master");
            EnvChange(7, collation, new byte[0]);
            EnvChange(4, BitConverter.ToInt32(m, 8).ToString(CultureInfo.InvariantCulture), "4096");
            var ack = new BinaryWriter(new MemoryStream());
            ack.Write((byte)1);
            ack.Write(new byte[] { 0x74, 0, 0, 4 });
            BVarchar(ack, "Microsoft SQL Server");
            ack.Write(new byte[] { 11, 0, 0, 0 });
            Token(0xAD, ack);
            Done(0xFD, 0, 0, 0);
        }

        private static string LoginString(byte[] m, int at)
        {
            return Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, at), BitConverter.ToUInt16(m, at + 2) * 2);
        }

        private string FullPath(string value)
        {
            return value == "" ? null : Path.GetFullPath(Path.Combine(baseDir, value.Replace('\\', '/')));
        }

        /// <summary>SQL 批：SqlBulkCopy 的协议语句在这里答，其余文本交给 StubEngine</summary>
        private void Batch(BinaryReader r)
        {
            SkipHeaders(r);
            string text = Encoding.Unicode.GetString(r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position)));
            for (int at = 0; at < text.Length;)
            {
                Match m = protocol.Match(text, at);
                string before = text.Substring(at, (m.Success ? m.Index : text.Length) - at);
                if (before.Trim(' ', '\t', '\r', '\n', ';') != "") Run(before, CommandType.Text, new List<DbParameter>(), false);
                if (!m.Success) break;
                Protocol(m);
                at = m.Index + m.Length;
            }
        }

        private void Protocol(Match m)
        {
            if (m.Groups["fmt"].Success)
            {
                Match from = Regex.Match(m.Groups["fmt"].Value, @"\bfrom\s+((?:\[[^\]]*\]|[^\s\[]+)+)", RegexOptions.IgnoreCase);
                Result(Table(from.Groups[1].Value).Clone(), false);
            }
            else if (m.Groups["coll"].Success)
            {
                var collations = new DataTable();
                collations.Columns.Add("colid", typeof(int));
                collations.Columns.Add("name");
                collations.Columns.Add("tds_collation");
                collations.Columns.Add("collation_name");
                foreach (DataColumn c in Table(m.Groups["coll"].Value.Replace("''", "'")).Columns)
                    collations.Rows.Add(c.Ordinal + 1, c.ColumnName);
                Result(collations, false);
            }
            else if (m.Groups["bulk"].Success)
            {
                bulkTable = StubEngine.LastName(m.Groups["bulk"].Value);
                Done(0xFD, DoneMore, 0, 0);
            }
            else
            {
                var count = new DataTable();
                count.Columns.Add("trancount", typeof(int));
                count.Rows.Add(tran != 0 ? 1 : 0);
                Result(count, false);
            }
        }

        /// <summary>本连接的临时表或数据文件中的表</summary>
        private DataTable Table(string name)
        {
            name = StubEngine.LastName(name);
            DataTable table;
            if (session.TempTables.TryGetValue(name, out table)) return table;
            DataSet db = StubDatabase.Get(dataPath, session.Database);
            if (!db.Tables.Contains(name)) throw new InvalidOperationException("对象名 '" + name + "' 无效。");
            return db.Tables[name];
        }

        /// <summary>RPC：sp_executesql（过程号 10）执行其语句（第 1 个参数，第 2 个为参数声明），其余按存储过程名执行</summary>
        private void Rpc(BinaryReader r)
        {
            SkipHeaders(r);
            int length = r.ReadUInt16();
            string name = length == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : null) : Encoding.Unicode.GetString(r.ReadBytes(length * 2));
            if (name == null) throw new NotSupportedException("只支持 sp_executesql 的过程号");
            r.ReadUInt16();
            var parameters = new List<DbParameter>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                var p = new StubParameter { ParameterName = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)) };
                if ((r.ReadByte() & 1) != 0) p.Direction = ParameterDirection.InputOutput;
                p.Value = ReadValue(r, ReadType(r)) ?? DBNull.Value;
                parameters.Add(p);
            }
            if (StubEngine.LastName(name).Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                Run(Convert.ToString(parameters[0].Value), CommandType.Text, parameters.Skip(2).ToList(), true);
            else
                Run(name, CommandType.StoredProcedure, parameters, true);
            w.Write((byte)0x79);
            w.Write(0);
            Done(0xFE, 0, 0, 0);
        }

        private void Run(string text, CommandType type, List<DbParameter> parameters, bool inProc)
        {
            int affected;
            DataTable[] tables = StubEngine.Execute(text, type, parameters, dataPath, journalPath, session, out affected);
            foreach (DataTable t in tables) Result(t, inProc);
            if (tables.Length == 0) Done(inProc ? 0xFF : 0xFD, DoneMore | (affected >= 0 ? DoneCount : 0), 0, Math.Max(affected, 0));
        }

        /// <summary>事务管理请求：5 开始、7 提交、8 回滚，答事务号的 ENVCHANGE</summary>
        private void Transaction(BinaryReader r)
        {
            SkipHeaders(r);
            int request = r.ReadUInt16();
            if (request != 5 && request != 7 && request != 8) throw new NotSupportedException("事务请求 " + request);
            StubEngine.Journal(journalPath, "Tran: " + (request == 5 ? "begin" : request == 7 ? "commit" : "rollback"), null);
            StubEngine.Transaction(session, dataPath, request == 5, request == 7);
            if (request == 5)
            {
                tran = ++lastTran;
                EnvChange(8, BitConverter.GetBytes(tran), new byte[0]);
            }
            else
            {
                EnvChange((byte)(request == 7 ? 9 : 10), new byte[0], BitConverter.GetBytes(tran));
                tran = 0;
            }
            Done(0xFD, 0, 0, 0);
        }

        /// <summary>批量数据（insert bulk 之后）：COLMETADATA 与各行 ROW，每行写日志一行</summary>
        private void BulkLoad(BinaryReader r)
        {
            if (r.ReadByte() != 0x81) throw new NotSupportedException("批量数据缺少 COLMETADATA");
            var names = new string[r.ReadUInt16()];
            var types = new TypeInfo[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                r.ReadUInt32();
                r.ReadUInt16();
                types[i] = ReadType(r);
                names[i] = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            }
            // 各行加入目标表（事务回滚时去掉）
            DataTable table = Table(bulkTable);
            int rows = 0;
            lock (StubDatabase.Get(dataPath, session.Database))
            {
                StubEngine.BeforeWrite(session, table);
                for (; r.ReadByte() == 0xD1; rows++)
                {
                    var values = new List<DbParameter>();
                    DataRow row = table.NewRow();
                    for (int i = 0; i < names.Length; i++)
                    {
                        values.Add(new StubParameter { ParameterName = names[i], Value = ReadValue(r, types[i]) ?? DBNull.Value });
                        if (table.Columns.Contains(names[i])) row[names[i]] = StubEngine.Stored(values[i].Value, table.Columns[names[i]].DataType);
                    }
                    table.Rows.Add(row);
                    StubEngine.Journal(journalPath, "Bulk: " + bulkTable, values);
                }
            }
            Done(0xFD, DoneCount, 0, rows);
        }

        private static void SkipHeaders(BinaryReader r)
        {
            uint length = r.ReadUInt32();
            r.BaseStream.Position += length - 4;
        }

        /// <summary>结果集：COLMETADATA、各行 ROW、DONE（过程内为 DONEINPROC）</summary>
        private void Result(DataTable t, bool inProc)
        {
            if (t.Columns.Count > 0)
            {
                w.Write((byte)0x81);
                w.Write((ushort)t.Columns.Count);
                foreach (DataColumn c in t.Columns)
                {
                    w.Write(0);
                    w.Write((ushort)1);
                    byte type = TypeOf(c.DataType);
                    w.Write(type);
                    if (type == 0xE7)
                    {
                        w.Write((ushort)0xFFFF);
                        w.Write(collation);
                    }
                    else w.Write((byte)(type == 0x68 ? 1 : type == 0x26 && c.DataType != typeof(long) ? 4 : 8));
                    BVarchar(w, c.ColumnName);
                }
                foreach (DataRow row in t.Rows)
                {
                    w.Write((byte)0xD1);
                    foreach (DataColumn c in t.Columns) WriteValue(TypeOf(c.DataType), c.DataType == typeof(long), row[c]);
                }
            }
            Done(inProc ? 0xFF : 0xFD, DoneMore | DoneCount, 0xC1, t.Rows.Count);
        }

        /// <summary>列的 TDS 类型：INTN、BITN、FLTN、DATETIMN，其余 nvarchar(max)</summary>
        private static byte TypeOf(Type t)
        {
            if (t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte)) return 0x26;
            if (t == typeof(bool)) return 0x68;
            if (t == typeof(double) || t == typeof(float)) return 0x6D;
            if (t == typeof(DateTime)) return 0x6F;
            return 0xE7;
        }

        private void WriteValue(byte type, bool wide, object v)
        {
            if (v == null || v is DBNull)
            {
                if (type == 0xE7) w.Write(ulong.MaxValue);
                else w.Write((byte)0);
                return;
            }
            switch (type)
            {
                case 0x26:
                    if (wide)
                    {
                        w.Write((byte)8);
                        w.Write(Convert.ToInt64(v));
                    }
                    else
                    {
                        w.Write((byte)4);
                        w.Write(Convert.ToInt32(v));
                    }
                    break;
                case 0x68:
                    w.Write((byte)1);
                    w.Write((byte)(Convert.ToBoolean(v) ? 1 : 0));
                    break;
                case 0x6D:
                    w.Write((byte)8);
                    w.Write(Convert.ToDouble(v));
                    break;
                case 0x6F:
                    var d = (DateTime)v;
                    w.Write((byte)8);
                    w.Write((d.Date - new DateTime(1900, 1, 1)).Days);
                    w.Write((uint)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3));
                    break;
                default:
                    byte[] s = Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                    w.Write((ulong)s.Length);
                    if (s.Length > 0)
                    {
                        w.Write(s.Length);
                        w.Write(s);
                    }
                    w.Write(0);
                    break;
            }
        }

        /// <summary>参数与批量数据的 TYPE_INFO：类型、长度（可变长类型为最大长度，0xFFFF 为 max）、小数位数、字符编码</summary>
        private sealed class TypeInfo
        {
            public byte Type;
            public int Length;
            public byte Scale;
            public Encoding Encoding;
        }

        private static TypeInfo ReadType(BinaryReader r)
        {
            var t = new TypeInfo { Type = r.ReadByte() };
            switch (t.Type)
            {
                case 0x24: case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F:          // GUID INTN BITN FLTN MONEYN DATETIMN
                    t.Length = r.ReadByte();
                    break;
                case 0x6A: case 0x6C:                                                      // DECIMALN NUMERICN
                    t.Length = r.ReadByte();
                    r.ReadByte();
                    t.Scale = r.ReadByte();
                    break;
                case 0xA5: case 0xAD: t.Length = r.ReadUInt16(); break;                    // VARBINARY BINARY
                case 0xA7: case 0xAF: case 0xE7: case 0xEF:                                // VARCHAR CHAR NVARCHAR NCHAR
                    t.Length = r.ReadUInt16();
                    t.Encoding = TextEncoding(t.Type, r.ReadBytes(5));
                    break;
                case 0x23: case 0x63:                                                      // TEXT NTEXT
                    t.Length = r.ReadInt32();
                    t.Encoding = TextEncoding(t.Type, r.ReadBytes(5));
                    break;
                default: throw new NotSupportedException("TDS 类型 0x" + t.Type.ToString("X2"));
            }
            return t;
        }

        /// <summary>n 类型为 UTF-16，其余按排序规则的 LCID 取代码页</summary>
        private static Encoding TextEncoding(byte type, byte[] collation)
        {
            if (type == 0xE7 || type == 0xEF || type == 0x63) return Encoding.Unicode;
            int lcid = collation[0] | collation[1] << 8 | (collation[2] & 0x0F) << 16;
            return Encoding.GetEncoding(collation[4] != 0 ? 1252 : CultureInfo.GetCultureInfo(lcid).TextInfo.ANSICodePage);
        }

        /// <summary>值：NULL 为 null；max 类型分块（PLP）</summary>
        private static object ReadValue(BinaryReader r, TypeInfo t)
        {
            int length;
            switch (t.Type)
            {
                case 0xA5: case 0xAD: case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                    if (t.Length == 0xFFFF)
                    {
                        if (r.ReadUInt64() == ulong.MaxValue) return null;
                        var data = new MemoryStream();
                        for (int n; (n = r.ReadInt32()) > 0;) data.Write(r.ReadBytes(n), 0, n);
                        return Decode(t, data.ToArray());
                    }
                    length = r.ReadUInt16();
                    if (length == 0xFFFF) return null;
                    break;
                case 0x23: case 0x63:
                    length = r.ReadInt32();
                    if (length == -1) return null;
                    break;
                default:
                    length = r.ReadByte();
                    if (length == 0) return null;
                    break;
            }
            return Decode(t, r.ReadBytes(length));
        }

        private static object Decode(TypeInfo t, byte[] b)
        {
            switch (t.Type)
            {
                case 0x68: return b[0] != 0;
                case 0x26: return b.Length == 1 ? b[0] : b.Length == 2 ? BitConverter.ToInt16(b, 0) : b.Length == 4 ? BitConverter.ToInt32(b, 0) : (object)BitConverter.ToInt64(b, 0);
                case 0x6D: return b.Length == 4 ? BitConverter.ToSingle(b, 0) : (object)BitConverter.ToDouble(b, 0);
                case 0x6E: return (b.Length == 4 ? BitConverter.ToInt32(b, 0) : (long)BitConverter.ToInt32(b, 0) << 32 | BitConverter.ToUInt32(b, 4)) / 10000m;
                case 0x6F:
                    return b.Length == 4 ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2))
                        : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds((int)(BitConverter.ToUInt32(b, 4) / 0.3 + 0.5));
                case 0x6A: case 0x6C:
                    var mantissa = new byte[16];
                    Array.Copy(b, 1, mantissa, 0, b.Length - 1);
                    return new decimal(BitConverter.ToInt32(mantissa, 0), BitConverter.ToInt32(mantissa, 4), BitConverter.ToInt32(mantissa, 8), b[0] == 0, t.Scale);
                case 0x24: return new Guid(b);
                case 0xA5: case 0xAD: return b;
                default: return t.Encoding.GetString(b);
            }
        }

        private void Done(int token, int status, int command, long count)
        {
            w.Write((byte)token);
            lastDone = (int)output.Position;
            w.Write((ushort)status);
            w.Write((ushort)command);
            w.Write(count);
        }

        private void Error(string message)
        {
            var e = new BinaryWriter(new MemoryStream());
            e.Write(50000);
            e.Write((byte)1);
            e.Write((byte)16);
            e.Write((ushort)message.Length);
            e.Write(Encoding.Unicode.GetBytes(message));
            BVarchar(e, "PrideNex");
            BVarchar(e, "");
            e.Write(1);
            Token(0xAA, e);
            Done(0xFD, DoneError, 0, 0);
        }

        private void EnvChange(byte type, string newValue, string oldValue)
        {
            var e = new BinaryWriter(new MemoryStream());
            e.Write(type);
            BVarchar(e, newValue);
            BVarchar(e, oldValue);
            Token(0xE3, e);
        }

        private void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            var e = new BinaryWriter(new MemoryStream());
            e.Write(type);
            e.Write((byte)newValue.Length);
            e.Write(newValue);
            e.Write((byte)oldValue.Length);
            e.Write(oldValue);
            Token(0xE3, e);
        }

        /// <summary>带 2 字节长度的令牌</summary>
        private void Token(byte token, BinaryWriter body)
        {
            byte[] b = ((MemoryStream)body.BaseStream).ToArray();
            w.Write(token);
            w.Write((ushort)b.Length);
            w.Write(b);
        }

        private static void BVarchar(BinaryWriter b, string s)
        {
            b.Write((byte)s.Length);
            b.Write(Encoding.Unicode.GetBytes(s));
        }
    }
}
