// SQL Server stand-in for this library's tests and example; it is not SQL Server. It listens on
// 127.0.0.1 and speaks the part of TDS 7.4 that System.Data.SqlClient uses for the library's
// calls (PRELOGIN, TLS 1.2 inside TDS, LOGIN7, SQL batches, RPC), and hands every statement to
// PostgreSQL through Npgsql, which does all the data work. Started by stubs/sqlserver.sh:
//   SqlServerStandIn PORT NPGSQL-CONNECTION-STRING CERTIFICATE.pem
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Npgsql;

var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
var cert = Session.MakeCertificate(args[2]);
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() =>
    {
        try { new Session(client.GetStream(), args[1], cert).Run(); }
        catch (Exception e) { Console.Error.WriteLine("stand-in: " + e.Message); }
        finally { client.Dispose(); }
    }).Start();
}

/// <summary>One client connection and the PostgreSQL connection behind it.</summary>
class Session(Stream stream, string pgBase, X509Certificate2 cert)
{
    const int PacketSize = 4096;
    NpgsqlConnection pg;

    /// <summary>A self-signed certificate for localhost; its PEM goes to pemPath for the client to trust.</summary>
    public static X509Certificate2 MakeCertificate(string pemPath)
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using var made = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        File.WriteAllText(pemPath + ".tmp", made.ExportCertificatePem());
        File.Move(pemPath + ".tmp", pemPath);
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }

    public void Run()
    {
        var (type, msg) = Read();
        if (type != 0x12) return;
        byte encrypt = 0;
        for (int i = 0; msg[i] != 0xFF; i += 5)
            if (msg[i] == 1) encrypt = msg[BinaryPrimitives.ReadUInt16BigEndian(msg.AsSpan(i + 1))];
        // Encryption is switched on only when the client asks for ON or REQ; any other request is
        // answered NOT_SUP and the whole session, login included, stays unencrypted, whereas SQL
        // Server with a certificate answers OFF and still encrypts the login packet.
        bool tls = encrypt == 1 || encrypt == 3;
        Send(PreloginReply(tls ? (byte)1 : (byte)2));
        if (tls)
        {
            var wrapped = new HandshakeStream(stream);
            var ssl = new SslStream(wrapped);
            ssl.AuthenticateAsServer(new SslServerAuthenticationOptions { ServerCertificate = cert, EnabledSslProtocols = SslProtocols.Tls12 });
            wrapped.Handshake = false;
            stream = ssl;
        }
        try
        {
            while (true)
            {
                (type, msg) = Read();
                if (msg == null) return;
                var w = new Tokens();
                try
                {
                    switch (type)
                    {
                        case 0x10:
                            if (!Login(msg, w)) { Send(w.ToArray()); return; }
                            break;
                        case 0x01: Batch(msg, w); break;
                        case 0x03: Rpc(msg, w); break;
                        // An attention is only acknowledged with a DONE carrying the attention
                        // bit; each request has already been answered in full, so nothing is
                        // cancelled, unlike SQL Server, which stops the running batch.
                        case 0x06: w.Done(0xFD, 0x20, 0); break;
                        default: continue;
                    }
                }
                catch (Exception e)
                {
                    w = new Tokens();
                    w.Fail(e);
                }
                Send(w.ToArray());
            }
        }
        finally { pg?.Dispose(); }
    }

    static byte[] PreloginReply(byte encrypt)
    {
        // VERSION, ENCRYPTION, INSTOPT, THREADID, MARS
        byte[][] options = { new byte[] { 16, 0, 0, 0, 0, 0 }, new[] { encrypt }, new byte[1], new byte[4], new byte[1] };
        var ms = new MemoryStream();
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            ms.Write(new[] { (byte)i, (byte)(offset >> 8), (byte)offset, (byte)0, (byte)options[i].Length });
            offset += options[i].Length;
        }
        ms.WriteByte(0xFF);
        foreach (var o in options) ms.Write(o);
        return ms.ToArray();
    }

    bool Login(byte[] m, Tokens w)
    {
        // Only the database name is read from LOGIN7; the user name and password are ignored, so
        // any credentials log in, while SQL Server checks them.
        string db = Encoding.Unicode.GetString(m, U16(m, 68), U16(m, 70) * 2);
        try
        {
            pg = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(pgBase) { Database = db }.ConnectionString);
            pg.Open();
        }
        catch (Exception e)
        {
            w.Fail(e);
            return false;
        }
        w.Sized(0xE3, t => { t.Write((byte)1); t.BVarchar(db); t.BVarchar(""); });
        w.Sized(0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(Ty.Collation); t.Write((byte)0); });
        w.Sized(0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0, 0, 4 }); t.BVarchar("SqlServerStandIn"); t.Write(new byte[] { 16, 0, 0, 0 }); });
        w.Done(0xFD, 0, 0);
        return true;
    }

    void Batch(byte[] m, Tokens w)
    {
        int skip = (int)U32(m, 0); // ALL_HEADERS
        using var cmd = new NpgsqlCommand(Encoding.Unicode.GetString(m, skip, m.Length - skip), pg);
        Results(cmd, w, 0xFD);
    }

    const string ParamsSql = @"
