// Stand-in for Microsoft SQL Server: a TDS listener on 127.0.0.1 that takes what System.Data.SqlClient
// sends (prelogin, login, SQL batches, RPC calls, attention, reset-connection) and runs the work on
// PostgreSQL through Npgsql, one PostgreSQL session per client connection (Tsql.cs translates the T-SQL).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public class Program
    {
        public static string PgConn;

        public static void Main(string[] args)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            int port = args.Length > 0 ? int.Parse(args[0]) : 14330;
            PgConn = args.Length > 1 ? args[1] : (Environment.GetEnvironmentVariable("WEBDKS_PG") ?? "Host=127.0.0.1;Port=5433;Username=postgres;Database=webdks");
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in: TDS on 127.0.0.1:{0}, PostgreSQL: {1}", port, PgConn);
            while (true)
            {
                TcpClient c = listener.AcceptTcpClient();
                new Thread(() => new Tds(c).Run()) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>Тип значения в TDS (TYPE_INFO)</summary>
    public class TdsType
    {
        public byte Type;
        public int MaxLen;
        public byte Prec, Scale;
        public byte[] Collation;
        public bool Plp { get { return MaxLen == 0xFFFF && (Type == 0xA7 || Type == 0xE7 || Type == 0xA5 || Type == 0xAF) || Type == 0xF1; } }
    }

    public class TdsError : Exception
    {
        public int Number, Class;
        public TdsError(int number, int cls, string msg) : base(msg) { Number = number; Class = cls; }
    }

    /// <summary>Одно соединение клиента</summary>
    public class Tds
    {
        // Cyrillic_General_CI_AS: LCID 0x419, кодовая страница 1251
        public static readonly byte[] Collation = { 0x19, 0x04, 0xD0, 0x00, 0x00 };
        public static readonly Encoding Ansi = Encoding.GetEncoding(1251);
        static readonly DateTime Base = new DateTime(1900, 1, 1);

        Stream s;
        TcpClient client;
        int packetSize = 4096;
        public MemoryStream Out = new MemoryStream();
        volatile Session session;
        volatile bool attention;

        public Tds(TcpClient c)
        {
            client = c;
            s = c.GetStream();
        }

        public void Run()
        {
            var q = new System.Collections.Concurrent.BlockingCollection<byte[][]>();
            new Thread(() =>
            {
                try
                {
                    byte type, status;
                    byte[] msg;
                    while ((msg = ReadMessage(out type, out status)) != null)
                    {
                        if (type == 0x06)
                        {
                            attention = true;
                            Session se = session;
                            if (se != null) se.Cancel();
                        }
                        q.Add(new[] { new[] { type, status }, msg });
                    }
                }
                catch (Exception) { }
                q.CompleteAdding();
            }) { IsBackground = true }.Start();
            try
            {
                foreach (byte[][] m in q.GetConsumingEnumerable())
                {
                    byte type = m[0][0];
                    byte[] msg = m[1];
                    if (type == 0x12) PreLogin();
                    else if (type == 0x10) { if (!Login(msg)) break; }
                    else if (type == 0x06) { attention = false; Done(0xFD, 0x20, 0, false); }
                    else if (session == null) break;
                    else
                    {
                        if ((m[0][1] & 0x08) != 0) session.Reset();
                        int pos = 0;
                        if (msg.Length >= 4 && (type == 0x01 || type == 0x03)) pos = BitConverter.ToInt32(msg, 0); // ALL_HEADERS
                        if (type == 0x01) session.Batch(Encoding.Unicode.GetString(msg, pos, msg.Length - pos), this);
                        else if (type == 0x03) Rpc(msg, pos);
                        else if (type == 0x0E) Done(0xFD, 0, 0, false); // менеджер транзакций: не поддерживается
                    }
                    if (attention && type != 0x06) Out.SetLength(0); // ответ на прерванный запрос не нужен: клиент ждёт DONE с ATTN
                    else Flush();
                }
            }
            catch (Exception e)
            {
                if (!(e is IOException)) Console.Error.WriteLine(e);
            }
            finally
            {
                if (session != null) session.Dispose();
                client.Close();
            }
        }

        byte[] ReadMessage(out byte type, out byte status)
        {
            var ms = new MemoryStream();
            byte[] h = new byte[8];
            type = status = 0;
            do
            {
                if (!ReadFull(h, 8)) return null;
                type = h[0];
                status |= h[1];
                int len = (h[2] << 8 | h[3]) - 8;
                byte[] b = new byte[len];
                if (!ReadFull(b, len)) return null;
                ms.Write(b, 0, len);
            } while ((h[1] & 1) == 0);
            return ms.ToArray();
        }

        bool ReadFull(byte[] b, int n)
        {
            for (int o = 0; o < n; )
            {
                int r = s.Read(b, o, n - o);
                if (r <= 0) return false;
                o += r;
            }
            return true;
        }

        public void Flush()
        {
            byte[] data = Out.ToArray();
            Out.SetLength(0);
            int max = packetSize - 8, o = 0, id = 1;
            do
            {
                int n = Math.Min(max, data.Length - o);
                // Every response packet carries SPID 0 in bytes 4 and 5; a real SQL Server puts
                // the session's process id there.
                byte[] h = { 0x04, (byte)(o + n >= data.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id++, 0 };
                s.Write(h, 0, 8);
                s.Write(data, o, n);
                o += n;
            } while (o < data.Length);
            s.Flush();
        }

        void PreLogin()
        {
            // VERSION, ENCRYPTION = NOT_SUP, INSTOPT, THREADID, MARS
            byte[] opt = { 0, 1, 2, 3, 4 };
            // ENCRYPTION is always 2 (not supported), so no TLS handshake follows; a real SQL
            // Server offers encryption and can require it.
            byte[][] val = { new byte[] { 11, 0, 0x0C, 0x38, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            int off = opt.Length * 5 + 1;
            for (int i = 0; i < opt.Length; i++)
            {
                Out.WriteByte(opt[i]);
                Out.WriteByte((byte)(off >> 8)); Out.WriteByte((byte)off);
                Out.WriteByte(0); Out.WriteByte((byte)val[i].Length);
                off += val[i].Length;
            }
            Out.WriteByte(0xFF);
            foreach (byte[] v in val) Out.Write(v, 0, v.Length);
        }

        static string LoginStr(byte[] m, int at, bool pwd = false)
        {
            int o = BitConverter.ToUInt16(m, at), n = BitConverter.ToUInt16(m, at + 2) * 2;
            byte[] b = new byte[n];
            Array.Copy(m, o, b, 0, n);
            if (pwd)
                for (int i = 0; i < n; i++) { int x = b[i] ^ 0xA5; b[i] = (byte)((x << 4 | x >> 4) & 0xFF); }
            return Encoding.Unicode.GetString(b);
        }

        bool Login(byte[] m)
        {
            int size = BitConverter.ToInt32(m, 8);
            string user = LoginStr(m, 40), pass = LoginStr(m, 44, true), db = LoginStr(m, 68);
            try
            {
                session = Session.Open(user, pass, db);
            }
            catch (TdsError e)
            {
                Error(e.Number, e.Class, e.Message);
                if (e.Number == 4060) Error(18456, 14, string.Format("Login failed for user '{0}'.", user));
                Done(0xFD, 2, 0, false);
                Flush();
                return false;
            }
            if (size >= 512 && size <= 32767) packetSize = size;
            EnvChange(1, session.Db, "master");
            EnvChange(2, "us_english", "");
            Out.WriteByte(0xE3); W16(8); Out.WriteByte(7); Out.WriteByte(5); Out.Write(Collation, 0, 5); Out.WriteByte(0);
            string prog = "Microsoft SQL Server";
            Out.WriteByte(0xAD); W16(1 + 4 + 1 + prog.Length * 2 + 4);
            Out.WriteByte(1);
            // LOGINACK always reports TDS 7.4 whatever version the client asked for; a real server
            // answers with the version both sides settle on.
            Out.Write(new byte[] { 0x74, 0, 0, 4 }, 0, 4);
            BVarChar(prog);
            Out.Write(new byte[] { 11, 0, 0x0C, 0x38 }, 0, 4);
            EnvChange(4, packetSize.ToString(), "4096");
            Done(0xFD, 0, 0, false);
            return true;
        }

        void Rpc(byte[] m, int pos)
        {
            var r = new BinaryReader(new MemoryStream(m, pos, m.Length - pos), Encoding.Unicode);
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                int n = r.ReadUInt16();
                // Only procedure id 10 is recognised and any other id becomes "?"; a real server
                // also runs the other numbered system procedures such as sp_prepare and
                // sp_execute.
                string proc = n == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?") : new string(r.ReadChars(n));
                r.ReadUInt16();
                var ps = new List<RpcParam>();
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    byte b = r.ReadByte();
                    if (b == 0x80 || b == 0xFF) break;
                    var p = new RpcParam { Name = new string(r.ReadChars(b)), Output = (r.ReadByte() & 1) != 0 };
                    p.Type = ReadType(r);
                    p.Value = ReadValue(r, p.Type);
                    ps.Add(p);
                }
                session.Rpc(proc, ps, this);
            }
        }

        #region Токены
        public void W16(int v) { Out.WriteByte((byte)v); Out.WriteByte((byte)(v >> 8)); }
        public void W32(long v) { W16((int)(v & 0xFFFF)); W16((int)(v >> 16 & 0xFFFF)); }
        public void W64(long v) { W32(v & 0xFFFFFFFFL); W32(v >> 32 & 0xFFFFFFFFL); }
        public void Bytes(byte[] b) { Out.Write(b, 0, b.Length); }
        public void BVarChar(string v) { v = v ?? ""; Out.WriteByte((byte)v.Length); Bytes(Encoding.Unicode.GetBytes(v)); }
        public void USVarChar(string v) { W16(v.Length); Bytes(Encoding.Unicode.GetBytes(v)); }

        void EnvChange(byte type, string nv, string ov)
        {
            Out.WriteByte(0xE3); W16(3 + (nv.Length + ov.Length) * 2);
            Out.WriteByte(type); BVarChar(nv); BVarChar(ov);
        }

        /// <summary>DONE (0xFD), DONEPROC (0xFE), DONEINPROC (0xFF)</summary>
        public void Done(byte token, int status, long count, bool hasCount, int curCmd = 0xC1)
        {
            Out.WriteByte(token); W16(status | (hasCount ? 0x10 : 0)); W16(curCmd); W64(count);
        }

        public void Error(int number, int cls, string msg)
        {
            var save = Out;
            Out = new MemoryStream();
            W32(number); Out.WriteByte(1); Out.WriteByte((byte)cls);
            USVarChar(msg); BVarChar("WEBDKS"); BVarChar(""); W32(1);
            byte[] body = Out.ToArray();
            Out = save;
            Out.WriteByte(0xAA); W16(body.Length); Bytes(body);
        }

        public void ReturnStatus(int v) { Out.WriteByte(0x79); W32(v); }

        public void ReturnValue(int ordinal, string name, TdsType t, object v)
        {
            Out.WriteByte(0xAC); W16(ordinal); BVarChar(name); Out.WriteByte(1); W32(0); W16(0);
            WriteType(t); WriteValue(t, v);
        }

        public void ResultSet(List<string> names, List<TdsType> types, List<object[]> rows)
        {
            Out.WriteByte(0x81); W16(names.Count);
            for (int i = 0; i < names.Count; i++)
            {
                W32(0); W16(0x09); // nullable, updateable unknown
                WriteType(types[i]);
                BVarChar(names[i]);
            }
            foreach (object[] row in rows)
            {
                Out.WriteByte(0xD1);
                for (int i = 0; i < row.Length; i++) WriteValue(types[i], row[i]);
            }
        }
        #endregion

        #region Типы
        public void WriteType(TdsType t)
        {
            Out.WriteByte(t.Type);
            switch (t.Type)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24:
                    Out.WriteByte((byte)t.MaxLen); break;
                case 0x6A: case 0x6C:
                    Out.WriteByte(17); Out.WriteByte(t.Prec); Out.WriteByte(t.Scale); break;
                case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                    W16(t.MaxLen); Bytes(t.Collation ?? Collation); break;
                case 0xA5: case 0xAD:
                    W16(t.MaxLen); break;
                case 0x23: case 0x63: case 0x22:
                    W32(t.MaxLen); if (t.Type != 0x22) Bytes(t.Collation ?? Collation); break;
                case 0xF1:
                    Out.WriteByte(0); break;
            }
        }

        byte[] Encode(TdsType t, object v)
        {
            if (v is byte[]) return (byte[])v;
            string str = v is DateTime ? ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss.fff") : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
            return t.Type == 0xE7 || t.Type == 0xEF || t.Type == 0x63 || t.Type == 0xF1 ? Encoding.Unicode.GetBytes(str) : Ansi.GetBytes(str);
        }

        public void WriteValue(TdsType t, object v)
        {
            bool nul = v == null || v is DBNull;
            if (t.Plp)
            {
                if (nul) { W64(-1); return; }
                byte[] b = Encode(t, v);
                W64(b.Length);
                if (b.Length > 0) { W32(b.Length); Bytes(b); }
                W32(0);
                return;
            }
            switch (t.Type)
            {
                case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xA5: case 0xAD:
                    if (nul) { W16(0xFFFF); return; }
                    byte[] b = Encode(t, v);
                    W16(b.Length); Bytes(b); return;
                case 0x23: case 0x63: case 0x22:
                    if (nul) { Out.WriteByte(0); return; }
                    byte[] tb = Encode(t, v);
                    Out.WriteByte(16); Bytes(new byte[24]); W32(tb.Length); Bytes(tb); return;
            }
            if (nul) { Out.WriteByte(0); return; }
            switch (t.Type)
            {
                case 0x26:
                    Out.WriteByte((byte)t.MaxLen);
                    long l = Convert.ToInt64(v);
                    if (t.MaxLen == 1) Out.WriteByte((byte)l); else if (t.MaxLen == 2) W16((int)l); else if (t.MaxLen == 4) W32(l); else W64(l);
                    break;
                case 0x68: Out.WriteByte(1); Out.WriteByte((byte)(Convert.ToBoolean(v) ? 1 : 0)); break;
                case 0x6D:
                    Out.WriteByte((byte)t.MaxLen);
                    Bytes(t.MaxLen == 4 ? BitConverter.GetBytes(Convert.ToSingle(v)) : BitConverter.GetBytes(Convert.ToDouble(v)));
                    break;
                case 0x6A: case 0x6C:
                    decimal d = Math.Round(Convert.ToDecimal(v), t.Scale);
                    int[] bits = decimal.GetBits(d);
                    var mant = new System.Numerics.BigInteger((uint)bits[0]) + (new System.Numerics.BigInteger((uint)bits[1]) << 32) + (new System.Numerics.BigInteger((uint)bits[2]) << 64);
                    mant *= System.Numerics.BigInteger.Pow(10, t.Scale - (bits[3] >> 16 & 0xFF));
                    byte[] mb = mant.ToByteArray();
                    Array.Resize(ref mb, 16);
                    Out.WriteByte(17); Out.WriteByte((byte)(d < 0 ? 0 : 1)); Bytes(mb);
                    break;
                case 0x6F:
                    DateTime dt = Convert.ToDateTime(v);
                    Out.WriteByte(8);
                    W32((long)(dt.Date - Base).TotalDays);
                    W32((long)Math.Round((dt - dt.Date).TotalMilliseconds * 0.3));
                    break;
                case 0x24: Out.WriteByte(16); Bytes(((Guid)v).ToByteArray()); break;
                default: throw new TdsError(50000, 16, "Тип TDS не поддерживается: " + t.Type);
            }
        }

        TdsType ReadType(BinaryReader r)
        {
            var t = new TdsType { Type = r.ReadByte() };
            switch (t.Type)
            {
                case 0x30: t.Type = 0x26; t.MaxLen = 1; break;
                case 0x34: t.Type = 0x26; t.MaxLen = 2; break;
                case 0x38: t.Type = 0x26; t.MaxLen = 4; break;
                case 0x7F: t.Type = 0x26; t.MaxLen = 8; break;
                case 0x32: t.Type = 0x68; t.MaxLen = 1; break;
                case 0x3B: t.Type = 0x6D; t.MaxLen = 4; break;
                case 0x3E: t.Type = 0x6D; t.MaxLen = 8; break;
                case 0x3D: t.Type = 0x6F; t.MaxLen = 8; break;
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24: t.MaxLen = r.ReadByte(); break;
                case 0x6A: case 0x6C: t.MaxLen = r.ReadByte(); t.Prec = r.ReadByte(); t.Scale = r.ReadByte(); break;
                case 0xA7: case 0xAF: case 0xE7: case 0xEF: t.MaxLen = r.ReadUInt16(); t.Collation = r.ReadBytes(5); break;
                case 0xA5: case 0xAD: t.MaxLen = r.ReadUInt16(); break;
                case 0x23: case 0x63: case 0x22: t.MaxLen = r.ReadInt32(); if (t.Type != 0x22) t.Collation = r.ReadBytes(5); break;
                case 0xF1: if (r.ReadByte() != 0) { r.ReadChars(r.ReadByte()); r.ReadChars(r.ReadByte()); r.ReadChars(r.ReadUInt16()); } break;
                default: throw new TdsError(50000, 16, "Тип параметра TDS не поддерживается: " + t.Type);
            }
            return t;
        }

        object ReadValue(BinaryReader r, TdsType t)
        {
            byte[] b;
            bool wide = t.Type == 0xE7 || t.Type == 0xEF || t.Type == 0x63 || t.Type == 0xF1;
            if (t.Plp)
            {
                ulong total = r.ReadUInt64();
                if (total == ulong.MaxValue) return null;
                var ms = new MemoryStream();
                for (int n; (n = r.ReadInt32()) > 0; ) ms.Write(r.ReadBytes(n), 0, n);
                b = ms.ToArray();
            }
            else if (t.Type == 0xA7 || t.Type == 0xAF || t.Type == 0xE7 || t.Type == 0xEF || t.Type == 0xA5 || t.Type == 0xAD)
            {
                int n = r.ReadUInt16();
                if (n == 0xFFFF) return null;
                b = r.ReadBytes(n);
            }
            else if (t.Type == 0x23 || t.Type == 0x63 || t.Type == 0x22)
            {
                int n = r.ReadInt32();
                if (n < 0) return null;
                b = r.ReadBytes(n);
            }
            else
            {
                int n = r.ReadByte();
                if (n == 0) return null;
                b = r.ReadBytes(n);
                switch (t.Type)
                {
                    case 0x26: return n == 1 ? (object)b[0] : n == 2 ? (object)BitConverter.ToInt16(b, 0) : n == 4 ? (object)BitConverter.ToInt32(b, 0) : BitConverter.ToInt64(b, 0);
                    case 0x68: return b[0] != 0;
                    case 0x6D: return n == 4 ? (object)BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                    case 0x6F: return Base.AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) / 0.3));
                    case 0x24: return new Guid(b);
                    case 0x6A: case 0x6C:
                        Array.Resize(ref b, n + 1);
                        var mant = new System.Numerics.BigInteger(new ReadOnlySpan<byte>(b, 1, n));
                        decimal d = (decimal)mant / (decimal)System.Numerics.BigInteger.Pow(10, t.Scale);
                        return b[0] == 0 ? -d : d;
                }
                throw new TdsError(50000, 16, "Тип параметра TDS не поддерживается: " + t.Type);
            }
            if (t.Type == 0xA5 || t.Type == 0xAD || t.Type == 0x22) return b;
            return wide ? Encoding.Unicode.GetString(b) : Ansi.GetString(b);
        }
        #endregion
    }

    public class RpcParam
    {
        public string Name;
        public bool Output;
        public TdsType Type;
        public object Value;
    }
}
