// Stand-in for Microsoft SQL Server: a TDS 7.4 server on a loopback port, enough of the protocol for
// System.Data.SqlClient (PRELOGIN without encryption, LOGIN7, SQL batches, RPC, transaction manager requests), over SQLite files.
// The sessions of a database share its one SQLite connection, and SQLite has one writer: a transaction (begin, commit,
// rollback) is one SQLite transaction, a second session's transaction waits for it to end, and a session without
// a transaction that writes meanwhile writes inside it.
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    public sealed class TdsServer : IDisposable
    {
        readonly string _veriKlasoru;
        readonly object _kilit = new();
        readonly Dictionary<string, Veritabani> _acik = new();
        long _sonIslem;
        TcpListener? _dinleyici;

        public TdsServer(string veriKlasoru)
        {
            _veriKlasoru = Path.GetFullPath(veriKlasoru);
            Directory.CreateDirectory(_veriKlasoru);
        }

        public int Port => ((IPEndPoint)_dinleyici!.LocalEndpoint).Port;

        string? Dosya(string veritabani) =>
            Directory.GetFiles(_veriKlasoru, "*.db").FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), veritabani, StringComparison.OrdinalIgnoreCase));

        /// <summary>Creates a database from T-SQL scripts (batches separated by GO lines) unless its file exists.</summary>
        public void VeritabaniOlustur(string ad, params string[] betikler)
        {
            if (Dosya(ad) != null) return;
            using var db = new Veritabani(Path.Combine(_veriKlasoru, ad + ".db"));
            foreach (var betik in betikler)
                foreach (var parti in System.Text.RegularExpressions.Regex.Split(File.ReadAllText(betik), @"^\s*GO\s*$", System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    if (!string.IsNullOrWhiteSpace(parti)) db.Calistir(parti, new());
        }

        public void Baslat(int port)
        {
            _dinleyici = new TcpListener(IPAddress.Loopback, port);
            _dinleyici.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient istemci;
                    try { istemci = await _dinleyici.AcceptTcpClientAsync(); }
                    catch (Exception) { return; }
                    _ = Task.Run(() => Oturum(istemci));
                }
            });
        }

        public void Dispose()
        {
            _dinleyici?.Stop();
            lock (_kilit) foreach (var db in _acik.Values) db.Dispose();
        }

        // ---- packets ----

        static async Task<(byte tip, byte durum, byte[] veri)?> MesajOku(Stream s)
        {
            var govde = new MemoryStream();
            var baslik = new byte[8];
            byte tip = 0, ilkDurum = 0;
            bool ilk = true;
            while (true)
            {
                if (!await TamOku(s, baslik, 8)) return null;
                int uzunluk = BinaryPrimitives.ReadUInt16BigEndian(baslik.AsSpan(2));
                var parca = new byte[uzunluk - 8];
                if (!await TamOku(s, parca, parca.Length)) return null;
                if (ilk) { tip = baslik[0]; ilkDurum = baslik[1]; ilk = false; }
                govde.Write(parca);
                if ((baslik[1] & 0x01) != 0) return (tip, ilkDurum, govde.ToArray());
            }
        }

        static async Task<bool> TamOku(Stream s, byte[] buf, int n)
        {
            int okunan = 0;
            while (okunan < n)
            {
                int k = await s.ReadAsync(buf.AsMemory(okunan, n - okunan));
                if (k == 0) return false;
                okunan += k;
            }
            return true;
        }

        static async Task MesajYaz(Stream s, byte tip, byte[] veri, int paketBoyu)
        {
            int yer = 0;
            byte no = 1;
            do
            {
                int n = Math.Min(paketBoyu - 8, veri.Length - yer);
                var paket = new byte[n + 8];
                paket[0] = tip;
                paket[1] = (byte)(yer + n >= veri.Length ? 0x01 : 0x00);
                BinaryPrimitives.WriteUInt16BigEndian(paket.AsSpan(2), (ushort)(n + 8));
                paket[6] = no++;
                Array.Copy(veri, yer, paket, 8, n);
                await s.WriteAsync(paket);
                yer += n;
            } while (yer < veri.Length);
            await s.FlushAsync();
        }

        // ---- session ----

        async Task Oturum(TcpClient istemci)
        {
            using var _ = istemci;
            var s = istemci.GetStream();
            Veritabani? db = null;
            long islem = 0; // this session's transaction descriptor, 0 outside a transaction
            int paketBoyu = 4096;
            try
            {
                while (true)
                {
                    var m = await MesajOku(s);
                    if (m == null) return;
                    var (tip, durum, veri) = m.Value;
                    var w = new Yazici();
                    switch (tip)
                    {
                        // Encryption is always declined here, so the login travels in clear text,
                        // whereas SQL Server answers PRELOGIN by encrypting at least the LOGIN7
                        // packet.
                        case 0x12: // PRELOGIN: no encryption
                            await MesajYaz(s, 0x04, OnGirisCevabi(), paketBoyu);
                            continue;
                        case 0x10: // LOGIN7
                            int istenen = BinaryPrimitives.ReadInt32LittleEndian(veri.AsSpan(8));
                            string ad = Metin(veri, BinaryPrimitives.ReadUInt16LittleEndian(veri.AsSpan(68)), BinaryPrimitives.ReadUInt16LittleEndian(veri.AsSpan(70)));
                            if (ad == "") ad = "master";
                            string? dosya = Dosya(ad);
                            if (dosya == null)
                            {
                                w.Hata(4060, $"Cannot open database \"{ad}\" requested by the login. The login failed.", 11);
                                w.Done(0xFD, 0x02, 0, 0);
                                await MesajYaz(s, 0x04, w.Bayt(), paketBoyu);
                                return;
                            }
                            lock (_kilit) db = _acik.TryGetValue(dosya, out var acik) ? acik : _acik[dosya] = new Veritabani(dosya);
                            w.OrtamDegisikligi(1, ad, "master");
                            w.Harmanlama();
                            w.OrtamDegisikligi(4, istenen.ToString(CultureInfo.InvariantCulture), paketBoyu.ToString(CultureInfo.InvariantCulture));
                            w.GirisOnayi();
                            w.Done(0xFD, 0, 0, 0);
                            await MesajYaz(s, 0x04, w.Bayt(), paketBoyu);
                            paketBoyu = istenen;
                            continue;
                        case 0x01: // SQL batch
                        case 0x03: // RPC
                            if ((durum & 0x08) != 0) w.SifirlamaOnayi();
                            lock (_kilit)
                            {
                                if (tip == 0x01) Toplu(w, db!, veri);
                                else Rpc(w, db!, veri);
                            }
                            break;
                        case 0x0E: // transaction manager request: TM_BEGIN_XACT 5, TM_COMMIT_XACT 7, TM_ROLLBACK_XACT 8
                            if ((durum & 0x08) != 0) w.SifirlamaOnayi();
                            int istek = BinaryPrimitives.ReadUInt16LittleEndian(veri.AsSpan(BaslikAtla(veri)));
                            if (istek == 5 && islem == 0)
                            {
                                await db!.Islem.WaitAsync();
                                lock (_kilit) { db.Calistir("BEGIN", new()); islem = ++_sonIslem; }
                                w.IslemDegisikligi(8, islem, 0);
                            }
                            else if ((istek == 7 || istek == 8) && islem != 0)
                            {
                                lock (_kilit) IslemiBitir(db!, istek == 7);
                                w.IslemDegisikligi(istek == 7 ? (byte)9 : (byte)10, 0, islem);
                                islem = 0;
                            }
                            else w.Hata(3903, "The stand-in runs TM_BEGIN_XACT outside a transaction and TM_COMMIT_XACT or TM_ROLLBACK_XACT inside one, nothing else.", 16);
                            w.Done(0xFD, 0, 0, 0);
                            break;
                        // An attention packet (type 6, which SqlClient sends to cancel a command)
                        // or any other unknown type closes the session here, whereas SQL Server
                        // answers an attention with a DONE token that carries the attention flag.
                        default:
                            return;
                    }
                    await MesajYaz(s, 0x04, w.Bayt(), paketBoyu);
                }
            }
            catch (IOException) { }
            catch (SocketException) { }
            finally
            {
                // SQL Server rolls back the transaction of a session that ends
                if (islem != 0) lock (_kilit) IslemiBitir(db!, false);
            }
        }

        static void IslemiBitir(Veritabani db, bool onayla)
        {
            try { db.Calistir(onayla ? "COMMIT" : "ROLLBACK", new()); }
            finally { db.Islem.Release(); }
        }

        static byte[] OnGirisCevabi()
        {
            // options VERSION, ENCRYPTION (2 = not supported), INSTOPT, THREADID, MARS, then their data
            var secenekler = new (byte tip, byte[] veri)[]
            {
                (0, new byte[] { 16, 0, 0x10, 0x00, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (3, Array.Empty<byte>()), (4, new byte[] { 0 }),
            };
            var ms = new MemoryStream();
            int yer = secenekler.Length * 5 + 1;
            foreach (var (tip, veri) in secenekler)
            {
                ms.WriteByte(tip);
                ms.WriteByte((byte)(yer >> 8)); ms.WriteByte((byte)yer);
                ms.WriteByte((byte)(veri.Length >> 8)); ms.WriteByte((byte)veri.Length);
                yer += veri.Length;
            }
            ms.WriteByte(0xFF);
            foreach (var (_, veri) in secenekler) ms.Write(veri);
            return ms.ToArray();
        }

        static string Metin(byte[] b, int yer, int karakter) => Encoding.Unicode.GetString(b, yer, karakter * 2);

        // ---- requests ----

        static int BaslikAtla(byte[] veri) => BinaryPrimitives.ReadInt32LittleEndian(veri);

        void Toplu(Yazici w, Veritabani db, byte[] veri)
        {
            int yer = BaslikAtla(veri);
            string sql = Encoding.Unicode.GetString(veri, yer, veri.Length - yer);
            Sonuclar(w, () => db.Calistir(sql, new()), 0xFD);
        }

        void Rpc(Yazici w, Veritabani db, byte[] veri)
        {
            var r = new Okuyucu(veri, BaslikAtla(veri));
            int adUzunlugu = r.UShort();
            string ad = adUzunlugu == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "?") : r.Metin(adUzunlugu);
            r.UShort(); // option flags
            var parametreler = new List<(string ad, object? deger)>();
            string? eksik = null;
            while (r.Kalan > 0 && r.Bak() != 0xFF && r.Bak() != 0x80)
            {
                string pAd = r.Metin(r.Byte());
                if ((r.Byte() & 0x02) != 0) eksik ??= pAd; // fDefaultValue: SqlClient sends a parameter whose Value is null without a value
                parametreler.Add((pAd, r.Deger()));
            }
            Sonuclar(w, () =>
            {
                // A parameter sent with the default-value flag fails with 8178 here even for a
                // stored procedure, where SQL Server would use the procedure's declared default.
                if (eksik != null) throw new TSqlHatasi(8178, $"The parameterized query expects the parameter '{eksik}', which was not supplied.");
                if (ad.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                    return db.Calistir((string)parametreler[0].deger!, parametreler.Skip(2).ToDictionary(p => p.ad, p => p.deger, StringComparer.OrdinalIgnoreCase));
                string govde = db.Prosedur(ad) ?? throw new TSqlHatasi(2812, $"Could not find stored procedure '{ad}'.");
                return db.Calistir(govde, parametreler.ToDictionary(p => p.ad, p => p.deger, StringComparer.OrdinalIgnoreCase));
            }, 0xFF);
            // The return status is always 0 here, whereas SQL Server sends the value that the
            // procedure's RETURN statement gives.
            w.DonusDurumu(0);
            w.Done(0xFE, 0, 0, 0);
        }

        /// <summary>Writes each statement's result set and DONE token; an error becomes an ERROR token.</summary>
        static void Sonuclar(Yazici w, Func<List<Sonuc>> calistir, byte doneToken)
        {
            try
            {
                var liste = calistir();
                for (int i = 0; i < liste.Count; i++)
                {
                    var s = liste[i];
                    if (s.Kume != null) w.Kume(s.Kume);
                    bool son = i == liste.Count - 1 && doneToken == 0xFD;
                    w.Done(doneToken, (ushort)(0x10 | (son ? 0 : 0x01)), s.Komut, s.Sayi);
                }
                if (liste.Count == 0 && doneToken == 0xFD) w.Done(0xFD, 0, 0, 0);
            }
            catch (Exception ex)
            {
                int no = ex is TSqlHatasi h ? h.Numara : 50000;
                w.Hata(no, ex.Message, 16);
                w.Done(doneToken, 0x02, 0, 0);
            }
        }

        // ---- token stream reading and writing ----

        sealed class Okuyucu
        {
            readonly byte[] _b;
            int _y;
            public Okuyucu(byte[] b, int y) { _b = b; _y = y; }
            public int Kalan => _b.Length - _y;
            public byte Bak() => _b[_y];
            public byte Byte() => _b[_y++];
            public int UShort() { int v = BinaryPrimitives.ReadUInt16LittleEndian(_b.AsSpan(_y)); _y += 2; return v; }
            public string Metin(int karakter) { var s = Encoding.Unicode.GetString(_b, _y, karakter * 2); _y += karakter * 2; return s; }
            byte[] Al(int n) { var a = _b.AsSpan(_y, n).ToArray(); _y += n; return a; }

            /// <summary>A parameter's TYPE_INFO and value: the types SqlClient sends for string, int, long, double, bool, DateTime and DBNull.</summary>
            public object? Deger()
            {
                byte tip = Byte();
                switch (tip)
                {
                    case 0xE7:
                        int max = UShort();
                        _y += 5; // collation
                        byte[]? veri;
                        if (max == 0xFFFF)
                        {
                            ulong toplam = BinaryPrimitives.ReadUInt64LittleEndian(_b.AsSpan(_y)); _y += 8;
                            if (toplam == ulong.MaxValue) return null;
                            var ms = new MemoryStream();
                            int parca;
                            while ((parca = BinaryPrimitives.ReadInt32LittleEndian(_b.AsSpan(_y))) != 0) { _y += 4; ms.Write(Al(parca)); }
                            _y += 4;
                            veri = ms.ToArray();
                        }
                        else
                        {
                            int n = UShort();
                            veri = n == 0xFFFF ? null : Al(n);
                        }
                        return veri == null ? null : Encoding.Unicode.GetString(veri);
                    case 0x26: case 0x6D: case 0x68: case 0x6F:
                        Byte();
                        int uz = Byte();
                        if (uz == 0) return null;
                        var d = Al(uz);
                        return tip switch
                        {
                            0x26 => uz == 4 ? BinaryPrimitives.ReadInt32LittleEndian(d) : BinaryPrimitives.ReadInt64LittleEndian(d),
                            0x6D => BitConverter.ToDouble(d),
                            0x68 => d[0] != 0,
                            _ => new DateTime(1900, 1, 1).AddDays(BinaryPrimitives.ReadInt32LittleEndian(d)).AddMilliseconds(BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(4)) * 10.0 / 3),
                        };
                    default:
                        // Parameters of other TDS types, such as decimal or varbinary, fail in
                        // this stub, while SQL Server accepts them.
                        throw new TSqlHatasi(8016, $"The stand-in does not read parameters of TDS type 0x{tip:X2}.");
                }
            }
        }

        sealed class Yazici
        {
            readonly MemoryStream _m = new();
            public byte[] Bayt() => _m.ToArray();
            void B(byte b) => _m.WriteByte(b);
            void U16(int v) { Span<byte> s = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(s, (ushort)v); _m.Write(s); }
            void I32(int v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(s, v); _m.Write(s); }
            void I64(long v) { Span<byte> s = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(s, v); _m.Write(s); }
            void BMetin(string s) { B((byte)s.Length); _m.Write(Encoding.Unicode.GetBytes(s)); }

            // SQL_Latin1_General_CP1_CI_AS
            static readonly byte[] Harman = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
            void Uzunluklu(byte token, Action<Yazici> yaz) { var y = new Yazici(); yaz(y); var b = y.Bayt(); B(token); U16(b.Length); _m.Write(b); }

            public void Done(byte token, ushort durum, byte komut, long sayi) { B(token); U16(durum); U16(komut); I64(sayi); }
            public void DonusDurumu(int v) { B(0x79); I32(v); }
            public void OrtamDegisikligi(byte tip, string yeni, string eski) => Uzunluklu(0xE3, y => { y.B(tip); y.BMetin(yeni); y.BMetin(eski); });
            // ENVCHANGE 8 (begin: new value the descriptor), 9 (commit) and 10 (rollback: old value the descriptor)
            public void IslemDegisikligi(byte tip, long yeni, long eski) => Uzunluklu(0xE3, y =>
            {
                y.B(tip);
                if (yeni != 0) { y.B(8); y.I64(yeni); } else y.B(0);
                if (eski != 0) { y.B(8); y.I64(eski); } else y.B(0);
            });
            public void SifirlamaOnayi() => Uzunluklu(0xE3, y => { y.B(18); y.B(0); y.B(0); });
            public void Harmanlama() => Uzunluklu(0xE3, y => { y.B(7); y.B(5); y._m.Write(Harman); y.B(0); });
            public void GirisOnayi() => Uzunluklu(0xAD, y => { y.B(1); y._m.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); y.BMetin("DorraTor SQL Server stand-in"); y._m.Write(new byte[] { 16, 0, 0, 0 }); });

            public void Hata(int no, string mesaj, byte sinif) => Uzunluklu(0xAA, y =>
            {
                y.I32(no); y.B(1); y.B(sinif);
                y.U16(mesaj.Length); y._m.Write(Encoding.Unicode.GetBytes(mesaj));
                y.BMetin("127.0.0.1"); y.BMetin(""); y.I32(1);
            });

            public void Kume(SonucKumesi k)
            {
                B(0x81);
                U16(k.Adlar.Count);
                for (int i = 0; i < k.Adlar.Count; i++)
                {
                    I32(0);
                    U16(0x0001); // nullable
                    switch (k.Tipler[i])
                    {
                        case SqlTip.Int: B(0x26); B(4); break;
                        case SqlTip.BigInt: B(0x26); B(8); break;
                        case SqlTip.Float: B(0x6D); B(8); break;
                        case SqlTip.Bit: B(0x68); B(1); break;
                        case SqlTip.DateTime: B(0x6F); B(8); break;
                        case SqlTip.Numeric: B(0x6C); B(17); B(38); B(0); break;
                        // Every column type other than the six above is described as
                        // NVARCHAR(4000), unlike SQL Server, which describes each column with its
                        // declared type.
                        default: B(0xE7); U16(8000); _m.Write(Harman); break;
                    }
                    BMetin(k.Adlar[i]);
                }
                foreach (var satir in k.Satirlar)
                {
                    B(0xD1);
                    for (int i = 0; i < satir.Length; i++) Hucre(k.Tipler[i], satir[i]);
                }
            }

            void Hucre(SqlTip tip, object? v)
            {
                if (v == null) { if (tip == SqlTip.NVarChar) U16(0xFFFF); else B(0); return; }
                switch (tip)
                {
                    case SqlTip.Int: B(4); I32((int)v); break;
                    case SqlTip.BigInt: B(8); I64((long)v); break;
                    case SqlTip.Float: B(8); I64(BitConverter.DoubleToInt64Bits((double)v)); break;
                    case SqlTip.Bit: B(1); B((bool)v ? (byte)1 : (byte)0); break;
                    case SqlTip.DateTime:
                        var d = (DateTime)v;
                        B(8); I32((d.Date - new DateTime(1900, 1, 1)).Days); I32((int)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3));
                        break;
                    case SqlTip.Numeric:
                        // The fraction is dropped and the column is described as numeric(38,0), so
                        // 12.75 comes back as 12, whereas SQL Server keeps the declared scale.
                        var dec = decimal.Truncate((decimal)v);
                        var bits = decimal.GetBits(dec);
                        B(17); B(dec < 0 ? (byte)0 : (byte)1);
                        I32(bits[0]); I32(bits[1]); I32(bits[2]); I32(0);
                        break;
                    default:
                        var s = (string)v;
                        // Text is cut to its first 4000 characters here, where SQL Server returns
                        // the whole value of an nvarchar(max) column.
                        if (s.Length > 4000) s = s.Substring(0, 4000);
                        U16(s.Length * 2); _m.Write(Encoding.Unicode.GetBytes(s));
                        break;
                }
            }
        }
    }
}