SELECT '@RETURN_VALUE' AS ""PARAMETER_NAME"", 4::int2 AS ""PARAMETER_TYPE"", 8::int2 AS ""MANAGED_DATA_TYPE"",
       NULL::int4 AS ""CHARACTER_MAXIMUM_LENGTH"", 0::int2 AS ""NUMERIC_PRECISION"", 0::int2 AS ""NUMERIC_SCALE""
 WHERE EXISTS (SELECT 1 FROM information_schema.routines WHERE routine_name = lower(@procedure_name))
UNION ALL
SELECT * FROM (
  SELECT '@' || p.parameter_name, (CASE p.parameter_mode WHEN 'IN' THEN 1 WHEN 'INOUT' THEN 2 ELSE 3 END)::int2,
         (CASE WHEN p.data_type = 'integer' THEN 8 WHEN p.data_type = 'bigint' THEN 0 WHEN p.data_type = 'smallint' THEN 16
               WHEN p.data_type = 'boolean' THEN 2 WHEN p.data_type = 'double precision' THEN 6 WHEN p.data_type = 'real' THEN 13
               WHEN p.data_type = 'numeric' THEN 5 WHEN p.data_type = 'money' THEN 9 WHEN p.data_type = 'uuid' THEN 14
               WHEN p.data_type = 'bytea' THEN 21 WHEN p.data_type = 'date' OR p.data_type LIKE 'timestamp%' THEN 4
               ELSE 12 END)::int2,
         NULL::int4, 38::int2, 10::int2
    FROM information_schema.parameters p JOIN information_schema.routines r USING (specific_schema, specific_name)
   WHERE r.routine_name = lower(@procedure_name) ORDER BY p.ordinal_position) x";

    void Rpc(byte[] m, Tokens w)
    {
        int p = (int)U32(m, 0); // ALL_HEADERS
        int n = U16(m, p);
        string name = null; // null: a procedure id, here sp_executesql (10)
        if (n == 0xFFFF) p += 4;
        else { name = Encoding.Unicode.GetString(m, p + 2, n * 2).Replace("[", "").Replace("]", ""); p += 2 + n * 2; }
        p += 2; // option flags
        var ps = new List<(string Name, byte Status, Ty Type, object Value)>();
        while (p < m.Length)
        {
            string pname = Encoding.Unicode.GetString(m, p + 1, m[p] * 2);
            p += 1 + m[p] * 2;
            byte status = m[p++];
            var ty = Ty.Read(m, ref p);
            ps.Add((pname, status, ty, ty.ReadValue(m, ref p)));
        }
        using var cmd = new NpgsqlCommand { Connection = pg };
        // sp_executesql's first two parameters are the statement and its declarations
        foreach (var a in name == null ? ps.Skip(2) : ps)
            cmd.Parameters.AddWithValue(a.Name.TrimStart('@'), a.Value);
        var outputs = new List<(int, object)>();
        if (name == null || name.EndsWith("sp_procedure_params_100_managed", StringComparison.OrdinalIgnoreCase))
        {
            cmd.CommandText = name == null ? (string)ps[0].Value : ParamsSql;
            Results(cmd, w, 0xFF);
        }
        else
        {
            cmd.CommandText = "CALL " + name + "(" + string.Join(", ", ps.Select(a => a.Name.TrimStart('@') + " => " + a.Name)) + ")";
            using var r = cmd.ExecuteReader();
            bool row = r.Read();
            for (int i = 0; i < ps.Count; i++)
                if ((ps[i].Status & 1) != 0)
                    outputs.Add((i, row ? r.GetValue(r.GetOrdinal(ps[i].Name.TrimStart('@'))) : DBNull.Value));
        }
        // The return status is always 0, not the value the procedure returned as in SQL Server.
        w.Write((byte)0x79); // RETURNSTATUS
        w.Write(0);
        foreach (var (i, value) in outputs)
        {
            w.Write((byte)0xAC); // RETURNVALUE
            w.Write((ushort)i);
            w.BVarchar(ps[i].Name);
            w.Write((byte)1);
            w.Write(0);
            w.Write((ushort)1);
            ps[i].Type.WriteInfo(w);
            ps[i].Type.WriteValue(w, value);
        }
        w.Done(0xFE, 0, 0);
    }

    /// <summary>Each result set as COLMETADATA, ROWs and a DONE, then a DONE with the row count.</summary>
    static void Results(NpgsqlCommand cmd, Tokens w, byte done)
    {
        using var r = cmd.ExecuteReader();
        do
        {
            if (r.FieldCount == 0) continue;
            var rows = new List<object[]>();
            while (r.Read())
            {
                var values = new object[r.FieldCount];
                r.GetValues(values);
                rows.Add(values);
            }
            var types = Enumerable.Range(0, r.FieldCount)
                .Select(i => Ty.ForColumn(r.GetFieldType(i), r.GetDataTypeName(i), rows.Select(x => x[i]))).ToArray();
            w.Write((byte)0x81);
            w.Write((ushort)types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                w.Write(0);
                // Every column gets these flags and user type 0, while SQL Server reports each
                // column's real nullability.
                w.Write((ushort)0x0005); // nullable, updatable
                types[i].WriteInfo(w);
                w.BVarchar(r.GetName(i));
            }
            foreach (var row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < types.Length; i++) types[i].WriteValue(w, row[i]);
            }
            w.Done(done, 0x11, rows.Count);
        } while (r.NextResult());
        w.Done(done, (ushort)(r.RecordsAffected >= 0 ? 0x10 : 0), Math.Max(0, r.RecordsAffected));
    }

    (byte, byte[]) Read()
    {
        var body = new MemoryStream();
        var header = new byte[8];
        do
        {
            try { stream.ReadExactly(header); }
            catch (EndOfStreamException) { return (0, null); }
            var data = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            stream.ReadExactly(data);
            body.Write(data);
        } while ((header[1] & 1) == 0);
        return (header[0], body.ToArray());
    }

    /// <summary>Sends a reply (type 4) in packets of at most PacketSize bytes.</summary>
    void Send(byte[] data)
    {
        int offset = 0;
        for (byte id = 1; ; id++)
        {
            int n = Math.Min(PacketSize - 8, data.Length - offset);
            var packet = new byte[n + 8];
            packet[0] = 4;
            packet[1] = (byte)(offset + n == data.Length ? 1 : 0);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)(n + 8));
            packet[6] = id;
            Array.Copy(data, offset, packet, 8, n);
            stream.Write(packet);
            offset += n;
            if (offset == data.Length) break;
        }
        stream.Flush();
    }

    static int U16(byte[] m, int p) => BinaryPrimitives.ReadUInt16LittleEndian(m.AsSpan(p));
    static uint U32(byte[] m, int p) => BinaryPrimitives.ReadUInt32LittleEndian(m.AsSpan(p));
}

