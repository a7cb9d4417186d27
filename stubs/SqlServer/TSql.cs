// Stand-in for Microsoft SQL Server: turns the T-SQL that DorraTor sends into SQLite, runs its
// batches (DECLARE/SET/IF, several statements, stored procedures) and types the results as SQL Server would.
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public enum SqlTip { Int, BigInt, Float, Bit, DateTime, NVarChar, Numeric }

    public sealed class Tok
    {
        public char Kind;      // i: name, v: @variable, s: 'text', n: number, o: operator or punctuation
        public string Text;
        public int Pos, End;
        public Tok(char kind, string text, int pos = 0, int end = 0) { Kind = kind; Text = text; Pos = pos; End = end; }
        public bool Is(string word) => (Kind == 'i' || Kind == 'o') && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
    }

    public sealed class SonucKumesi
    {
        public List<string> Adlar = new();
        public List<SqlTip> Tipler = new();
        public List<object?[]> Satirlar = new();
    }

    /// <summary>What one statement of a batch gave back: a result set, or the rows it touched.</summary>
    public sealed class Sonuc
    {
        public SonucKumesi? Kume;
        public long Sayi;
        public byte Komut;   // DONE's CurCmd: 0xC1 SELECT, 0xC3 INSERT, 0xC4 DELETE, 0xC5 UPDATE
    }

    public class TSqlHatasi : Exception
    {
        public int Numara;
        public TSqlHatasi(int numara, string mesaj) : base(mesaj) { Numara = numara; }
    }

    public static class TSql
    {
        public const string TarihBicimi = "yyyy-MM-dd HH:mm:ss.fff";
        static readonly string[] Baslayanlar = { "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "IF", "CREATE" };

        public static List<Tok> Parcala(string sql)
        {
            var list = new List<Tok>();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-') { while (i < sql.Length && sql[i] != '\n') i++; continue; }
                if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*') { int e = sql.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? sql.Length : e + 2; continue; }
                int bas = i;
                if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\''))
                {
                    if (c != '\'') i++;
                    var sb = new StringBuilder("'");
                    i++;
                    while (i < sql.Length)
                    {
                        if (sql[i] == '\'') { if (i + 1 < sql.Length && sql[i + 1] == '\'') { sb.Append("''"); i += 2; continue; } i++; break; }
                        sb.Append(sql[i++]);
                    }
                    list.Add(new Tok('s', sb.Append('\'').ToString(), bas, i));
                }
                else if (c == '[')
                {
                    // The name ends at the first ], while SQL Server reads ]] inside brackets as
                    // one literal ].
                    int e = sql.IndexOf(']', i);
                    list.Add(new Tok('i', sql.Substring(i + 1, e - i - 1), bas, e + 1));
                    i = e + 1;
                }
                else if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
                {
                    i++;
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '#' || sql[i] == '$')) i++;
                    string t = sql.Substring(bas, i - bas);
                    list.Add(c == '@' ? new Tok('v', t.ToUpperInvariant(), bas, i) : new Tok('i', t, bas, i));
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < sql.Length && char.IsDigit(sql[i + 1])))
                {
                    while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                    list.Add(new Tok('n', sql.Substring(bas, i - bas), bas, i));
                }
                else
                {
                    string iki = i + 1 < sql.Length ? sql.Substring(i, 2) : "";
                    string op = iki is "<=" or ">=" or "<>" or "!=" or "||" ? iki : c.ToString();
                    i += op.Length;
                    list.Add(new Tok('o', op, bas, i));
                }
            }
            return list;
        }

        public static string Birlestir(IEnumerable<Tok> toks)
        {
            var sb = new StringBuilder();
            Tok? once = null;
            foreach (var t in toks)
            {
                if (once != null && t.Text != "." && once.Text != ".") sb.Append(' ');
                sb.Append(t.Text);
                once = t;
            }
            return sb.ToString();
        }

        static int Kapanis(List<Tok> t, int ac)
        {
            int d = 0;
            for (int i = ac; i < t.Count; i++)
            {
                if (t[i].Text == "(" && t[i].Kind == 'o') d++;
                else if (t[i].Text == ")" && t[i].Kind == 'o' && --d == 0) return i;
            }
            throw new TSqlHatasi(102, "Incorrect syntax: missing ')'.");
        }

        /// <summary>Index of the first token at depth 0 from start that is one of the words, or -1.</summary>
        static int Bul(List<Tok> t, int start, int end, params string[] words)
        {
            int d = 0;
            for (int i = start; i < end; i++)
            {
                if (t[i].Text == "(" && t[i].Kind == 'o') d++;
                else if (t[i].Text == ")" && t[i].Kind == 'o') d--;
                else if (d == 0 && words.Any(t[i].Is)) return i;
            }
            return -1;
        }

        static List<List<Tok>> Virgulle(List<Tok> t, int start, int end)
        {
            var parts = new List<List<Tok>>();
            var cur = new List<Tok>();
            int d = 0;
            for (int i = start; i < end; i++)
            {
                if (t[i].Text == "(" && t[i].Kind == 'o') d++;
                else if (t[i].Text == ")" && t[i].Kind == 'o') d--;
                if (d == 0 && t[i].Text == "," && t[i].Kind == 'o') { parts.Add(cur); cur = new List<Tok>(); continue; }
                cur.Add(t[i]);
            }
            parts.Add(cur);
            return parts;
        }

        /// <summary>Splits a batch into statements: at ';' and where a statement keyword starts a new one.</summary>
        public static List<List<Tok>> Cumleler(List<Tok> toks)
        {
            var res = new List<List<Tok>>();
            var cur = new List<Tok>();
            int d = 0;
            foreach (var t in toks)
            {
                if (t.Kind == 'o' && t.Text == ";" && d == 0) { if (cur.Count > 0) res.Add(cur); cur = new List<Tok>(); continue; }
                if (d == 0 && cur.Count > 0 && t.Kind == 'i' && Baslayanlar.Any(t.Is) && YeniCumle(cur, t))
                {
                    res.Add(cur);
                    cur = new List<Tok>();
                }
                if (t.Kind == 'o' && t.Text == "(") d++;
                if (t.Kind == 'o' && t.Text == ")") d--;
                cur.Add(t);
            }
            if (cur.Count > 0) res.Add(cur);
            return res;
        }

        static bool YeniCumle(List<Tok> cur, Tok t)
        {
            var ilk = cur[0];
            var son = cur[^1];
            if (ilk.Is("IF")) return true;
            if (t.Is("SET")) return !ilk.Is("UPDATE");
            if (t.Is("SELECT"))
                return !(son.Is("UNION") || son.Is("ALL") || son.Is("EXCEPT") || son.Is("INTERSECT") || son.Text == "(" || (ilk.Is("INSERT") && !cur.Any(x => x.Is("VALUES"))));
            return true;
        }

        /// <summary>Rewrites one T-SQL statement into SQLite.</summary>
        public static List<Tok> Cevir(List<Tok> src)
        {
            var t = new List<Tok>(src);
            string? limit = null;
            for (int i = 0; i < t.Count; i++)
            {
                var k = t[i];
                if (k.Is("WITH") && i + 3 < t.Count && t[i + 1].Text == "(" && t[i + 2].Is("NOLOCK") && t[i + 3].Text == ")") { t.RemoveRange(i, 4); i--; continue; }
                // Only a bare number right after SELECT or DISTINCT becomes a LIMIT at the end of
                // the statement; TOP (n) and TOP @n, which SQL Server also accepts, are left as
                // they are.
                if (k.Is("TOP") && i > 0 && (t[i - 1].Is("SELECT") || t[i - 1].Is("DISTINCT")) && i + 1 < t.Count && t[i + 1].Kind == 'n') { limit = t[i + 1].Text; t.RemoveRange(i, 2); i--; continue; }
                if (k.Kind == 's' && k.Text.StartsWith("N'")) t[i] = new Tok('s', k.Text.Substring(1));
                if (k.Kind == 'i' && i + 1 < t.Count && t[i + 1].Text == "(")
                {
                    string ad = k.Text.ToUpperInvariant();
                    if (ad == "ISNULL") t[i] = new Tok('i', "IFNULL");
                    else if (ad == "SCOPE_IDENTITY") t[i] = new Tok('i', "last_insert_rowid");
                    else if (ad == "DATEPART" && i + 2 < t.Count && t[i + 2].Kind == 'i') t[i + 2] = new Tok('s', "'" + t[i + 2].Text.ToUpperInvariant() + "'");
                    else if (ad == "CAST")
                    {
                        int e = Kapanis(t, i + 1);
                        if (e - 2 > i && t[e - 2].Is("AS") && t[e - 1].Is("DATE")) { t[i] = new Tok('i', "date"); t.RemoveRange(e - 2, 2); }
                    }
                    else if (ad == "GETDATE" && i + 4 < t.Count && t[i + 2].Text == ")" && (t[i + 3].Text == "+" || t[i + 3].Text == "-"))
                    {
                        // datetime ± n adds days
                        int e = t[i + 4].Text == "(" ? Kapanis(t, i + 4) : i + 4;
                        var sure = t.GetRange(i + 4, e - i - 3);
                        var yeni = new List<Tok> { new('i', "DATEADDDAY"), new('o', "("), new('i', "GETDATE"), new('o', "("), new('o', ")"), new('o', ","), new('o', t[i + 3].Text), new('o', "(") };
                        yeni.AddRange(sure);
                        yeni.Add(new Tok('o', ")"));
                        yeni.Add(new Tok('o', ")"));
                        t.RemoveRange(i, e - i + 1);
                        t.InsertRange(i, yeni);
                    }
                }
                // Only a + with a quoted literal beside it becomes concatenation; adding two text
                // columns stays SQLite's numeric +, whereas SQL Server concatenates them.
                if (k.Kind == 'o' && k.Text == "+" && ((i > 0 && t[i - 1].Kind == 's') || (i + 1 < t.Count && t[i + 1].Kind == 's'))) t[i] = new Tok('o', "||");
            }
            for (int i = 0; i < t.Count; i++)
                if (t[i].Is("SELECT")) SecimListesi(t, i);
            if (t.Count > 0 && t[0].Is("UPDATE")) t = Guncelleme(t);
            if (t.Count > 1 && t[0].Is("CREATE") && t[1].Is("TABLE")) Tablo(t);
            if (limit != null) { t.Add(new Tok('i', "LIMIT")); t.Add(new Tok('n', limit)); }
            return t;
        }

        /// <summary>`alias = expr` in a select list becomes `expr AS alias`.</summary>
        static void SecimListesi(List<Tok> t, int sel)
        {
            var (bas, son) = SecimAraligi(t, sel);
            var ogeler = Virgulle(t, bas, son);
            if (!ogeler.Any(o => o.Count > 2 && o[0].Kind == 'i' && o[1].Text == "=")) return;
            var yeni = new List<Tok>();
            for (int j = 0; j < ogeler.Count; j++)
            {
                var o = ogeler[j];
                if (j > 0) yeni.Add(new Tok('o', ","));
                if (o.Count > 2 && o[0].Kind == 'i' && o[1].Text == "=")
                {
                    yeni.AddRange(o.Skip(2));
                    yeni.Add(new Tok('i', "AS"));
                    yeni.Add(o[0]);
                }
                else yeni.AddRange(o);
            }
            t.RemoveRange(bas, son - bas);
            t.InsertRange(bas, yeni);
        }

        /// <summary>Where the select list of the SELECT at sel starts (after DISTINCT) and ends.</summary>
        static (int bas, int son) SecimAraligi(List<Tok> t, int sel)
        {
            int bas = sel + 1;
            if (bas < t.Count && t[bas].Is("DISTINCT")) bas++;
            return (bas, SecimSonu(t, bas));
        }

        static int SecimSonu(List<Tok> t, int bas)
        {
            int d = 0;
            for (int i = bas; i < t.Count; i++)
            {
                if (t[i].Text == "(" && t[i].Kind == 'o') d++;
                else if (t[i].Text == ")" && t[i].Kind == 'o') { if (d == 0) return i; d--; }
                else if (d == 0 && (t[i].Is("FROM") || t[i].Is("UNION") || t[i].Is("WHERE") || t[i].Is("ORDER") || t[i].Is("GROUP") || t[i].Is("HAVING") || t[i].Is("LIMIT"))) return i;
            }
            return t.Count;
        }

        /// <summary>UPDATE alias SET alias.c = … FROM T alias [INNER] JOIN (…) AS X ON … WHERE … becomes SQLite's UPDATE T AS alias SET c = … FROM (…) AS X WHERE (…) AND (…).</summary>
        static List<Tok> Guncelleme(List<Tok> t)
        {
            int set = Bul(t, 0, t.Count, "SET");
            if (set < 0) return t;
            int from = Bul(t, set, t.Count, "FROM");
            int where = Bul(t, set, t.Count, "WHERE");
            int setSon = from >= 0 ? from : where >= 0 ? where : t.Count;
            var sonuc = new List<Tok>();
            var hedef = t[1];
            var fromKisim = from >= 0 ? t.GetRange(from + 1, (where >= 0 ? where : t.Count) - from - 1) : new List<Tok>();
            var kosul = new List<Tok>();
            if (fromKisim.Count >= 2 && fromKisim[0].Kind == 'i')
            {
                int a = fromKisim[1].Is("AS") ? 2 : 1;
                if (a < fromKisim.Count && string.Equals(fromKisim[a].Text, hedef.Text, StringComparison.OrdinalIgnoreCase))
                {
                    sonuc.AddRange(new[] { t[0], fromKisim[0], new Tok('i', "AS"), hedef });
                    var geri = fromKisim.Skip(a + 1).ToList();
                    if (geri.Count > 0 && geri[0].Is("INNER")) geri.RemoveAt(0);
                    if (geri.Count > 0 && geri[0].Is("JOIN")) geri.RemoveAt(0);
                    int on = Bul(geri, 0, geri.Count, "ON");
                    if (on >= 0) { kosul = geri.Skip(on + 1).ToList(); geri = geri.Take(on).ToList(); }
                    fromKisim = geri;
                }
            }
            if (sonuc.Count == 0) sonuc.AddRange(t.Take(2));
            sonuc.Add(t[set]);
            var atamalar = Virgulle(t, set + 1, setSon);
            for (int j = 0; j < atamalar.Count; j++)
            {
                var a = atamalar[j];
                if (j > 0) sonuc.Add(new Tok('o', ","));
                if (a.Count > 3 && a[1].Text == "." && a[3].Text == "=") a = a.Skip(2).ToList();
                sonuc.AddRange(a);
            }
            if (fromKisim.Count > 0) { sonuc.Add(new Tok('i', "FROM")); sonuc.AddRange(fromKisim); }
            var sart = where >= 0 ? t.Skip(where + 1).ToList() : new List<Tok>();
            if (kosul.Count > 0 || sart.Count > 0)
            {
                sonuc.Add(new Tok('i', "WHERE"));
                if (kosul.Count > 0) { sonuc.Add(new Tok('o', "(")); sonuc.AddRange(kosul); sonuc.Add(new Tok('o', ")")); }
                if (kosul.Count > 0 && sart.Count > 0) sonuc.Add(new Tok('i', "AND"));
                if (sart.Count > 0) { sonuc.Add(new Tok('o', "(")); sonuc.AddRange(sart); sonuc.Add(new Tok('o', ")")); }
            }
            return sonuc;
        }

        /// <summary>CREATE TABLE: int IDENTITY becomes SQLite's INTEGER rowid key; text columns compare case-insensitively.</summary>
        static void Tablo(List<Tok> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].Is("IDENTITY") && i + 1 < t.Count && t[i + 1].Text == "(")
                {
                    int e = Kapanis(t, i + 1);
                    // The seed and increment in IDENTITY(seed, increment) are dropped, so keys
                    // follow SQLite's rowid from 1 in steps of 1, whereas SQL Server honours both
                    // values.
                    t.RemoveRange(i, e - i + 1);
                    if (t[i - 1].Is("int")) t[i - 1] = new Tok('i', "INTEGER");
                    i--;
                }
                else if ((t[i].Is("nvarchar") || t[i].Is("varchar") || t[i].Is("nchar") || t[i].Is("char")) && i + 1 < t.Count && t[i + 1].Text == "(")
                {
                    int e = Kapanis(t, i + 1);
                    // SQLite's NOCASE folds only ASCII letters, so non-ASCII letters such as
                    // Turkish ones still compare case-sensitively, unlike SQL Server's
                    // case-insensitive collations.
                    t.InsertRange(e + 1, new[] { new Tok('i', "COLLATE"), new Tok('i', "NOCASE") });
                }
            }
        }

        public static SqlTip TipAdindan(string? ad)
        {
            string a = (ad ?? "").ToLowerInvariant();
            int p = a.IndexOf('(');
            if (p >= 0) a = a.Substring(0, p);
            return a.Trim() switch
            {
                "int" or "integer" or "smallint" or "tinyint" => SqlTip.Int,
                "bigint" => SqlTip.BigInt,
                "float" or "real" or "double" => SqlTip.Float,
                "bit" => SqlTip.Bit,
                "datetime" or "date" or "datetime2" or "smalldatetime" => SqlTip.DateTime,
                "numeric" or "decimal" => SqlTip.Numeric,
                _ => SqlTip.NVarChar,
            };
        }

        /// <summary>The SQL Server type of a select-list expression, or null for a plain column (whose declared type SQLite knows).</summary>
        public static SqlTip? IfadeTipi(List<Tok> e, Func<string, SqlTip?> sutunTipi)
        {
            if (e.Count >= 2 && e[^2].Is("AS")) e = e.Take(e.Count - 2).ToList();
            if (e.Count == 1 && e[0].Kind == 'i') return null;
            if (e.Count == 3 && e[1].Text == "." && e[2].Kind == 'i') return null;
            return Cikar(e, sutunTipi);
        }

        static SqlTip? Cikar(List<Tok> e, Func<string, SqlTip?> sutunTipi)
        {
            if (e.Count == 0) return null;
            if (e[0].Text == "(" && Kapanis(e, 0) == e.Count - 1)
                return e.Count > 1 && e[1].Is("SELECT") ? null : Cikar(e.GetRange(1, e.Count - 2), sutunTipi);
            if (e[0].Kind == 'i' && e.Count > 1 && e[1].Text == "(" && Kapanis(e, 1) == e.Count - 1)
            {
                var args = Virgulle(e, 2, e.Count - 1);
                switch (e[0].Text.ToUpperInvariant())
                {
                    case "COUNT": case "DATEPART": case "CHARINDEX": return SqlTip.Int;
                    case "LAST_INSERT_ROWID": return SqlTip.Numeric;
                    case "GETDATE": case "DATE": case "DATEADDDAY": return SqlTip.DateTime;
                    case "NEWID": return SqlTip.NVarChar;
                    case "CAST":
                        int a = Bul(e, 2, e.Count - 1, "AS");
                        return TipAdindan(e[a + 1].Text);
                    case "IFNULL": case "COALESCE": case "SUM": case "MAX": case "MIN": case "AVG":
                        foreach (var arg in args) { var tip = Cikar(arg, sutunTipi); if (tip != null) return tip; }
                        return null;
                }
                return null;
            }
            if (e[0].Is("CASE"))
            {
                int th = Bul(e, 1, e.Count, "THEN");
                int son = Bul(e, th + 1, e.Count, "WHEN", "ELSE", "END");
                return Cikar(e.GetRange(th + 1, son - th - 1), sutunTipi);
            }
            SqlTip? ilk = null;
            bool ondalik = false, metin = false;
            for (int i = 0; i < e.Count; i++)
            {
                SqlTip? tip = null;
                int ac = e[i].Text == "(" && e[i].Kind == 'o' ? i : e[i].Kind == 'i' && i + 1 < e.Count && e[i + 1].Text == "(" ? i + 1 : -1;
                if (ac >= 0)
                {
                    int k = Kapanis(e, ac);
                    tip = Cikar(e.GetRange(i, k - i + 1), sutunTipi);
                    i = k;
                }
                else if (e[i].Kind == 's' || e[i].Text == "||") metin = true;
                else if (e[i].Kind == 'i' && (i + 1 >= e.Count || e[i + 1].Text != ".")) tip = sutunTipi(e[i].Text);
                else if (e[i].Kind == 'n') tip = e[i].Text.Contains('.') ? SqlTip.Float : SqlTip.Int;
                if (tip == SqlTip.Float) ondalik = true;
                ilk ??= tip;
            }
            if (metin) return SqlTip.NVarChar;
            return ondalik ? SqlTip.Float : ilk;
        }

        public static List<List<Tok>> SecimOgeleri(List<Tok> t)
        {
            int sel = Bul(t, 0, t.Count, "SELECT");
            if (sel < 0) return new();
            var (bas, son) = SecimAraligi(t, sel);
            return Virgulle(t, bas, son);
        }

        public static object? Deger(object? v) => v switch
        {
            null => DBNull.Value,
            DateTime d => d.ToString(TarihBicimi, CultureInfo.InvariantCulture),
            bool b => b ? 1L : 0L,
            int i => (long)i,
            _ => v,
        };

        /// <summary>Converts a stored SQLite value to the .NET value of a SQL Server type.</summary>
        public static object? Donustur(object? v, SqlTip tip)
        {
            if (v == null || v is DBNull) return null;
            var ic = CultureInfo.InvariantCulture;
            try
            {
                switch (tip)
                {
                    case SqlTip.NVarChar: return v is double d ? d.ToString("R", ic) : Convert.ToString(v, ic);
                    case SqlTip.DateTime: return v is string s ? DateTime.Parse(s, ic) : null;
                    case SqlTip.Bit: return Convert.ToDouble(v, ic) != 0;
                }
                double x = Convert.ToDouble(v, ic);
                return tip switch
                {
                    SqlTip.Int => (object)(int)x,
                    SqlTip.BigInt => (long)x,
                    SqlTip.Numeric => (decimal)x,
                    _ => x,
                };
            }
            catch (FormatException) { return null; }
        }
    }

    /// <summary>One database: a SQLite file, opened once for all its sessions, with the T-SQL functions this code calls.</summary>
    public sealed class Veritabani : IDisposable
    {
        readonly SqliteConnection _conn;
        /// <summary>Held by the session whose transaction is open; another session's transaction waits for it.</summary>
        public readonly SemaphoreSlim Islem = new(1, 1);
        readonly Dictionary<string, Dictionary<string, SqlTip>> _tablolar = new(StringComparer.OrdinalIgnoreCase);

        public Veritabani(string dosya)
        {
            _conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dosya, Pooling = false }.ToString());
            _conn.Open();
            _conn.CreateFunction("GETDATE", () => DateTime.Now.ToString(TSql.TarihBicimi, CultureInfo.InvariantCulture));
            // NEWID gives upper-case text and is typed as nvarchar in results, while SQL Server
            // returns a uniqueidentifier.
            _conn.CreateFunction("NEWID", () => Guid.NewGuid().ToString().ToUpperInvariant());
            _conn.CreateFunction("DATEADDDAY", (string? d, double gun) => d == null ? null : DateTime.Parse(d, CultureInfo.InvariantCulture).AddDays(gun).ToString(TSql.TarihBicimi, CultureInfo.InvariantCulture));
            // DATEPART(DW, …) with @@DATEFIRST 7: Sunday is 1
            _conn.CreateFunction("DATEPART", (string parca, string? d) => d == null ? (int?)null : parca == "DW" ? (int)DateTime.Parse(d, CultureInfo.InvariantCulture).DayOfWeek + 1 : throw new TSqlHatasi(155, $"'{parca}' is not a recognized datepart option."));
            // Takes exactly two arguments, while SQL Server's CHARINDEX also accepts a start
            // position as a third argument.
            _conn.CreateFunction("CHARINDEX", (object? aranan, object? metin) => aranan == null || metin == null ? (int?)null : Convert.ToString(metin, CultureInfo.InvariantCulture)!.IndexOf(Convert.ToString(aranan, CultureInfo.InvariantCulture)!, StringComparison.OrdinalIgnoreCase) + 1);
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = "CREATE TABLE IF NOT EXISTS TDS_PROSEDURLER (AD TEXT PRIMARY KEY COLLATE NOCASE, GOVDE TEXT)";
            cmd.ExecuteNonQuery();
        }

        public void Dispose() => _conn.Dispose();

        SqlTip? SutunTipi(string sutun, List<Tok> cumle)
        {
            foreach (var t in cumle.Where(x => x.Kind == 'i'))
                if (Tablo(t.Text) is { } cols && cols.TryGetValue(sutun, out var tip)) return tip;
            return null;
        }

        Dictionary<string, SqlTip>? Tablo(string ad)
        {
            if (_tablolar.TryGetValue(ad, out var c)) return c;
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = "SELECT name, type FROM pragma_table_info($t)";
            cmd.Parameters.AddWithValue("$t", ad);
            using var r = cmd.ExecuteReader();
            var cols = new Dictionary<string, SqlTip>(StringComparer.OrdinalIgnoreCase);
            while (r.Read()) cols[r.GetString(0)] = TSql.TipAdindan(r.GetString(1));
            if (cols.Count == 0) return null;
            return _tablolar[ad] = cols;
        }

        /// <summary>SQL Server keeps a datetime, not the text it came as: after each write, the table's datetime columns hold TSql.TarihBicimi ('%Y-%m-%d %H:%M:%f' in SQLite).</summary>
        void TarihSutunlari(string tablo)
        {
            var sutunlar = Tablo(tablo)!.Where(s => s.Value == SqlTip.DateTime).Select(s => s.Key).ToList();
            if (sutunlar.Count == 0) return;
            string atamalar = string.Join(", ", sutunlar.Select(s => $"{s} = IFNULL(strftime('%Y-%m-%d %H:%M:%f', {s}), {s})"));
            // an UPDATE trigger only where the statement sets a datetime column, so totals recalculations do not fire it
            foreach (var (ad, olay) in new[] { ("INSERT", "INSERT"), ("UPDATE", "UPDATE OF " + string.Join(", ", sutunlar)) })
            {
                using var cmd = _conn.CreateCommand();
                cmd.CommandText = $"CREATE TRIGGER {tablo}_TARIH_{ad} AFTER {olay} ON {tablo} BEGIN UPDATE {tablo} SET {atamalar} WHERE rowid = NEW.rowid; END";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Runs a T-SQL batch with its parameters (names with '@', any case) and gives back each statement's result.</summary>
        public List<Sonuc> Calistir(string sql, Dictionary<string, object?> parametreler)
        {
            var degiskenler = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in parametreler) degiskenler[p.Key.ToUpperInvariant()] = p.Value;
            var sonuclar = new List<Sonuc>();
            var toks = TSql.Parcala(sql);
            if (toks.Count > 1 && toks[0].Is("CREATE") && (toks[1].Is("PROCEDURE") || toks[1].Is("PROC")))
            {
                ProsedurKaydet(sql, toks);
                return sonuclar;
            }
            bool atla = false;
            foreach (var c in TSql.Cumleler(toks))
            {
                if (atla) { atla = false; continue; }
                if (c[0].Is("DECLARE"))
                {
                    // Types are ignored and every declared variable starts as null; an initializer
                    // such as DECLARE @x int = 1 sets nothing here, while SQL Server assigns it.
                    for (int i = 1; i < c.Count; i++) if (c[i].Kind == 'v') degiskenler[c[i].Text] = null;
                }
                else if (c[0].Is("SET") && c.Count > 2 && c[1].Kind == 'v' && c[2].Text == "=")
                    degiskenler[c[1].Text] = Skaler(c.Skip(3), degiskenler);
                else if (c[0].Is("IF"))
                {
                    var kosul = new List<Tok> { new('i', "CASE"), new('i', "WHEN") };
                    kosul.AddRange(c.Skip(1));
                    kosul.AddRange(new Tok[] { new('i', "THEN"), new('n', "1"), new('i', "ELSE"), new('n', "0"), new('i', "END") });
                    // A false condition skips only the one statement that Cumleler split off next,
                    // while SQL Server's IF can govern a BEGIN…END block.
                    atla = Convert.ToInt64(Skaler(kosul, degiskenler)) == 0;
                }
                else sonuclar.Add(Cumle(c, degiskenler));
            }
            return sonuclar;
        }

        public string? Prosedur(string ad)
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = "SELECT GOVDE FROM TDS_PROSEDURLER WHERE AD = $ad";
            cmd.Parameters.AddWithValue("$ad", ad);
            return cmd.ExecuteScalar() as string;
        }

        void ProsedurKaydet(string sql, List<Tok> toks)
        {
            int i = toks.FindIndex(t => t.Is("AS"));
            int bas = toks[i + 1].Is("BEGIN") ? toks[i + 1].End : toks[i].End;
            int son = toks[^1].Is("END") && toks[i + 1].Is("BEGIN") ? toks[^1].Pos : sql.Length;
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = "INSERT OR REPLACE INTO TDS_PROSEDURLER (AD, GOVDE) VALUES ($ad, $govde)";
            cmd.Parameters.AddWithValue("$ad", toks[2].Text);
            cmd.Parameters.AddWithValue("$govde", sql.Substring(bas, son - bas));
            cmd.ExecuteNonQuery();
        }

        object? Skaler(IEnumerable<Tok> ifade, Dictionary<string, object?> degiskenler)
        {
            var c = new List<Tok> { new('i', "SELECT") };
            c.AddRange(ifade);
            var k = Cumle(c, degiskenler).Kume!;
            return k.Satirlar.Count > 0 ? k.Satirlar[0][0] : null;
        }

        SqliteCommand Komut(List<Tok> sqlite, Dictionary<string, object?> degiskenler)
        {
            var cmd = _conn.CreateCommand();
            cmd.CommandText = TSql.Birlestir(sqlite);
            foreach (var v in sqlite.Where(x => x.Kind == 'v').Select(x => x.Text).Distinct())
            {
                if (!degiskenler.TryGetValue(v, out var deger)) throw new TSqlHatasi(137, $"Must declare the scalar variable \"{v}\".");
                cmd.Parameters.AddWithValue(v, TSql.Deger(deger));
            }
            return cmd;
        }

        Sonuc Cumle(List<Tok> tsql, Dictionary<string, object?> degiskenler)
        {
            var sqlite = TSql.Cevir(tsql);
            using var cmd = Komut(sqlite, degiskenler);
            byte komut = tsql[0].Is("INSERT") ? (byte)0xC3 : tsql[0].Is("DELETE") ? (byte)0xC4 : tsql[0].Is("UPDATE") ? (byte)0xC5 : (byte)0xC1;
            try
            {
                using var r = cmd.ExecuteReader();
                if (r.FieldCount == 0)
                {
                    if (tsql[0].Is("CREATE")) { _tablolar.Clear(); if (tsql[1].Is("TABLE")) TarihSutunlari(tsql[2].Text); }
                    return new Sonuc { Sayi = Math.Max(r.RecordsAffected, 0), Komut = komut };
                }
                var kume = new SonucKumesi();
                var ogeler = TSql.SecimOgeleri(sqlite);
                bool yildiz = ogeler.Any(o => o.Count > 0 && o[^1].Text == "*");
                for (int i = 0; i < r.FieldCount; i++)
                {
                    kume.Adlar.Add(r.GetName(i));
                    SqlTip? tip = !yildiz && i < ogeler.Count ? TSql.IfadeTipi(ogeler[i], s => SutunTipi(s, sqlite)) : null;
                    kume.Tipler.Add(tip ?? TSql.TipAdindan(r.GetDataTypeName(i)));
                }
                while (r.Read())
                {
                    var satir = new object?[r.FieldCount];
                    for (int i = 0; i < satir.Length; i++) satir[i] = TSql.Donustur(r.GetValue(i), kume.Tipler[i]);
                    kume.Satirlar.Add(satir);
                }
                return new Sonuc { Kume = kume, Sayi = kume.Satirlar.Count, Komut = komut };
            }
            catch (SqliteException ex)
            {
                // SQLite code 19 covers every constraint failure, including NOT NULL, CHECK and
                // foreign keys, but always maps to 2627; SQL Server reports those as other numbers
                // such as 515 and 547, and all other errors here become 102.
                throw new TSqlHatasi(ex.SqliteErrorCode == 19 ? 2627 : 102, ex.Message);
            }
        }
    }
}
