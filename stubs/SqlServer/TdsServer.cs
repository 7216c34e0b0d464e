// Stand-in for SQL Server: the TDS side. Listens on 127.0.0.1, answers pre-login (no encryption), LOGIN7,
// SQL batches, RPC (sp_executesql and stored procedures), transaction-manager requests and attention, and
// sends results as COLMETADATA/ROW/DONE tokens. Each connection has its own Session on the SQLite file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStub
{
    public sealed class TdsServer : IDisposable
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
        readonly string dbPath;
        readonly TcpListener listener;
        readonly List<TcpClient> clients = new();

        public TdsServer(string dbPath, int port)
        {
            this.dbPath = Path.GetFullPath(dbPath);
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public int Port { get; }

        public void Start() => new Thread(Accept) { IsBackground = true }.Start();

        public void Dispose()
        {
            listener.Stop();
            lock (clients) foreach (var c in clients) c.Dispose();
        }

        /// <summary>Runs a script of GO-separated T-SQL batches into the database (created when missing).</summary>
        public static void RunScript(string dbPath, string scriptPath)
        {
            using var s = new Session(dbPath);
            var batches = Regex.Split(File.ReadAllText(scriptPath), @"^\s*GO\s*;?\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            for (int i = 0; i < batches.Length; i++)
                try { s.Batch(batches[i], null, new List<Output>()); }
                catch (Exception e) { throw new InvalidOperationException($"{scriptPath}, batch {i + 1}: {e.Message}", e); }
        }

        void Accept()
        {
            while (true)
            {
                TcpClient c;
                try { c = listener.AcceptTcpClient(); } catch (Exception) { return; }
                lock (clients) clients.Add(c);
                new Thread(() => Serve(c)) { IsBackground = true }.Start();
            }
        }

        void Serve(TcpClient c)
        {
            Session s = null;
            int packet = 4096;
            long tran = 0;
            try
            {
                var ns = c.GetStream();
                for (var (type, status, msg) = Read(ns); msg != null; (type, status, msg) = Read(ns))
                {
                    var w = new W();
                    // When the client asks for a connection reset, only an open transaction is
                    // rolled back. SQL Server's reset also clears other session state, such as
                    // temporary tables and SET options, which this stub leaves as they were.
                    if ((status & 0x18) != 0 && s != null)
                    {
                        s.Tran("ROLLBACK");
                        w.Env(18, new byte[] { 0 }, new byte[] { 0 });
                    }
                    switch (type)
                    {
                        case 0x12: // pre-login: version 16.0.1000, encryption not supported, no instance, no MARS
                            w.Bytes(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 16, 0, 3, 0xE8, 0, 0, 2, 0, 0 });
                            break;
                        case 0x10: // LOGIN7
                            packet = Math.Clamp(BitConverter.ToInt32(msg, 8), 512, 32767);
                            int ib = BitConverter.ToUInt16(msg, 68), cch = BitConverter.ToUInt16(msg, 70);
                            string dbName = cch > 0 ? Encoding.Unicode.GetString(msg, ib, cch * 2) : "master";
                            // The user name and password in the login record are never read, and
                            // every database name opens the same SQLite file. SQL Server checks
                            // both and answers a bad login with an error.
                            s = new Session(dbPath);
                            w.Env(1, W.BVar(dbName), W.BVar("master"));
                            w.Env(7, new byte[] { 5 }.Concat(Collation).ToArray(), new byte[] { 0 });
                            w.Env(4, W.BVar(packet.ToString()), W.BVar("4096"));
                            w.Token(0xAD, b => { b.B(1); b.Bytes(new byte[] { 0x74, 0, 0, 4 }); b.Bytes(W.BVar("Microsoft SQL Server")); b.Bytes(new byte[] { 16, 0, 3, 0xE8 }); });
                            w.Done(0xFD, 0, 0, 0);
                            break;
                        case 0x01: // SQL batch
                            int h = BitConverter.ToInt32(msg, 0);
                            Respond(w, outs => s.Batch(Encoding.Unicode.GetString(msg, h, msg.Length - h), null, outs), false);
                            break;
                        case 0x03: // RPC
                            Respond(w, outs => Rpc(s, msg, outs), true);
                            break;
                        case 0x0E: // transaction manager: 5 begin, 7 commit, 8 rollback
                            int req = BitConverter.ToUInt16(msg, BitConverter.ToInt32(msg, 0));
                            var id = BitConverter.GetBytes(req == 5 ? ++tran : tran);
                            Respond(w, outs => s.Tran(req == 5 ? "BEGIN" : req == 7 ? "COMMIT" : "ROLLBACK"), false, () =>
                            {
                                if (req == 5) w.Env(8, new byte[] { 8 }.Concat(id).ToArray(), new byte[] { 0 });
                                else w.Env(req == 7 ? (byte)9 : (byte)10, new byte[] { 0 }, new byte[] { 8 }.Concat(id).ToArray());
                            });
                            break;
                        case 0x06: // attention
                            // Nothing is cancelled because each request is answered in full before
                            // the next message is read. SQL Server instead stops the request that
                            // is still running.
                            w.Done(0xFD, 0x20, 0, 0);
                            break;
                        default:
                            w.Error($"Unsupported TDS message type {type}.");
                            w.Done(0xFD, 2, 0, 0);
                            break;
                    }
                    Send(ns, w.ToArray(), packet);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                s?.Dispose();
                c.Dispose();
                lock (clients) clients.Remove(c);
            }
        }

        static void Respond(W w, Action<List<Output>> run, bool rpc, Action ok = null)
        {
            var outs = new List<Output>();
            string err = null;
            try { run(outs); ok?.Invoke(); } catch (Exception e) { err = e.Message; }
            byte done = rpc ? (byte)0xFF : (byte)0xFD;
            foreach (var o in outs)
            {
                if (o.Cols != null)
                {
                    w.Token(0x81, null);
                    w.U16((ushort)o.Cols.Count);
                    foreach (var (name, type) in o.Cols) { w.I32(0); w.U16(0x05); w.TypeInfo(type); w.Bytes(W.BVar(name)); }
                    foreach (var r in o.Rows)
                    {
                        w.B(0xD1);
                        for (int i = 0; i < r.Length; i++) w.Value(o.Cols[i].Type, r[i]);
                    }
                    w.Done(done, 0x11, 0xC1, o.Rows.Count);
                }
                else w.Done(done, (ushort)(o.Count >= 0 ? 0x11 : 0x01), o.Cmd, Math.Max(0, o.Count));
            }
            if (err != null) w.Error(err);
            // The return status is fixed at 0 and no output parameter values are sent, whereas SQL
            // Server returns the procedure's own return value and output parameters.
            if (rpc) { w.B(0x79); w.I32(0); }
            w.Done(rpc ? (byte)0xFE : (byte)0xFD, (ushort)(err != null ? 2 : 0), 0, 0);
        }

        /// <summary>One RPC: sp_executesql (ProcID 10 or by name) or a stored procedure by name.</summary>
        static void Rpc(Session s, byte[] msg, List<Output> outs)
        {
            var r = new R(msg, BitConverter.ToInt32(msg, 0));
            int len = r.U16();
            // A procedure given by an ID other than the one for sp_executesql is not mapped to a
            // procedure. SQL Server also accepts other special procedures by ID, such as those for
            // prepared statements and cursors.
            string proc = len == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "?") : r.Str(len * 2, Encoding.Unicode);
            r.U16(); // option flags
            var ps = new List<(string Name, Var V)>();
            while (r.P < msg.Length && msg[r.P] is not (0x80 or 0xFF or 0xFE))
            {
                string name = r.Str(r.B() * 2, Encoding.Unicode);
                r.B(); // status
                ps.Add((name, r.Param()));
            }
            var args = new Dictionary<string, Var>(StringComparer.OrdinalIgnoreCase);
            proc = proc.Split('.').Last().Trim('[', ']');
            if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                // The parameter declaration, the second sp_executesql argument, is skipped, so
                // arguments keep the types they were sent with. SQL Server types and checks them
                // against that declaration.
                foreach (var p in ps.Skip(2)) args[p.Name] = p.V;
                s.Batch((string)ps[0].V.Value, args, outs);
            }
            else
            {
                for (int i = 0; i < ps.Count; i++) args[ps[i].Name == "" ? "#" + i : ps[i].Name] = ps[i].V;
                s.Proc(proc, args, outs);
            }
        }

        static (byte Type, byte Status, byte[] Msg) Read(Stream ns)
        {
            var msg = new MemoryStream();
            byte type = 0, status = 0;
            var h = new byte[8];
            do
            {
                if (!Fill(ns, h, 8)) return (0, 0, null);
                if (msg.Length == 0) { type = h[0]; status = h[1]; }
                var body = new byte[(h[2] << 8 | h[3]) - 8];
                if (!Fill(ns, body, body.Length)) return (0, 0, null);
                msg.Write(body);
            } while ((h[1] & 1) == 0);
            return (type, status, msg.ToArray());
        }

        static bool Fill(Stream ns, byte[] b, int n)
        {
            for (int o = 0, k; o < n; o += k) if ((k = ns.Read(b, o, n - o)) == 0) return false;
            return true;
        }

        static void Send(Stream ns, byte[] data, int packet)
        {
            byte id = 1;
            for (int off = 0; ; off += packet - 8)
            {
                int n = Math.Min(packet - 8, data.Length - off);
                bool last = off + n >= data.Length;
                ns.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 51, id++, 0 });
                ns.Write(data, off, n);
                if (last) break;
            }
            ns.Flush();
        }

        /// <summary>Reads parameter values (TYPE_INFO + value) of an RPC request.</summary>
        sealed class R
        {
            readonly byte[] m; public int P;
            public R(byte[] m, int p) { this.m = m; P = p; }
            public byte B() => m[P++];
            public int U16() { P += 2; return BitConverter.ToUInt16(m, P - 2); }
            public byte[] Bytes(int n) { P += n; return m[(P - n)..P]; }
            public string Str(int n, Encoding e) => e.GetString(Bytes(n));
            static ulong Le(byte[] b) { ulong v = 0; for (int i = b.Length - 1; i >= 0; i--) v = v << 8 | b[i]; return v; }

            byte[] Data(bool plp)
            {
                if (!plp) { int n = U16(); return n == 0xFFFF ? null : Bytes(n); }
                ulong total = BitConverter.ToUInt64(Bytes(8));
                if (total == ulong.MaxValue) return null;
                var ms = new MemoryStream();
                for (int n; (n = BitConverter.ToInt32(Bytes(4))) > 0;) ms.Write(Bytes(n));
                return ms.ToArray();
            }

            public Var Param()
            {
                byte ty = B();
                switch (ty)
                {
                    case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:
                    {
                        byte max = B(), n = B();
                        var b = Bytes(n);
                        SqlType t = ty switch
                        {
                            0x26 => new(max switch { 1 => "tinyint", 2 => "smallint", 4 => "int", _ => "bigint" }),
                            0x68 => new("bit"), 0x6D => new("float"), 0x6E => new("decimal", 19, 4), 0x6F => new("datetime"), _ => new("uniqueidentifier")
                        };
                        if (n == 0) return new Var(t, null);
                        object v = ty switch
                        {
                            0x26 => n switch { 1 => (long)b[0], 2 => (long)BitConverter.ToInt16(b), 4 => (long)BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) },
                            0x68 => (long)b[0],
                            0x6D => n == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b),
                            0x6E => (n == 4 ? BitConverter.ToInt32(b) : (long)BitConverter.ToInt32(b) << 32 | BitConverter.ToUInt32(b, 4)) / 10000m,
                            0x6F => Date(n == 4 ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b)).AddMinutes(BitConverter.ToUInt16(b, 2))
                                : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) * 10 / 3.0))),
                            _ => new Guid(b).ToString().ToUpperInvariant()
                        };
                        return new Var(t, v);
                    }
                    case 0x6A: case 0x6C:
                    {
                        B();
                        byte prec = B(), scale = B(), n = B();
                        if (n == 0) return new Var(new("decimal", prec, scale), null);
                        bool neg = B() == 0;
                        var mag = new BigInteger(Bytes(n - 1), true);
                        return new Var(new("decimal", prec, scale), (decimal)(neg ? -mag : mag) / (decimal)BigInteger.Pow(10, scale));
                    }
                    case 0x28: case 0x29: case 0x2A: case 0x2B:
                    {
                        byte scale = ty == 0x28 ? (byte)0 : B(), n = B();
                        if (n == 0) return new Var(new("datetime"), null);
                        var b = Bytes(n);
                        int tl = ty == 0x28 ? 0 : ty == 0x2B ? n - 5 : ty == 0x29 ? n : n - 3;
                        var time = TimeSpan.FromTicks((long)(Le(b[..tl]) * Math.Pow(10, 7 - scale)));
                        var date = ty == 0x29 ? new DateTime(1900, 1, 1) : new DateTime(1, 1, 1).AddDays(Le(b[tl..(tl + 3)]));
                        // Every date and time parameter type becomes text typed datetime, cut to
                        // milliseconds by Date. SQL Server keeps each type and its precision.
                        return new Var(new("datetime"), Date(date + time));
                    }
                    case 0xE7: case 0xA7: case 0xEF: case 0xAF: case 0xA5: case 0xAD:
                    {
                        int max = U16();
                        bool bin = ty is 0xA5 or 0xAD;
                        if (!bin) Bytes(5);
                        var d = Data(max == 0xFFFF);
                        object v = d == null ? null : bin ? d : ty is 0xE7 or 0xEF ? Encoding.Unicode.GetString(d) : Encoding.Latin1.GetString(d);
                        return new Var(new(bin ? "varbinary" : "nvarchar"), v);
                    }
                    default: throw new SqlError($"Unsupported parameter type 0x{ty:X2}.");
                }
            }

            static string Date(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Writes TDS tokens (little-endian).</summary>
        sealed class W
        {
            readonly MemoryStream s = new();
            public byte[] ToArray() => s.ToArray();
            public void B(byte b) => s.WriteByte(b);
            public void Bytes(byte[] b) => s.Write(b);
            public void U16(ushort v) => Bytes(BitConverter.GetBytes(v));
            public void I32(int v) => Bytes(BitConverter.GetBytes(v));
            public void I64(long v) => Bytes(BitConverter.GetBytes(v));
            public static byte[] BVar(string v) => new[] { (byte)v.Length }.Concat(Encoding.Unicode.GetBytes(v)).ToArray();

            /// <summary>A token with a 2-byte length (body != null) or just its type byte.</summary>
            public void Token(byte type, Action<W> body)
            {
                B(type);
                if (body == null) return;
                var b = new W();
                body(b);
                var bytes = b.ToArray();
                U16((ushort)bytes.Length);
                Bytes(bytes);
            }

            public void Env(byte type, byte[] nv, byte[] ov) => Token(0xE3, b => { b.B(type); b.Bytes(nv); b.Bytes(ov); });

            public void Done(byte token, ushort status, ushort cmd, long count) { B(token); U16(status); U16(cmd); I64(count); }

            public void Error(string msg) => Token(0xAA, b =>
            {
                // Every error carries number 50000, state 1 and severity 16 rather than the number
                // SQL Server would give for that failure.
                b.I32(50000); b.B(1); b.B(16);
                b.U16((ushort)msg.Length); b.Bytes(Encoding.Unicode.GetBytes(msg));
                b.Bytes(BVar("SqlServerStub")); b.Bytes(BVar("")); b.I32(1);
            });

            public void TypeInfo(SqlType t)
            {
                switch (t.Name)
                {
                    case "int": B(0x26); B(4); break;
                    case "tinyint": B(0x26); B(1); break;
                    case "smallint": B(0x26); B(2); break;
                    case "bigint": B(0x26); B(8); break;
                    case "bit": B(0x68); B(1); break;
                    case "decimal": B(0x6A); B(17); B(t.Prec is > 0 and <= 38 ? t.Prec : (byte)38); B(t.Scale); break;
                    case "float": B(0x6D); B(8); break;
                    case "datetime": B(0x6F); B(8); break;
                    case "uniqueidentifier": B(0x24); B(16); break;
                    case "varbinary": B(0xA5); U16(0xFFFF); break;
                    // Any other type name is described as nvarchar(max) with the fixed collation,
                    // whereas SQL Server reports each column's own type, length and collation.
                    default: B(0xE7); U16(0xFFFF); Bytes(Collation); break;
                }
            }

            public void Value(SqlType t, object v)
            {
                if (v == null)
                {
                    if (t.Name is "nvarchar" or "varbinary") I64(-1); else B(0);
                    return;
                }
                switch (v)
                {
                    case int i: B(4); I32(i); break;
                    case byte b: B(1); B(b); break;
                    case short h: B(2); U16((ushort)h); break;
                    case long l: B(8); I64(l); break;
                    case bool f: B(1); B(f ? (byte)1 : (byte)0); break;
                    case double d: B(8); Bytes(BitConverter.GetBytes(d)); break;
                    case Guid g: B(16); Bytes(g.ToByteArray()); break;
                    case decimal m:
                        B(17); B(m < 0 ? (byte)0 : (byte)1);
                        var mag = BigInteger.Abs(new BigInteger(m * (decimal)Math.Pow(10, t.Scale)));
                        var bytes = new byte[16];
                        mag.TryWriteBytes(bytes, out _, true);
                        Bytes(bytes);
                        break;
                    case DateTime dt:
                        int days = (dt.Date - new DateTime(1900, 1, 1)).Days;
                        long ticks = (long)Math.Round(dt.TimeOfDay.TotalMilliseconds * 0.3);
                        if (ticks >= 25920000) { days++; ticks = 0; }
                        B(8); I32(days); I32((int)ticks);
                        break;
                    default:
                        var data = v as byte[] ?? Encoding.Unicode.GetBytes((string)v);
                        I64(data.Length);
                        if (data.Length > 0) { I32(data.Length); Bytes(data); }
                        I32(0);
                        break;
                }
            }
        }
    }
}