/// <summary>Carries the TLS handshake inside TDS PRELOGIN packets; raw once Handshake is false.</summary>
class HandshakeStream(Stream inner) : Stream
{
    public bool Handshake = true;
    int left;

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (!Handshake) return inner.Read(buffer, offset, count);
        if (left == 0)
        {
            var header = new byte[8];
            inner.ReadExactly(header);
            left = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8;
        }
        int n = inner.Read(buffer, offset, Math.Min(count, left));
        left -= n;
        return n;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        if (Handshake)
        {
            var header = new byte[] { 0x12, 1, 0, 0, 0, 0, 1, 0 };
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), (ushort)(count + 8));
            inner.Write(header);
        }
        inner.Write(buffer, offset, count);
    }

    public override void Flush() => inner.Flush();
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}

/// <summary>A token stream under construction (TDS is little-endian).</summary>
class Tokens() : BinaryWriter(new MemoryStream())
{
    public byte[] ToArray() => ((MemoryStream)BaseStream).ToArray();

    public void BVarchar(string s)
    {
        Write((byte)s.Length);
        Write(Encoding.Unicode.GetBytes(s));
    }

    /// <summary>A token whose body follows a two-byte length.</summary>
    public void Sized(byte token, Action<Tokens> body)
    {
        var t = new Tokens();
        body(t);
        var bytes = t.ToArray();
        Write(token);
        Write((ushort)bytes.Length);
        Write(bytes);
    }

