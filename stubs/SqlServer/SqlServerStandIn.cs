// Stand-in for SQL Server: a TDS 7.4 server on 127.0.0.1 without TLS whose databases are SQLite
// databases created from schema.sql on first use.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace StandIn.SqlServer;

public sealed class SqlServerStandIn : IDisposable
{
    readonly TcpListener listener;
    readonly Dictionary<string, Database> databases = new(StringComparer.OrdinalIgnoreCase);
    readonly List<TcpClient> clients = [];
    readonly string schemaFile = Path.Combine(AppContext.BaseDirectory, "schema.sql");

    public int Port { get; }

    SqlServerStandIn(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        new Thread(Accept) { IsBackground = true }.Start();
    }

    /// <summary>Starts listening on 127.0.0.1; port 0 takes a free port.</summary>
    public static SqlServerStandIn Start(int port = 0) => new(port);

    public string ConnectionString(string database) =>
        $"Server=127.0.0.1,{Port};Database={database};User ID=sa;Password=stand-in;Encrypt=False";

    void Accept()
    {
        while (true)
        {
            TcpClient client;
            try { client = listener.AcceptTcpClient(); }
            catch { return; }
            client.NoDelay = true;
            lock (clients) clients.Add(client);
            new Thread(() => new Session(this, client).Run()) { IsBackground = true }.Start();
        }
    }

    /// <summary>
    /// Any database name opens here and is made from the schema file on first use, unlike SQL
    /// Server, where a login to a database that does not exist fails with error 4060.
    /// </summary>
    internal Database Open(string name)
    {
        lock (databases)
            return databases.TryGetValue(name, out var db) ? db : databases[name] = new Database(schemaFile);
    }

    public void Stop()
    {
        listener.Stop();
        lock (clients) foreach (var c in clients) c.Dispose();
        lock (databases) foreach (var db in databases.Values) db.Dispose();
    }

    public void Dispose() => Stop();

    /// <summary>One client connection; its session context lives as long as the connection, up to
    /// a reset by the connection pool.</summary>
    sealed class Session(SqlServerStandIn server, TcpClient client)
    {
        readonly NetworkStream net = client.GetStream();
        readonly Dictionary<string, object?> context = new(StringComparer.OrdinalIgnoreCase);
        int packetSize = 4096;
        Database? db;

        public void Run()
        {
            try
            {
                while (true)
                {
                    var (type, status, data) = Read();
                    var w = new TdsWriter();
                    // A reset here clears only the session context, while SQL Server's connection
                    // reset also drops temporary tables and restores SET options and other session
                    // state.
                    if (type is 0x01 or 0x03 && (status & 0x18) != 0) context.Clear();
                    switch (type)
                    {
                        case 0x12: PreLogin(w); break;
                        case 0x10: Login(data, w); break;
                        case 0x01 or 0x03:
                            var r = new TdsReader(data);
                            r.Pos = (int)r.U32(); // ALL_HEADERS
                            if (type == 0x01) db!.Execute(context, Cancelled, w, r.Chars((data.Length - r.Pos) / 2), new(), false);
                            else Rpc(r, w);
                            break;
                        case 0x06: w.Done(0xFD, 0x20, 0); break;
                        default: w.Done(0xFD, 0, 0); break;
                    }
                    Send(w);
                }
            }
            catch (Exception) { } // the client went away, or the connection broke
            finally { client.Dispose(); }
        }

        /// <summary>A client sends nothing while it waits for an answer but an ATTENTION.</summary>
        bool Cancelled() => net.DataAvailable;

        (byte, byte, byte[]) Read()
        {
            var body = new MemoryStream();
            var h = new byte[8];
            byte type = 0, status = 0;
            for (bool first = true; ; first = false)
            {
                net.ReadExactly(h);
                if (first) (type, status) = (h[0], h[1]);
                var part = new byte[(h[2] << 8 | h[3]) - 8];
                net.ReadExactly(part);
                body.Write(part);
                if ((h[1] & 1) != 0) return (type, status, body.ToArray());
            }
        }

        void Send(TdsWriter w)
        {
            var d = w.S.ToArray();
            byte id = 1;
            for (int off = 0; off < d.Length || off == 0; id++)
            {
                int n = Math.Min(packetSize - 8, d.Length - off);
                bool last = off + n >= d.Length;
                net.Write([0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id, 0]);
                net.Write(d, off, n);
                off += n;
                if (last) break;
            }
        }

        static void PreLogin(TdsWriter w)
        {
            // Options VERSION, ENCRYPTION (2 = not supported), INSTOPT, MARS, then their data.
            byte[][] data = [[16, 0, 0, 1, 0, 0], [2], [0], [0]];
            int offset = data.Length * 5 + 1;
            for (int i = 0; i < data.Length; i++)
            {
                w.U8(i == 3 ? 4 : i);
                w.U8(offset >> 8); w.U8(offset); w.U8(0); w.U8(data[i].Length);
                offset += data[i].Length;
            }
            w.U8(0xFF);
            foreach (var d in data) w.S.Write(d);
        }

        /// <summary>
        /// The user name and password are never read or checked here, unlike SQL Server, which
        /// refuses a login it cannot authenticate.
        /// </summary>
        void Login(byte[] d, TdsWriter w)
        {
            packetSize = Math.Clamp(BitConverter.ToInt32(d, 8), 512, 32767);
            var name = Encoding.Unicode.GetString(d, BitConverter.ToUInt16(d, 68), BitConverter.ToUInt16(d, 70) * 2);
            if (name == "") name = "master";
            try { db = server.Open(name); }
            catch (Exception e)
            {
                w.Message(true, 4060, $"Cannot open database \"{name}\": {e.Message}", 16);
                w.Done(0xFD, 2, 0);
                return;
            }
            w.LoginAck();
            w.EnvChange(1, name, "master");
            w.CollationChange();
            w.EnvChange(4, packetSize.ToString(), "4096");
            w.Done(0xFD, 0, 0);
        }

        /// <summary>An RPC request: sp_executesql (by name or id 10), sp_set_session_context, or a
        /// procedure of the schema file.</summary>
        void Rpc(TdsReader r, TdsWriter w)
        {
            int length = r.U16();
            // Only procedure id 10 is known here; SQL Server also runs others by id, such as
            // sp_prepare and sp_execute, which here get the name "?".
            var name = length == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "?") : r.Chars(length);
            name = Regex.Replace(name, @"^.*\.", "").Trim('[', ']');
            r.U16(); // option flags
            var prms = new List<(string Name, object? Value)>();
            while (r.More && r.Peek is not (0xFF or 0x80 or 0xFE))
            {
                var pn = r.BVarchar().TrimStart('@');
                var flags = r.U8();
                var v = r.Value(r.Type());
                prms.Add((pn, (flags & 0x02) != 0 ? null : v));
            }
            var named = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var (pn, v) in prms.Skip(2)) named[pn] = v;
                db!.Execute(context, Cancelled, w, prms[0].Value as string ?? "", named, true);
                return;
            }
            foreach (var (pn, v) in prms) named[pn] = v;
            if (name.Equals("sp_set_session_context", StringComparison.OrdinalIgnoreCase))
            {
                context[(named.GetValueOrDefault("key") ?? prms[0].Value)!.ToString()!] = named.TryGetValue("value", out var value) ? value : prms[1].Value;
                w.ReturnStatus(0);
                w.Done(0xFE, 0, 0);
                return;
            }
            db!.Execute(context, Cancelled, w, "", named, true, name);
        }
    }
}