    public void Done(byte token, ushort status, long count)
    {
        Write(token);
        Write(status);
        Write((ushort)0);
        Write(count);
    }

    /// <summary>An ERROR token with the exception's message (PostgreSQL's own text), then a DONE with the error bit.</summary>
    public void Fail(Exception e)
    {
        string message = (e as PostgresException)?.MessageText ?? e.Message;
        Sized(0xAA, t =>
        {
            t.Write(50000);
            t.Write((byte)1);
            t.Write((byte)16);
            t.Write((ushort)message.Length);
            t.Write(Encoding.Unicode.GetBytes(message));
            t.BVarchar("SqlServerStandIn");
            t.BVarchar("");
            t.Write(1);
        });
        Done(0xFD, 0x02, 0);
    }
}

/// <summary>A TDS TYPE_INFO: how a parameter or column is sent, and its values read and written.</summary>
class Ty
{
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly DateTime Epoch = new DateTime(1900, 1, 1);
    public byte Type, Prec, Scale;
    public int Len;

    bool IsDecimal => Type is 0x6A or 0x6C;
    bool IsShortLen => Type is 0xA7 or 0xE7 or 0xA5 or 0xAD;
    bool IsLongLen => Type == 0x63;
    bool IsText => Type is 0xA7 or 0xE7 or 0x63;
    bool IsUnicode => Type is 0xE7 or 0x63;
    bool IsPlp => IsShortLen && Len == 0xFFFF;

    /// <summary>
    /// Chooses the wire type from the .NET type Npgsql returns, not the declared SQL type: numeric
    /// always goes as precision 38 with the largest scale among the fetched values (1.50 and 2.5
    /// give 2, no rows give 0), and text or any unmatched type as nvarchar(max), where SQL Server
    /// sends the declared type, length, precision and scale.
    /// </summary>
    public static Ty ForColumn(Type t, string pgType, IEnumerable<object> values)
    {
        if (t == typeof(short)) return new Ty { Type = 0x26, Len = 2 };
        if (t == typeof(int)) return new Ty { Type = 0x26, Len = 4 };
        if (t == typeof(long)) return new Ty { Type = 0x26, Len = 8 };
        if (t == typeof(bool)) return new Ty { Type = 0x68, Len = 1 };
        if (t == typeof(float)) return new Ty { Type = 0x6D, Len = 4 };
        if (t == typeof(double)) return new Ty { Type = 0x6D, Len = 8 };
        if (t == typeof(decimal) && pgType == "money") return new Ty { Type = 0x6E, Len = 8 };
        if (t == typeof(decimal))
            return new Ty { Type = 0x6A, Len = 17, Prec = 38, Scale = values.OfType<decimal>().Select(d => d.Scale).DefaultIfEmpty().Max() };
        if (t == typeof(DateTime)) return new Ty { Type = 0x6F, Len = 8 };
        if (t == typeof(Guid)) return new Ty { Type = 0x24, Len = 16 };
        if (t == typeof(byte[])) return new Ty { Type = 0xA5, Len = 0xFFFF };
        return new Ty { Type = 0xE7, Len = 0xFFFF };
    }

    public static Ty Read(byte[] m, ref int p)
    {
        var t = new Ty { Type = m[p++] };
        if (t.IsDecimal) { t.Len = m[p]; t.Prec = m[p + 1]; t.Scale = m[p + 2]; p += 3; }
        else if (t.IsShortLen) { t.Len = BitConverter.ToUInt16(m, p); p += 2; }
        else if (t.IsLongLen) { t.Len = BitConverter.ToInt32(m, p); p += 4; }
        else t.Len = m[p++];
        if (t.IsText) p += 5;
        return t;
    }

    public void WriteInfo(BinaryWriter w)
    {
        w.Write(Type);
        if (IsDecimal) { w.Write((byte)Len); w.Write(Prec); w.Write(Scale); }
        else if (IsShortLen) w.Write((ushort)Len);
        else if (IsLongLen) w.Write(Len);
        else w.Write((byte)Len);
        if (IsText) w.Write(Collation);
    }

    public object ReadValue(byte[] m, ref int p)
    {
        int n;
        if (IsPlp)
        {
            if (BitConverter.ToUInt64(m, p) == ulong.MaxValue) { p += 8; return DBNull.Value; }
            var data = new MemoryStream();
            for (p += 8; (n = BitConverter.ToInt32(m, p)) != 0; p += 4 + n) data.Write(m, p + 4, n);
            p += 4;
            return Decode(data.ToArray());
        }
        if (IsShortLen) { n = BitConverter.ToUInt16(m, p); p += 2; if (n == 0xFFFF) return DBNull.Value; }
        else if (IsLongLen) { n = BitConverter.ToInt32(m, p); p += 4; if (n == -1) return DBNull.Value; }
        else { n = m[p++]; if (n == 0) return DBNull.Value; }
        p += n;
        return Decode(m[(p - n)..p]);
    }

    object Decode(byte[] d)
    {
        switch (Type)
        {
            case 0x26:
                return d.Length switch { 1 => (short)d[0], 2 => BitConverter.ToInt16(d), 4 => (object)BitConverter.ToInt32(d), _ => BitConverter.ToInt64(d) };
            case 0x68: return d[0] != 0;
            case 0x6D: return d.Length == 4 ? (object)BitConverter.ToSingle(d) : BitConverter.ToDouble(d);
            case 0x6E: return (((long)BitConverter.ToInt32(d) << 32) | BitConverter.ToUInt32(d, 4)) / 10000m;
            case 0x6F: return Epoch.AddDays(BitConverter.ToInt32(d)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(d, 4) * 10 / 3.0));
            case 0x24: return new Guid(d);
            case 0x6A:
            case 0x6C:
                var mag = new byte[12];
                Array.Copy(d, 1, mag, 0, Math.Min(12, d.Length - 1));
                return new decimal(BitConverter.ToInt32(mag), BitConverter.ToInt32(mag, 4), BitConverter.ToInt32(mag, 8), d[0] == 0, Scale);
            case 0xA5: case 0xAD: return d;
            default: return (IsUnicode ? Encoding.Unicode : Encoding.Latin1).GetString(d);
        }
    }

    public void WriteValue(BinaryWriter w, object v)
    {
        byte[] d = v == null || v is DBNull ? null : Encode(v);
        if (IsPlp)
        {
            if (d == null) { w.Write(ulong.MaxValue); return; }
            w.Write((ulong)d.Length);
            if (d.Length > 0) { w.Write(d.Length); w.Write(d); }
            w.Write(0);
        }
        else if (IsShortLen) { w.Write((ushort)(d?.Length ?? 0xFFFF)); if (d != null) w.Write(d); }
        else if (IsLongLen) { w.Write(d?.Length ?? -1); if (d != null) w.Write(d); }
        else { w.Write((byte)(d?.Length ?? 0)); if (d != null) w.Write(d); }
    }

    byte[] Encode(object v)
    {
        switch (Type)
        {
            case 0x26:
                long x = Convert.ToInt64(v);
                return Len switch { 1 => new[] { (byte)x }, 2 => BitConverter.GetBytes((short)x), 4 => BitConverter.GetBytes((int)x), _ => BitConverter.GetBytes(x) };
            case 0x68: return new[] { (byte)(Convert.ToBoolean(v) ? 1 : 0) };
            case 0x6D: return Len == 4 ? BitConverter.GetBytes(Convert.ToSingle(v)) : BitConverter.GetBytes(Convert.ToDouble(v));
            case 0x6E:
                long money = (long)Math.Round(Convert.ToDecimal(v) * 10000);
                return [.. BitConverter.GetBytes((int)(money >> 32)), .. BitConverter.GetBytes((int)money)];
            case 0x6F:
                var t = Convert.ToDateTime(v);
                return [.. BitConverter.GetBytes((t.Date - Epoch).Days), .. BitConverter.GetBytes((uint)Math.Round(t.TimeOfDay.TotalMilliseconds * 0.3))];
            case 0x24: return (v is Guid g ? g : Guid.Parse(v.ToString())).ToByteArray();
            case 0x6A:
            case 0x6C:
                decimal dec = Math.Round(Convert.ToDecimal(v), Math.Min((int)Scale, 28));
                int[] bits = decimal.GetBits(dec);
                var unscaled = new BigInteger((uint)bits[0]) | new BigInteger((uint)bits[1]) << 32 | new BigInteger((uint)bits[2]) << 64;
                unscaled *= BigInteger.Pow(10, Scale - dec.Scale);
                var bytes = new byte[Len];
                bytes[0] = (byte)(dec < 0 ? 0 : 1);
                unscaled.TryWriteBytes(bytes.AsSpan(1), out _, isUnsigned: true);
                return bytes;
            case 0xA5: case 0xAD: return (byte[])v;
            default:
                string s = v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : v.ToString();
                return (IsUnicode ? Encoding.Unicode : Encoding.Latin1).GetBytes(s);
        }
    }
}
