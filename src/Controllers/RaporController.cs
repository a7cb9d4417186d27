/*
 * Serves read-only reporting endpoints for a salesperson over SQL Server. Each action first checks
 * the caller's code and license number against PLASIYERLER through AuthenticateUser, then runs one
 * or two parameterized queries and returns counts, a sum or a list of rows through Ok. The target
 * database is chosen per request: the sirketAdi argument replaces the text "MOBILTEG" inside the
 * configured connection string, so one template reaches a different database for each company
 * name. Each action opens its own connection after AuthenticateUser has opened and closed another,
 * and no state is shared between requests except the injected configuration. Any exception inside
 * an action becomes a 500 response carrying the exception message.
 */
using DorraTor.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace DorraTor.Controllers
{
    /// <summary>
    /// With [ApiController] and this route template, each action is reached at api/Rapor/ plus the
    /// segment in its HttpGet attribute, and simple parameters such as kullaniciAdi, gun or the two
    /// dates bind from the query string by name. A value that cannot be converted, such as gun=abc,
    /// fails model validation, and the framework answers 400 before the action body runs.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class RaporController : ControllerBase
    {
        /// <summary>
        /// This is the only field. It supplies the "MOBILTEG" connection string template, which
        /// every action and AuthenticateUser read again on each call; nothing derived from it is
        /// cached.
        /// </summary>
        private readonly IConfiguration _configuration;

        public RaporController(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Returns true when the company database named by sirketAdi holds at least one active
        /// PLASIYERLER row matching both the code and the license number. It opens its own
        /// short-lived connection, separate from the one the calling action opens afterwards. It
        /// catches nothing, so a connection or query failure surfaces in the caller's try block as
        /// a 500 rather than as a 401.
        /// </summary>
        private async Task<bool> AuthenticateUser(string kullaniciAdi, string lisansNumarasi, string sirketAdi)
        {
            // sirketAdi is spliced into connection-string text, where ';' separates keywords, '='
            // separates a key from its value and quotes delimit values. A name containing any of
            // these four characters is refused outright, and the caller answers 401. A null name
            // passes this check.
            if (sirketAdi != null && sirketAdi.IndexOfAny(new[] { ';', '=', '\'', '"' }) >= 0)
            {
                return false;
            }

            // Both credentials must match the same row, and AKTIF = 1 excludes deactivated
            // salespeople even when the code and license are correct.
            string query = "SELECT COUNT(*) FROM PLASIYERLER WHERE PLASIYERKODU = @KullaniciAdi AND LISANSNUMARASI = @LisansNumarasi AND AKTIF = 1";
            // Replace swaps every case-sensitive occurrence of "MOBILTEG" in the template. For
            // example, a template holding Database=MOBILTEG and a name FIRMA1 yields
            // Database=FIRMA1. If sirketAdi is null, .NET's Replace removes the placeholder text
            // instead of inserting anything.
            string connectionString = _configuration.GetConnectionString("MOBILTEG").Replace("MOBILTEG", sirketAdi);

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                using (SqlCommand cmd = new SqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);
                    cmd.Parameters.AddWithValue("@LisansNumarasi", lisansNumarasi);

                    await conn.OpenAsync();
                    // COUNT(*) always yields one non-null int, so the unboxing cast holds. Testing
                    // for more than zero rather than exactly one lets duplicate matching rows
                    // still authenticate.
                    int count = (int)await cmd.ExecuteScalarAsync();
                    return count > 0;
                }
            }
        }

        /// <summary>
        /// Returns two counts for weekday number gun: the number of ROTA rows that list that day
        /// for the salesperson, and the number of distinct customers visited on the calendar date
        /// in the current week that gun maps to.
        /// </summary>
        [HttpGet("GetRotaZiyaretByGun")]
        public async Task<IActionResult> GetRotaZiyaretByGun(string kullaniciAdi, string lisansNumarasi, string sirketAdi, int gun)
        {
            try
            {
                // Authentication runs inside the try, so a database error during the credential
                // check also ends in the 500 branch below.
                bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
                if (!isAuthenticated)
                {
                    return Unauthorized("Kullanıcı doğrulaması başarısız.");
                }

                // The same derivation as in AuthenticateUser. The character check there has
                // already accepted this sirketAdi, so the report connects to the same database the
                // credentials were checked in.
                string connectionString = _configuration.GetConnectionString("MOBILTEG").Replace("MOBILTEG", sirketAdi);
                // CHARINDEX matches when the text of @Gun occurs anywhere in ZIYARETGUNLERI. For
                // example, with gun=3 and a row holding "1,3,5", CHARINDEX returns 3, which is
                // greater than 0, so the row is counted.
                string rotaQuery = @"SELECT ROTASAYISI = COUNT(*) 
                                 FROM ROTA R WITH(NOLOCK)
                                 WHERE R.PLASIYERKODU = @KullaniciAdi AND CHARINDEX(@Gun, R.ZIYARETGUNLERI) > 0";
                // gun is an int, so the text spliced into the batch is only its digits and an
                // optional minus sign. The batch declares its own @Gun from that literal instead
                // of receiving it as a parameter.
                string ziyaretQuery = "declare @Gun int\r\ndeclare @Bugun int\r\nDeclare @ArananTarih Date\r\nset @Gun=" + gun.ToString() + "\r\n";
                  // DATEPART(DW) depends on the session's DATEFIRST setting. Under DATEFIRST 7,
                  // the us_english default, Sunday..Saturday give 1..7, so @Bugun runs 0..6. If
                  // today is Wednesday (@Bugun=3), gun=1 sets the date to GETDATE()-2, the Monday,
                  // and gun=5 sets it to GETDATE()+2, the Friday. The date is compared without its
                  // time, and COUNT(DISTINCT) counts a customer visited twice that day once.
                  ziyaretQuery += "set @Bugun =DATEPART ( DW , GETDATE()) -1\r\nif @Gun=@Bugun set @ArananTarih=GETDATE()\r\nif @Gun<@Bugun set @ArananTarih =GETDATE()-(@Bugun-@Gun)\r\nif @Gun>@Bugun set @ArananTarih =GETDATE()+(@Gun-@Bugun)\r\nSELECT ZIYARETSAYISI=COUNT(DISTINCT MUSTERIKODU) FROM ZIYARET WITH(NOLOCK) where  CAST(TARIH AS DATE)=CAST(@ArananTarih AS DATE) AND PLASIYERKODU = @KullaniciAdi";

                // Both commands share this one connection. Each ExecuteScalarAsync is awaited and
                // has finished reading before the next command starts.
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync();

                    SqlCommand rotaCmd = new SqlCommand(rotaQuery, conn);
                    rotaCmd.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);              
                    // gun is passed as a string, so the parameter is sent as text, which matches
                    // the CHARINDEX substring search in rotaQuery.
                    rotaCmd.Parameters.AddWithValue("@Gun", gun.ToString());
                    int rotaSayisi = (int)await rotaCmd.ExecuteScalarAsync();

                    // Only @KullaniciAdi is added. The batch itself declares @Gun, and a parameter
                    // with the same name would collide with that DECLARE and fail the batch.
                    SqlCommand ziyaretCmd = new SqlCommand(ziyaretQuery, conn);
                    ziyaretCmd.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);

                    // ExecuteScalar takes the first column of the first row of the first result
                    // set. The DECLARE, SET and IF statements produce no result set, so the value
                    // is the final SELECT's distinct-customer count.
                    int ziyaretSayisi = (int)await ziyaretCmd.ExecuteScalarAsync();

                    // The anonymous object is serialized as-is; RotaSayisi and ZiyaretSayisi come
                    // from separate queries and are not reconciled with each other.
                    var result = new
                    {
                        RotaSayisi = rotaSayisi,
                        ZiyaretSayisi = ziyaretSayisi
                    };

                    return Ok(result);
                }
            }
            catch (Exception ex)
            {
                // Every exception raised in the try, including those from authentication, SQL or
                // the casts, becomes a 500 whose body includes the raw exception message.
                return StatusCode(500, $"Bir hata oluştu: {ex.Message}");
            }
        }

        /// <summary>
        /// The date-range counterpart of GetRotaZiyaretByGun. Here ROTA is filtered on its own
        /// TARIH column between the two dates instead of on weekday text, and visits are counted
        /// over the whole range.
        /// </summary>
        [HttpGet("GetRotaZiyaretByTarihAraligi")]
        public async Task<IActionResult> GetRotaZiyaretByTarihAraligi(string kullaniciAdi, string lisansNumarasi, string sirketAdi, DateTime baslangicTarihi, DateTime bitisTarihi)
        {
            try
            {
                bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
                if (!isAuthenticated)
                {
                    return Unauthorized("Kullanıcı doğrulaması başarısız.");
                }

                string connectionString = _configuration.GetConnectionString("MOBILTEG").Replace("MOBILTEG", sirketAdi);
                // BETWEEN includes both ends, and the DateTime parameters carry a time of day. An
                // end value at midnight therefore matches only rows stamped exactly at midnight on
                // that day, and later times on that day fall outside the range.
                string rotaQuery = @"SELECT ROTASAYISI=COUNT(*) 
                                FROM ROTA R WITH(NOLOCK) 
                                WHERE R.PLASIYERKODU = @KullaniciAdi AND TARIH BETWEEN @BaslangicTarihi AND @BitisTarihi";
                // COUNT(DISTINCT MUSTERIKODU) over the whole range counts a customer visited on
                // three different days as one.
                string ziyaretQuery = @"SELECT ZIYARETSAYISI =COUNT(DISTINCT MUSTERIKODU) 
                                    FROM ZIYARET WITH(NOLOCK) 
                                    WHERE PLASIYERKODU=@KullaniciAdi and TARIH BETWEEN @BaslangicTarihi AND @BitisTarihi";

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync();

                    // The two commands run one after the other on the open connection with
                    // identical date parameters, so both counts cover the same window.
                    SqlCommand rotaCmd = new SqlCommand(rotaQuery, conn);
                    rotaCmd.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);                   
                    rotaCmd.Parameters.AddWithValue("@BaslangicTarihi", baslangicTarihi);
                    rotaCmd.Parameters.AddWithValue("@BitisTarihi", bitisTarihi);
                    // COUNT(*) always returns an int row, even for an empty range, so the cast
                    // yields 0 rather than failing.
                    int rotaSayisi = (int)await rotaCmd.ExecuteScalarAsync();

                    SqlCommand ziyaretCmd = new SqlCommand(ziyaretQuery, conn);
                    ziyaretCmd.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);
                    ziyaretCmd.Parameters.AddWithValue("@BaslangicTarihi", baslangicTarihi);
                    ziyaretCmd.Parameters.AddWithValue("@BitisTarihi", bitisTarihi);
                    int ziyaretSayisi = (int)await ziyaretCmd.ExecuteScalarAsync();

                    var result = new
                    {
                        RotaSayisi = rotaSayisi,
                        ZiyaretSayisi = ziyaretSayisi
                    };

                    return Ok(result);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Bir hata oluştu: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the summed ALACAK of today's TAHSILAT movements for the salesperson. The query
        /// takes "today" from the database server's GETDATE(), not from any request value.
        /// </summary>
        [HttpGet("GetTahsilatByGun")]
        public async Task<IActionResult> GetTahsilatByGun(string kullaniciAdi, string lisansNumarasi, string sirketAdi, int gun)
        {
            try
            {
                bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
                if (!isAuthenticated)
                {
                    return Unauthorized("Kullanıcı doğrulaması başarısız.");
                }

                string connectionString = _configuration.GetConnectionString("MOBILTEG").Replace("MOBILTEG", sirketAdi);
                // The inner query gathers ALACAK values from both tables. UNION ALL keeps
                // duplicates, so two separate collections of 100 sum to 200 instead of collapsing
                // to one 100. CAST to DATE compares only the day part. Rows from the second table
                // must also have AKTARILDI=0 and IPTAL=0, while rows from the first are filtered
                // only by salesperson, day and type. When no rows match, SUM is NULL and ISNULL
                // returns 0.
                string tahsilatQuery = @"SELECT TAHSILATTOPLAMI=ISNULL(SUM(T1.ALACAK),0) FROM (SELECT CH.ALACAK FROM CARIHAREKETLER CH 
                                     WHERE CH.PLASIYERKODU = @KullaniciAdi 
                                     AND CAST(CH.TARIH AS DATE) = CAST(GETDATE() AS DATE) AND EVRAKTIPI='TAHSILAT'
									 UNION ALL
									 SELECT TAHSILATTOPLAMI = CH.ALACAK
                                     FROM CARIHAREKETLER2 CH 
                                     WHERE CH.PLASIYERKODU = @KullaniciAdi AND EVRAKTIPI='TAHSILAT'
                                     AND CAST(CH.TARIH AS DATE) = CAST(GETDATE() AS DATE) AND CH.AKTARILDI=0 AND CH.IPTAL=0
									 ) T1";

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync();

                    // The alias TAHSILATTOPLAMI in the second branch has no effect: a UNION takes
                    // its column names from the first branch, which is why the outer query can
                    // read T1.ALACAK.
                    SqlCommand tahsilatCmd = new SqlCommand(tahsilatQuery, conn);
                    tahsilatCmd.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);                   

                    // The scalar stays an object, of whatever numeric type the database returns,
                    // and is serialized without conversion. ISNULL guarantees that it is never
                    // DBNull.
                    var tahsilatToplami = await tahsilatCmd.ExecuteScalarAsync();

                    // TahsilatSayisi carries the summed amount, not a row count.
                    var result = new
                    {
                        TahsilatSayisi = tahsilatToplami
                    };

                    return Ok(result);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Bir hata oluştu: {ex.Message}");
            }
        }

        /// <summary>
        /// The range counterpart of GetTahsilatByGun. It compares raw TARIH values with BETWEEN
        /// instead of casting to date, so the time part of both bounds matters.
        /// </summary>
        [HttpGet("GetTahsilatByTarihAraligi")]
        public async Task<IActionResult> GetTahsilatByTarihAraligi(string kullaniciAdi, string lisansNumarasi, string sirketAdi, DateTime baslangicTarihi, DateTime bitisTarihi)
        {
            try
            {
                bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
                if (!isAuthenticated)
                {
                    return Unauthorized("Kullanıcı doğrulaması başarısız.");
                }

                string connectionString = _configuration.GetConnectionString("MOBILTEG").Replace("MOBILTEG", sirketAdi);
                // The structure and the UNION ALL are the same as in the daily query. Both
                // branches apply the same inclusive range, and only the second table is restricted
                // to AKTARILDI=0 and IPTAL=0.
                string tahsilatQuery = @"SELECT TAHSILATTOPLAMI=ISNULL(SUM(T1.ALACAK),0) FROM (SELECT CH.ALACAK FROM CARIHAREKETLER CH 
                                     WHERE CH.PLASIYERKODU = @KullaniciAdi 
                                     AND CH.TARIH BETWEEN @BaslangicTarihi AND @BitisTarihi AND EVRAKTIPI='TAHSILAT'
									 UNION ALL
									 SELECT TAHSILATTOPLAMI = CH.ALACAK
                                     FROM CARIHAREKETLER2 CH 
                                     WHERE CH.PLASIYERKODU = @KullaniciAdi AND EVRAKTIPI='TAHSILAT'
                                     AND CH.TARIH BETWEEN @BaslangicTarihi AND @BitisTarihi AND CH.AKTARILDI=0 AND CH.IPTAL=0
									 ) T1";

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync();

                    SqlCommand tahsilatCmd = new SqlCommand(tahsilatQuery, conn);
                    tahsilatCmd.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);
                    tahsilatCmd.Parameters.AddWithValue("@BaslangicTarihi", baslangicTarihi);
                    tahsilatCmd.Parameters.AddWithValue("@BitisTarihi", bitisTarihi);
                    // As in the daily version, an empty result comes back as 0 through ISNULL, not
                    // as null.
                    var tahsilatToplami = await tahsilatCmd.ExecuteScalarAsync();

                    var result = new
                    {
                        TahsilatSayisi = tahsilatToplami
                    };

                    return Ok(result);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Bir hata oluştu: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns every uncancelled TAHSILAT movement of the salesperson in the date range from
        /// both movement tables, each joined with its customer's name and address and sorted by
        /// TARIH ascending.
        /// </summary>
        [HttpGet("GetTahsilatRaporu")]
        public async Task<IActionResult> GetTahsilatRaporu(string kullaniciAdi, string lisansNumarasi, string sirketAdi, DateTime baslangicTarihi, DateTime bitisTarihi)
        {
            try
            {
                bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);

                if (!isAuthenticated)
                {
                    return Unauthorized("Kullanıcı doğrulaması başarısız.");
                }

                string connectionString = _configuration.GetConnectionString("MOBILTEG").Replace("MOBILTEG", sirketAdi);

                // UNION, not UNION ALL, drops rows that are identical in every selected column.
                // Because ID is among them, a row disappears only when both tables hold the same
                // ID with the same values. The inner JOIN leaves out movements whose customer code
                // has no MUSTERI row. The >= and <= bounds are inclusive, like BETWEEN. The ORDER
                // BY sits on the outer derived table, because a UNION can only be sorted as a
                // whole.
                string tahsilatRaporuQuery = @"SELECT * FROM (
        SELECT 
            CH.ID,    
            CH.MUSTERIKODU,
            M.UNVAN,
            M.ADRES,
            M.IL,
            M.ILCE,
            CH.HAREKETTURU,
            CH.TARIH,
            CH.VADETARIHI,
            CH.FISNO,
            CH.EVRAKSERI,
            CH.EVRAKSIRANO,
            CH.ACIKLAMA,
            CH.BORC,
            CH.ALACAK,
            CH.DOVIZTIPI,
            CH.KASAKODU,
            CH.EVRAKTIPI,
            CH.ENLEM,
            CH.BOYLAM,
            CH.BANKA,
            CH.SUBE,
            CH.CEKNO,
            CH.VADE,CH.NORMALIADE
        FROM CARIHAREKETLER CH WITH(NOLOCK)
        JOIN MUSTERI M WITH (NOLOCK) ON CH.MUSTERIKODU = M.MUSTERIKODU
        WHERE CH.IPTAL=0 
        AND CH.TARIH >= @BaslangicTarihi 
        AND CH.TARIH <= @BitisTarihi 
        AND CH.PLASIYERKODU=@KullaniciAdi and CH.EVRAKTIPI='TAHSILAT'

        UNION

        SELECT 
            CH.ID,    
            CH.MUSTERIKODU,
            M.UNVAN,
            M.ADRES,
            M.IL,
            M.ILCE,
            CH.HAREKETTURU,
            CH.TARIH,
            CH.VADETARIHI,
            CH.FISNO,
            CH.EVRAKSERI,
            CH.EVRAKSIRANO,
            CH.ACIKLAMA,
            CH.BORC,
            CH.ALACAK,
            CH.DOVIZTIPI,
            CH.KASAKODU,
            CH.EVRAKTIPI,
            CH.ENLEM,
            CH.BOYLAM,
            CH.BANKA,
            CH.SUBE,
            CH.CEKNO,
            CH.VADE,CH.NORMALIADE
        FROM CARIHAREKETLER2 CH WITH(NOLOCK)
        JOIN MUSTERI M WITH (NOLOCK) ON CH.MUSTERIKODU = M.MUSTERIKODU
        WHERE CH.IPTAL=0 
        AND CH.AKTARILDI=0 
        AND CH.TARIH >= @BaslangicTarihi 
        AND CH.TARIH <= @BitisTarihi 
        AND CH.PLASIYERKODU=@KullaniciAdi and CH.EVRAKTIPI='TAHSILAT'
        
        ) T1 ORDER BY T1.TARIH ASC";

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync();

                    SqlCommand cmd = new SqlCommand(tahsilatRaporuQuery, conn);
                    cmd.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);
                    cmd.Parameters.AddWithValue("@BaslangicTarihi", baslangicTarihi);
                    cmd.Parameters.AddWithValue("@BitisTarihi", bitisTarihi);
                    // The list starts empty, so a range with no rows returns 200 with an empty
                    // array rather than 404.
                    List<TahsilatRaporuModel> tahsilatRaporu = new List<TahsilatRaporuModel>();

                    // The reader is disposed at the end of this block, before the enclosing
                    // connection is closed.
                    using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                          
                            tahsilatRaporu.Add(new TahsilatRaporuModel
                            {
                                ID = reader["ID"] != DBNull.Value ? Convert.ToInt64(reader["ID"]) : 0,
                                KullaniciAdi = kullaniciAdi,
                                LisansNumarasi = lisansNumarasi,
                                SirketAdi = sirketAdi,
                                MusteriKodu = reader["MUSTERIKODU"] != DBNull.Value ? reader["MUSTERIKODU"].ToString() : string.Empty,
                                Unvan = reader["UNVAN"] != DBNull.Value ? reader["UNVAN"].ToString() : string.Empty,
                                Adres = reader["ADRES"] != DBNull.Value ? reader["ADRES"].ToString() : string.Empty,
                                Il = reader["IL"] != DBNull.Value ? reader["IL"].ToString() : string.Empty,
                                Ilce = reader["ILCE"] != DBNull.Value ? reader["ILCE"].ToString() : string.Empty,
                                HareketTuru = reader["HAREKETTURU"] != DBNull.Value ? reader["HAREKETTURU"].ToString() : string.Empty,
                                Tarih = reader["TARIH"] != DBNull.Value ? Convert.ToDateTime(reader["TARIH"]) : DateTime.MinValue,
                                VadeTarihi = reader["VADETARIHI"] != DBNull.Value ? (DateTime?)reader["VADETARIHI"] : null,
                                FisNo = reader["FISNO"] != DBNull.Value ? reader["FISNO"].ToString() : string.Empty,
                                EvrakSeri = reader["EVRAKSERI"] != DBNull.Value ? reader["EVRAKSERI"].ToString() : string.Empty,
                                EvrakSiraNo = reader["EVRAKSIRANO"] != DBNull.Value ? Convert.ToInt64(reader["EVRAKSIRANO"]) : 0,
                                Aciklama = reader["ACIKLAMA"] != DBNull.Value ? reader["ACIKLAMA"].ToString() : string.Empty,
                                Borc = reader["BORC"] != DBNull.Value ? Convert.ToDouble(reader["BORC"]) : 0,
                                Alacak = reader["ALACAK"] != DBNull.Value ? Convert.ToDouble(reader["ALACAK"]) : 0,
                                DovizTipi = reader["DOVIZTIPI"] != DBNull.Value ? reader["DOVIZTIPI"].ToString() : string.Empty,
                                KasaKodu = reader["KASAKODU"] != DBNull.Value ? reader["KASAKODU"].ToString() : string.Empty,
                                EvrakTipi = reader["EVRAKTIPI"] != DBNull.Value ? reader["EVRAKTIPI"].ToString() : string.Empty,
                                Enlem = reader["ENLEM"] != DBNull.Value ? Convert.ToDouble(reader["ENLEM"]) : 0,
                                Boylam = reader["BOYLAM"] != DBNull.Value ? Convert.ToDouble(reader["BOYLAM"]) : 0,
                                Banka = reader["BANKA"] != DBNull.Value ? reader["BANKA"].ToString() : string.Empty,
                                Sube = reader["SUBE"] != DBNull.Value ? reader["SUBE"].ToString() : string.Empty,
                                CekNo = reader["CEKNO"] != DBNull.Value ? reader["CEKNO"].ToString() : string.Empty,
                                CekVade = reader["VADE"] != DBNull.Value ? (DateTime?)reader["VADE"] : null,
                                NormalIade = reader["NORMALIADE"] != DBNull.Value ? reader["NORMALIADE"].ToString() : string.Empty,
                  
                            });
                        }
                    }

                    // The rows are returned in the order the query's ORDER BY produced.
                    return Ok(tahsilatRaporu);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Bir hata oluştu: {ex.Message}");
            }
        }

        /// <summary>
        /// Same as GetTahsilatRaporu, but EVRAKTIPI may be TAHSILAT or FATURA, so invoice movements
        /// are listed alongside collections in a single date-sorted list.
        /// </summary>
        [HttpGet("GetSatisTahsilatRaporu")]
        public async Task<IActionResult> GetSatisTahsilatRaporu(string kullaniciAdi, string lisansNumarasi, string sirketAdi, DateTime baslangicTarihi, DateTime bitisTarihi)
        {
            try
            {
                bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
                if (!isAuthenticated)
                {
                    return Unauthorized("Kullanıcı doğrulaması başarısız.");
                }

                string connectionString = _configuration.GetConnectionString("MOBILTEG").Replace("MOBILTEG", sirketAdi);

                 // The only difference from the collection report's query is the IN list in both
                 // branches. Duplicate removal by UNION and the AKTARILDI=0 condition on the
                 // second table are the same.
                 string tahsilatRaporuQuery = @"SELECT * FROM (
        SELECT 
            CH.ID,    
            CH.MUSTERIKODU,
            M.UNVAN,
            M.ADRES,
            M.IL,
            M.ILCE,
            CH.HAREKETTURU,
            CH.TARIH,
            CH.VADETARIHI,
            CH.FISNO,
            CH.EVRAKSERI,
            CH.EVRAKSIRANO,
            CH.ACIKLAMA,
            CH.BORC,
            CH.ALACAK,
            CH.DOVIZTIPI,
            CH.KASAKODU,
            CH.EVRAKTIPI,
            CH.ENLEM,
            CH.BOYLAM,
            CH.BANKA,
            CH.SUBE,
            CH.CEKNO,
            CH.VADE,CH.NORMALIADE
        FROM CARIHAREKETLER CH WITH(NOLOCK)
        JOIN MUSTERI M WITH (NOLOCK) ON CH.MUSTERIKODU = M.MUSTERIKODU
        WHERE CH.IPTAL=0 
        AND CH.TARIH >= @BaslangicTarihi 
        AND CH.TARIH <= @BitisTarihi 
        AND CH.PLASIYERKODU=@KullaniciAdi and CH.EVRAKTIPI IN ('TAHSILAT','FATURA')

        UNION

        SELECT 
            CH.ID,    
            CH.MUSTERIKODU,
            M.UNVAN,
            M.ADRES,
            M.IL,
            M.ILCE,
            CH.HAREKETTURU,
            CH.TARIH,
            CH.VADETARIHI,
            CH.FISNO,
            CH.EVRAKSERI,
            CH.EVRAKSIRANO,
            CH.ACIKLAMA,
            CH.BORC,
            CH.ALACAK,
            CH.DOVIZTIPI,
            CH.KASAKODU,
            CH.EVRAKTIPI,
            CH.ENLEM,
            CH.BOYLAM,
            CH.BANKA,
            CH.SUBE,
            CH.CEKNO,
            CH.VADE,CH.NORMALIADE
        FROM CARIHAREKETLER2 CH WITH(NOLOCK)
        JOIN MUSTERI M WITH (NOLOCK) ON CH.MUSTERIKODU = M.MUSTERIKODU
        WHERE CH.IPTAL=0 
        AND CH.AKTARILDI=0 
        AND CH.TARIH >= @BaslangicTarihi 
        AND CH.TARIH <= @BitisTarihi 
        AND CH.PLASIYERKODU=@KullaniciAdi and CH.EVRAKTIPI IN ('TAHSILAT','FATURA')
        
        ) T1 ORDER BY T1.TARIH ASC";

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync();

                    SqlCommand cmd = new SqlCommand(tahsilatRaporuQuery, conn);
                    cmd.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);
                    cmd.Parameters.AddWithValue("@BaslangicTarihi", baslangicTarihi);
                    cmd.Parameters.AddWithValue("@BitisTarihi", bitisTarihi);
                    List<TahsilatRaporuModel> tahsilatRaporu = new List<TahsilatRaporuModel>();

                    using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                          
                            // FATURA rows are mapped into the same TahsilatRaporuModel with the
                            // same DBNull defaults; the client tells the two kinds apart by
                            // EvrakTipi.
                            tahsilatRaporu.Add(new TahsilatRaporuModel
                            {
                                ID = reader["ID"] != DBNull.Value ? Convert.ToInt64(reader["ID"]) : 0,
                                KullaniciAdi = kullaniciAdi,
                                LisansNumarasi = lisansNumarasi,
                                SirketAdi = sirketAdi,
                                MusteriKodu = reader["MUSTERIKODU"] != DBNull.Value ? reader["MUSTERIKODU"].ToString() : string.Empty,
                                Unvan = reader["UNVAN"] != DBNull.Value ? reader["UNVAN"].ToString() : string.Empty,
                                Adres = reader["ADRES"] != DBNull.Value ? reader["ADRES"].ToString() : string.Empty,
                                Il = reader["IL"] != DBNull.Value ? reader["IL"].ToString() : string.Empty,
                                Ilce = reader["ILCE"] != DBNull.Value ? reader["ILCE"].ToString() : string.Empty,
                                HareketTuru = reader["HAREKETTURU"] != DBNull.Value ? reader["HAREKETTURU"].ToString() : string.Empty,
                                Tarih = reader["TARIH"] != DBNull.Value ? Convert.ToDateTime(reader["TARIH"]) : DateTime.MinValue,
                                VadeTarihi = reader["VADETARIHI"] != DBNull.Value ? (DateTime?)reader["VADETARIHI"] : null,
                                FisNo = reader["FISNO"] != DBNull.Value ? reader["FISNO"].ToString() : string.Empty,
                                EvrakSeri = reader["EVRAKSERI"] != DBNull.Value ? reader["EVRAKSERI"].ToString() : string.Empty,
                                EvrakSiraNo = reader["EVRAKSIRANO"] != DBNull.Value ? Convert.ToInt64(reader["EVRAKSIRANO"]) : 0,
                                Aciklama = reader["ACIKLAMA"] != DBNull.Value ? reader["ACIKLAMA"].ToString() : string.Empty,
                                Borc = reader["BORC"] != DBNull.Value ? Convert.ToDouble(reader["BORC"]) : 0,
                                Alacak = reader["ALACAK"] != DBNull.Value ? Convert.ToDouble(reader["ALACAK"]) : 0,
                                DovizTipi = reader["DOVIZTIPI"] != DBNull.Value ? reader["DOVIZTIPI"].ToString() : string.Empty,
                                KasaKodu = reader["KASAKODU"] != DBNull.Value ? reader["KASAKODU"].ToString() : string.Empty,
                                EvrakTipi = reader["EVRAKTIPI"] != DBNull.Value ? reader["EVRAKTIPI"].ToString() : string.Empty,
                                Enlem = reader["ENLEM"] != DBNull.Value ? Convert.ToDouble(reader["ENLEM"]) : 0,
                                Boylam = reader["BOYLAM"] != DBNull.Value ? Convert.ToDouble(reader["BOYLAM"]) : 0,
                                Banka = reader["BANKA"] != DBNull.Value ? reader["BANKA"].ToString() : string.Empty,
                                Sube = reader["SUBE"] != DBNull.Value ? reader["SUBE"].ToString() : string.Empty,
                                CekNo = reader["CEKNO"] != DBNull.Value ? reader["CEKNO"].ToString() : string.Empty,
                                CekVade = reader["VADE"] != DBNull.Value ? (DateTime?)reader["VADE"] : null,
                                NormalIade = reader["NORMALIADE"] != DBNull.Value ? reader["NORMALIADE"].ToString() : string.Empty,
                               
                            });
                        }
                    }

                    // An empty list is returned when neither table has matching rows.
                    return Ok(tahsilatRaporu);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Bir hata oluştu: {ex.Message}");
            }
        }

        /// <summary>
        /// Lists MASRAF movements of the salesperson in the date range, with the same columns,
        /// sources and mapping as the collection report.
        /// </summary>
        [HttpGet("GetMasrafRaporu")]
        public async Task<IActionResult> GetMasrafRaporu(string kullaniciAdi, string lisansNumarasi, string sirketAdi, DateTime baslangicTarihi, DateTime bitisTarihi)
        {
            try
            {
                bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);

                if (!isAuthenticated)
                {
                    return Unauthorized("Kullanıcı doğrulaması başarısız.");
                }

                string connectionString = _configuration.GetConnectionString("MOBILTEG").Replace("MOBILTEG", sirketAdi);

                // Beyond the salesperson filter, M.MUSTERIKODU must equal @KullaniciAdi, so only
                // movements booked against the customer record whose code equals the salesperson's
                // own code are returned. For example, salesperson P01 sees MASRAF rows with
                // MUSTERIKODU P01 only. One parameter serves both comparisons.
                string masrafRaporuQuery = @" SELECT * FROM  (
        SELECT 
            CH.ID,    
            CH.MUSTERIKODU,
            M.UNVAN,
            M.ADRES,
            M.IL,
            M.ILCE,
            CH.HAREKETTURU,
            CH.TARIH,
            CH.VADETARIHI,
            CH.FISNO,
            CH.EVRAKSERI,
            CH.EVRAKSIRANO,
            CH.ACIKLAMA,
            CH.BORC,
            CH.ALACAK,
            CH.DOVIZTIPI,
            CH.KASAKODU,
            CH.EVRAKTIPI,
            CH.ENLEM,
            CH.BOYLAM,
            CH.BANKA,
            CH.SUBE,
            CH.CEKNO,
            CH.VADE,CH.NORMALIADE
        FROM CARIHAREKETLER CH WITH(NOLOCK)
        JOIN MUSTERI M WITH (NOLOCK) ON CH.MUSTERIKODU = M.MUSTERIKODU
        WHERE CH.IPTAL=0 
        AND CH.TARIH >= @BaslangicTarihi 
        AND CH.TARIH <= @BitisTarihi 
        AND CH.PLASIYERKODU=@KullaniciAdi and CH.EVRAKTIPI='MASRAF' AND M.MUSTERIKODU=@KullaniciAdi

        UNION

        SELECT 
            CH.ID,    
            CH.MUSTERIKODU,
            M.UNVAN,
            M.ADRES,
            M.IL,
            M.ILCE,
            CH.HAREKETTURU,
            CH.TARIH,
            CH.VADETARIHI,
            CH.FISNO,
            CH.EVRAKSERI,
            CH.EVRAKSIRANO,
            CH.ACIKLAMA,
            CH.BORC,
            CH.ALACAK,
            CH.DOVIZTIPI,
            CH.KASAKODU,
            CH.EVRAKTIPI,
            CH.ENLEM,
            CH.BOYLAM,
            CH.BANKA,
            CH.SUBE,
            CH.CEKNO,
            CH.VADE,CH.NORMALIADE
        FROM CARIHAREKETLER2 CH WITH(NOLOCK)
        JOIN MUSTERI M WITH (NOLOCK) ON CH.MUSTERIKODU = M.MUSTERIKODU
        WHERE CH.IPTAL=0 
        AND CH.AKTARILDI=0 
        AND CH.TARIH >= @BaslangicTarihi 
        AND CH.TARIH <= @BitisTarihi 
        AND CH.PLASIYERKODU=@KullaniciAdi and CH.EVRAKTIPI='MASRAF' AND M.MUSTERIKODU=@KullaniciAdi

        ) T1 ORDER BY T1.TARIH ASC";

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync();

                    SqlCommand cmd = new SqlCommand(masrafRaporuQuery, conn);
                    cmd.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);
                    cmd.Parameters.AddWithValue("@BaslangicTarihi", baslangicTarihi);
                    cmd.Parameters.AddWithValue("@BitisTarihi", bitisTarihi);
                    // The expense rows reuse TahsilatRaporuModel, so callers receive the same
                    // shape as the collection reports.
                    List<TahsilatRaporuModel> masrafRaporu = new List<TahsilatRaporuModel>();

                    using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                          
                            // The mapping matches the collection report's: DBNull gives empty
                            // text, 0, DateTime.MinValue or null, and the request's identity
                            // values are repeated on every row.
                            masrafRaporu.Add(new TahsilatRaporuModel
                            {
                                ID = reader["ID"] != DBNull.Value ? Convert.ToInt64(reader["ID"]) : 0,
                                KullaniciAdi = kullaniciAdi,
                                LisansNumarasi = lisansNumarasi,
                                SirketAdi = sirketAdi,
                                MusteriKodu = reader["MUSTERIKODU"] != DBNull.Value ? reader["MUSTERIKODU"].ToString() : string.Empty,
                                Unvan = reader["UNVAN"] != DBNull.Value ? reader["UNVAN"].ToString() : string.Empty,
                                Adres = reader["ADRES"] != DBNull.Value ? reader["ADRES"].ToString() : string.Empty,
                                Il = reader["IL"] != DBNull.Value ? reader["IL"].ToString() : string.Empty,
                                Ilce = reader["ILCE"] != DBNull.Value ? reader["ILCE"].ToString() : string.Empty,
                                HareketTuru = reader["HAREKETTURU"] != DBNull.Value ? reader["HAREKETTURU"].ToString() : string.Empty,
                                Tarih = reader["TARIH"] != DBNull.Value ? Convert.ToDateTime(reader["TARIH"]) : DateTime.MinValue,
                                VadeTarihi = reader["VADETARIHI"] != DBNull.Value ? (DateTime?)reader["VADETARIHI"] : null,
                                FisNo = reader["FISNO"] != DBNull.Value ? reader["FISNO"].ToString() : string.Empty,
                                EvrakSeri = reader["EVRAKSERI"] != DBNull.Value ? reader["EVRAKSERI"].ToString() : string.Empty,
                                EvrakSiraNo = reader["EVRAKSIRANO"] != DBNull.Value ? Convert.ToInt64(reader["EVRAKSIRANO"]) : 0,
                                Aciklama = reader["ACIKLAMA"] != DBNull.Value ? reader["ACIKLAMA"].ToString() : string.Empty,
                                Borc = reader["BORC"] != DBNull.Value ? Convert.ToDouble(reader["BORC"]) : 0,
                                Alacak = reader["ALACAK"] != DBNull.Value ? Convert.ToDouble(reader["ALACAK"]) : 0,
                                DovizTipi = reader["DOVIZTIPI"] != DBNull.Value ? reader["DOVIZTIPI"].ToString() : string.Empty,
                                KasaKodu = reader["KASAKODU"] != DBNull.Value ? reader["KASAKODU"].ToString() : string.Empty,
                                EvrakTipi = reader["EVRAKTIPI"] != DBNull.Value ? reader["EVRAKTIPI"].ToString() : string.Empty,
                                Enlem = reader["ENLEM"] != DBNull.Value ? Convert.ToDouble(reader["ENLEM"]) : 0,
                                Boylam = reader["BOYLAM"] != DBNull.Value ? Convert.ToDouble(reader["BOYLAM"]) : 0,
                                Banka = reader["BANKA"] != DBNull.Value ? reader["BANKA"].ToString() : string.Empty,
                                Sube = reader["SUBE"] != DBNull.Value ? reader["SUBE"].ToString() : string.Empty,
                                CekNo = reader["CEKNO"] != DBNull.Value ? reader["CEKNO"].ToString() : string.Empty,
                                CekVade = reader["VADE"] != DBNull.Value ? (DateTime?)reader["VADE"] : null,
                                NormalIade = reader["NORMALIADE"] != DBNull.Value ? reader["NORMALIADE"].ToString() : string.Empty,
                          
                            });
                        }
                    }

                    return Ok(masrafRaporu);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Bir hata oluştu: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the signed stock balance of every item in warehouse depoKodu, with item and
        /// warehouse names, computed from stock movement rows.
        /// </summary>
        [HttpGet("GetDepoStokRaporu")]
        public async Task<IActionResult> GetDepoStokRaporu(string kullaniciAdi, string lisansNumarasi, string sirketAdi, int depoKodu)
        {
            try
            {
                bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);

                if (!isAuthenticated)
                {
                    return Unauthorized("Kullanıcı doğrulaması başarısız.");
                }

                string connectionString = _configuration.GetConnectionString("MOBILTEG").Replace("MOBILTEG", sirketAdi);

                // The int parameter @DepoKoduParam is copied into a local @DepoKodu; the different
                // names keep the DECLARE from colliding with the parameter. CIKIS movements count
                // negatively and all others positively, so receipts of 10 and an issue of 3 give
                // 7. HAVING drops balances of exactly 0. Grouping by BIRIMKODU gives one row per
                // unit of the same item. UNION ALL does not combine the two tables, so an item may
                // appear twice, for example 7 from STOKHAR and -2 from unsent STOKHAR2 rows.
                string depoStokRaporuQuery = @"
            DECLARE @DepoKodu int;
            SET @DepoKodu = @DepoKoduParam;

            SELECT StokKodu = S.STOKKODU, StokAdi = S.STOKADI,
                   Miktar = SUM(CASE WHEN SH.GIRISCIKISTIPI = 'CIKIS' THEN -1 * SH.MIKTAR ELSE SH.MIKTAR END),
                   BirimKodu = SH.BIRIMKODU, DepoKodu = D.DEPOKODU, DepoAdi = D.DEPOADI
            FROM STOKHAR SH WITH(NOLOCK)
            JOIN STOK S WITH(NOLOCK) ON S.STOKKODU = SH.STOKKODU
            JOIN DEPOLAR D WITH(NOLOCK) ON D.DEPOKODU = SH.DEPOKODU
            WHERE SH.DEPOKODU = @DepoKodu AND SH.IPTAL = 0
            GROUP BY S.STOKKODU, S.STOKADI, D.DEPOKODU, D.DEPOADI, SH.BIRIMKODU
            HAVING SUM(CASE WHEN SH.GIRISCIKISTIPI = 'CIKIS' THEN -1 * SH.MIKTAR ELSE SH.MIKTAR END) <> 0

            UNION ALL

            SELECT StokKodu = S.STOKKODU, StokAdi = S.STOKADI,
                   Miktar = SUM(CASE WHEN SH.GIRISCIKISTIPI = 'CIKIS' THEN -1 * SH.MIKTAR ELSE SH.MIKTAR END),
                   BirimKodu = SH.BIRIMKODU, DepoKodu = D.DEPOKODU, DepoAdi = D.DEPOADI
            FROM STOKHAR2 SH WITH(NOLOCK)
            JOIN STOK S WITH(NOLOCK) ON S.STOKKODU = SH.STOKKODU
            JOIN DEPOLAR D WITH(NOLOCK) ON D.DEPOKODU = SH.DEPOKODU
            WHERE SH.DEPOKODU = @DepoKodu AND SH.IPTAL = 0 AND SH.AKTARILDI = 0
            GROUP BY S.STOKKODU, S.STOKADI, D.DEPOKODU, D.DEPOADI, SH.BIRIMKODU
            HAVING SUM(CASE WHEN SH.GIRISCIKISTIPI = 'CIKIS' THEN -1 * SH.MIKTAR ELSE SH.MIKTAR END) <> 0";

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync();

                    SqlCommand depoStokRaporuCmd = new SqlCommand(depoStokRaporuQuery, conn);
                    // depoKodu is an int, so the parameter is sent as an integer and matches the
                    // int local declared in the batch.
                    depoStokRaporuCmd.Parameters.AddWithValue("@DepoKoduParam", depoKodu);

                    List<DepoStokRaporuModel> depoStokRaporu = new List<DepoStokRaporuModel>();

                    using (SqlDataReader reader = await depoStokRaporuCmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // Columns are read by the aliases set in the SELECT list, not by table
                            // column names. DepoKodu is converted to int, and a NULL in any column
                            // falls back to an empty string or 0.
                            depoStokRaporu.Add(new DepoStokRaporuModel
                            {
                                StokKodu = reader["StokKodu"] != DBNull.Value ? reader["StokKodu"].ToString() : string.Empty,
                                StokAdi = reader["StokAdi"] != DBNull.Value ? reader["StokAdi"].ToString() : string.Empty,
                                Miktar = reader["Miktar"] != DBNull.Value ? Convert.ToDouble(reader["Miktar"]) : 0,
                                BirimKodu = reader["BirimKodu"] != DBNull.Value ? reader["BirimKodu"].ToString() : string.Empty,
                                DepoKodu = reader["DepoKodu"] != DBNull.Value ? Convert.ToInt32(reader["DepoKodu"]) : 0,
                                DepoAdi = reader["DepoAdi"] != DBNull.Value ? reader["DepoAdi"].ToString() : string.Empty
                            });
                        }
                    }

                    // The rows come back in no specified order, because the query has no ORDER BY.
                    return Ok(depoStokRaporu);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Bir hata oluştu: {ex.Message}");
            }
        }

        /// <summary>
        /// Lists TAHSILAT and MASRAF movements together for the salesperson and range. Unlike
        /// GetMasrafRaporu, there is no condition that the customer code equal the salesperson
        /// code, so MASRAF rows against any customer are included.
        /// </summary>
        [HttpGet("GetTahsilatMasrafRaporu")]
        public async Task<IActionResult> GetTahsilatMasrafRaporu(string kullaniciAdi, string lisansNumarasi, string sirketAdi, DateTime baslangicTarihi, DateTime bitisTarihi)
        {
            try
            {
                bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);

                if (!isAuthenticated)
                {
                    return Unauthorized("Kullanıcı doğrulaması başarısız.");
                }

                string connectionString = _configuration.GetConnectionString("MOBILTEG").Replace("MOBILTEG", sirketAdi);

                // Apart from the IN list, the query matches the other movement reports: an
                // inclusive range, IPTAL=0 on both tables, AKTARILDI=0 on the second, UNION
                // duplicate removal and ascending TARIH order.
                string tahsilatRaporuQuery = @"SELECT * FROM  (
        SELECT 
            CH.ID,    
            CH.MUSTERIKODU,
            M.UNVAN,
            M.ADRES,
            M.IL,
            M.ILCE,
            CH.HAREKETTURU,
            CH.TARIH,
            CH.VADETARIHI,
            CH.FISNO,
            CH.EVRAKSERI,
            CH.EVRAKSIRANO,
            CH.ACIKLAMA,
            CH.BORC,
            CH.ALACAK,
            CH.DOVIZTIPI,
            CH.KASAKODU,
            CH.EVRAKTIPI,
            CH.ENLEM,
            CH.BOYLAM,
            CH.BANKA,
            CH.SUBE,
            CH.CEKNO,
            CH.VADE,CH.NORMALIADE
        FROM CARIHAREKETLER CH WITH(NOLOCK)
        JOIN MUSTERI M WITH (NOLOCK) ON CH.MUSTERIKODU = M.MUSTERIKODU
        WHERE CH.IPTAL=0 
        AND CH.TARIH >= @BaslangicTarihi 
        AND CH.TARIH <= @BitisTarihi 
        AND CH.PLASIYERKODU=@KullaniciAdi AND CH.EVRAKTIPI IN ('TAHSILAT','MASRAF')

        UNION

        SELECT 
            CH.ID,    
            CH.MUSTERIKODU,
            M.UNVAN,
            M.ADRES,
            M.IL,
            M.ILCE,
            CH.HAREKETTURU,
            CH.TARIH,
            CH.VADETARIHI,
            CH.FISNO,
            CH.EVRAKSERI,
            CH.EVRAKSIRANO,
            CH.ACIKLAMA,
            CH.BORC,
            CH.ALACAK,
            CH.DOVIZTIPI,
            CH.KASAKODU,
            CH.EVRAKTIPI,
            CH.ENLEM,
            CH.BOYLAM,
            CH.BANKA,
            CH.SUBE,
            CH.CEKNO,
            CH.VADE,CH.NORMALIADE
        FROM CARIHAREKETLER2 CH WITH(NOLOCK)
        JOIN MUSTERI M WITH (NOLOCK) ON CH.MUSTERIKODU = M.MUSTERIKODU
        WHERE CH.IPTAL=0 
        AND CH.AKTARILDI=0 
        AND CH.TARIH >= @BaslangicTarihi 
        AND CH.TARIH <= @BitisTarihi 
        AND CH.PLASIYERKODU=@KullaniciAdi AND CH.EVRAKTIPI IN ('TAHSILAT','MASRAF')


        ) T1 ORDER BY T1.TARIH ASC";

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync();

                    SqlCommand cmd = new SqlCommand(tahsilatRaporuQuery, conn);
                    cmd.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);
                    cmd.Parameters.AddWithValue("@BaslangicTarihi", baslangicTarihi);
                    cmd.Parameters.AddWithValue("@BitisTarihi", bitisTarihi);
                    List<TahsilatRaporuModel> tahsilatRaporu = new List<TahsilatRaporuModel>();

                    using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                          
                            // The mapping and defaults are the same as in the other movement
                            // reports, so both document types share TahsilatRaporuModel.
                            tahsilatRaporu.Add(new TahsilatRaporuModel
                            {
                                ID = reader["ID"] != DBNull.Value ? Convert.ToInt64(reader["ID"]) : 0,
                                KullaniciAdi = kullaniciAdi,
                                LisansNumarasi = lisansNumarasi,
                                SirketAdi = sirketAdi,
                                MusteriKodu = reader["MUSTERIKODU"] != DBNull.Value ? reader["MUSTERIKODU"].ToString() : string.Empty,
                                Unvan = reader["UNVAN"] != DBNull.Value ? reader["UNVAN"].ToString() : string.Empty,
                                Adres = reader["ADRES"] != DBNull.Value ? reader["ADRES"].ToString() : string.Empty,
                                Il = reader["IL"] != DBNull.Value ? reader["IL"].ToString() : string.Empty,
                                Ilce = reader["ILCE"] != DBNull.Value ? reader["ILCE"].ToString() : string.Empty,
                                HareketTuru = reader["HAREKETTURU"] != DBNull.Value ? reader["HAREKETTURU"].ToString() : string.Empty,
                                Tarih = reader["TARIH"] != DBNull.Value ? Convert.ToDateTime(reader["TARIH"]) : DateTime.MinValue,
                                VadeTarihi = reader["VADETARIHI"] != DBNull.Value ? (DateTime?)reader["VADETARIHI"] : null,
                                FisNo = reader["FISNO"] != DBNull.Value ? reader["FISNO"].ToString() : string.Empty,
                                EvrakSeri = reader["EVRAKSERI"] != DBNull.Value ? reader["EVRAKSERI"].ToString() : string.Empty,
                                EvrakSiraNo = reader["EVRAKSIRANO"] != DBNull.Value ? Convert.ToInt64(reader["EVRAKSIRANO"]) : 0,
                                Aciklama = reader["ACIKLAMA"] != DBNull.Value ? reader["ACIKLAMA"].ToString() : string.Empty,
                                Borc = reader["BORC"] != DBNull.Value ? Convert.ToDouble(reader["BORC"]) : 0,
                                Alacak = reader["ALACAK"] != DBNull.Value ? Convert.ToDouble(reader["ALACAK"]) : 0,
                                DovizTipi = reader["DOVIZTIPI"] != DBNull.Value ? reader["DOVIZTIPI"].ToString() : string.Empty,
                                KasaKodu = reader["KASAKODU"] != DBNull.Value ? reader["KASAKODU"].ToString() : string.Empty,
                                EvrakTipi = reader["EVRAKTIPI"] != DBNull.Value ? reader["EVRAKTIPI"].ToString() : string.Empty,
                                Enlem = reader["ENLEM"] != DBNull.Value ? Convert.ToDouble(reader["ENLEM"]) : 0,
                                Boylam = reader["BOYLAM"] != DBNull.Value ? Convert.ToDouble(reader["BOYLAM"]) : 0,
                                Banka = reader["BANKA"] != DBNull.Value ? reader["BANKA"].ToString() : string.Empty,
                                Sube = reader["SUBE"] != DBNull.Value ? reader["SUBE"].ToString() : string.Empty,
                                CekNo = reader["CEKNO"] != DBNull.Value ? reader["CEKNO"].ToString() : string.Empty,
                                CekVade = reader["VADE"] != DBNull.Value ? (DateTime?)reader["VADE"] : null,
                                NormalIade = reader["NORMALIADE"] != DBNull.Value ? reader["NORMALIADE"].ToString() : string.Empty,

                            });
                        }
                    }

                    return Ok(tahsilatRaporu);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Bir hata oluştu: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the salesperson's visits in the date range, joined with customer names and
        /// sorted by start time. The dates come first in the parameter list here, which does not
        /// matter because query-string values bind by name.
        /// </summary>
        [HttpGet("GetZiyaretRaporu")]
        public async Task<IActionResult> GetZiyaretRaporu(DateTime baslangicTarihi, DateTime bitisTarihi, string kullaniciAdi, string lisansNumarasi, string sirketAdi)
        {
            try
            {
                bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);

                if (!isAuthenticated)
                {
                    return Unauthorized("Kullanıcı doğrulaması başarısız.");
                }

                string connectionString = _configuration.GetConnectionString("MOBILTEG").Replace("MOBILTEG", sirketAdi);

                // The comma join with an equality in WHERE acts as an inner join, so visits whose
                // customer code has no MUSTERI row are left out. Only ZIYARET is read
                // WITH(NOLOCK). BETWEEN on TARIH includes both bounds.
                string ziyaretRaporuQuery = @"
        SELECT 
            Z.ID, 
            Z.MUSTERIKODU, 
            Z.PLASIYERKODU,
            M.UNVAN,
            Z.BASLANGICSAATI, 
            Z.BITISSAATI, 
            Z.YETKILIISMI, 
            Z.ACIKLAMA,
            Z.KM,
            Z.EVRAKSERI,
            Z.EVRAKSIRA,
            Z.TIPI,
            Z.EVRAKTIPI,
            Z.TUTAR
        FROM ZIYARET Z WITH(NOLOCK),MUSTERI M
        WHERE M.MUSTERIKODU=Z.MUSTERIKODU AND Z.TARIH BETWEEN @BaslangicTarihi AND @BitisTarihi AND Z.PLASIYERKODU = @KullaniciAdi ORDER BY Z.BASLANGICSAATI ASC";

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync();

                    SqlCommand cmd = new SqlCommand(ziyaretRaporuQuery, conn);
                    // The parameters are added by name, so their order need not match their order
                    // of appearance in the SQL.
                    cmd.Parameters.AddWithValue("@BaslangicTarihi", baslangicTarihi);
                    cmd.Parameters.AddWithValue("@BitisTarihi", bitisTarihi);
                    cmd.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);

                    List<ZiyaretModel> ziyaretRaporu = new List<ZiyaretModel>();

                    // The reader closes at the end of this block, before the connection is closed.
                    using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // This mapping has no DBNull checks. DBNull.ToString() gives an empty
                            // string, so NULL text fields arrive as "", and `as DateTime?` turns
                            // NULL times into null. A NULL ID makes Convert.ToInt32 throw, and a
                            // NULL KM or TUTAR makes Parse receive "" and throw FormatException,
                            // which turns the whole request into a 500. The ToString and Parse
                            // calls both use the current culture, so decimal separators survive
                            // the round trip.
                            ziyaretRaporu.Add(new ZiyaretModel
                            {
                                ID = Convert.ToInt32(reader["ID"]),
                                MusteriKodu = reader["MUSTERIKODU"].ToString(),
                                Unvan = reader["UNVAN"].ToString(),
                                BaslangicSaati = reader["BASLANGICSAATI"] as DateTime?,
                                BitisSaati = reader["BITISSAATI"] as DateTime?,
                                YetkiliIsmi = reader["YETKILIISMI"].ToString(),
                                Aciklama = reader["ACIKLAMA"].ToString(),
                                KM = float.Parse(reader["KM"].ToString()),
                                EvrakSeri = reader["EVRAKSERI"].ToString(),
                                EvrakSira = reader["EVRAKSIRA"].ToString(),
                                Tipi = reader["TIPI"].ToString(),
                                EvrakTipi = reader["EVRAKTIPI"].ToString(),
                                Tutar = double.Parse(reader["TUTAR"].ToString())
                            });
                        }
                    }

                    return Ok(ziyaretRaporu);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Bir hata oluştu: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns offer headers from TEKLIFMASTER for the salesperson and date range, each joined
        /// with the customer's name and sorted by TARIH.
        /// </summary>
        [HttpGet("GetTeklifRaporu")]
        public async Task<IActionResult> GetTeklifRaporu(DateTime baslangicTarihi, DateTime bitisTarihi, string kullaniciAdi, string lisansNumarasi, string sirketAdi)
        {
            try
            {
                bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);

                if (!isAuthenticated)
                {
                    return Unauthorized("Kullanıcı doğrulaması başarısız.");
                }

                string connectionString = _configuration.GetConnectionString("MOBILTEG").Replace("MOBILTEG", sirketAdi);

                // The same inner comma join with MUSTERI; offers without a customer row are left
                // out. BETWEEN on TARIH includes both bounds.
                string teklifRaporuQuery = @"
        SELECT 
            Z.ID, 
            Z.MUSTERIKODU, 
            M.UNVAN,          
            Z.TARIH,            
            Z.EVRAKSERI,
            Z.EVRAKSIRA,
            Z.TIPI,
            Z.EVRAKTIPI,
            Z.GENELTOPLAM,Z.ARATOPLAM,Z.ADRESNO,Z.TESLIMTARIHI,Z.ODEMETARIHI,Z.DOVIZTIPI,Z.OZELKOD,Z.DEPOKODU,Z.NORMALIADE,Z.YAZDIRMASAYISI,Z.ODEMETIPI
        FROM TEKLIFMASTER Z WITH(NOLOCK),MUSTERI M
        WHERE M.MUSTERIKODU=Z.MUSTERIKODU AND Z.TARIH BETWEEN @BaslangicTarihi AND @BitisTarihi AND Z.PLASIYERKODU = @KullaniciAdi ORDER BY Z.TARIH ASC";

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync();

                    SqlCommand cmd = new SqlCommand(teklifRaporuQuery, conn);
                    cmd.Parameters.AddWithValue("@BaslangicTarihi", baslangicTarihi);
                    cmd.Parameters.AddWithValue("@BitisTarihi", bitisTarihi);
                    cmd.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);

                    List<TeklifMasterModel> teklifRaporu = new List<TeklifMasterModel>();

                    using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // Dates use `as DateTime?`, so NULL dates become null. EvrakSira,
                            // AdresNo, YazdirmaSayisi, AraToplam and GenelToplam go through
                            // ToString and Parse with no DBNull check, so a NULL in any of them
                            // raises FormatException and the request ends in a 500. ID uses
                            // Convert.ToInt32, which also throws on NULL.
                            teklifRaporu.Add(new TeklifMasterModel
                            {
                                ID = Convert.ToInt32(reader["ID"]),
                                MusteriKodu = reader["MUSTERIKODU"].ToString(),
                                Unvan = reader["UNVAN"].ToString(),
                                Tarih = reader["TARIH"] as DateTime?,
                                TeslimTarihi= reader["TESLIMTARIHI"] as DateTime?,
                                OdemeTarihi= reader["ODEMETARIHI"] as DateTime?,
                                EvrakSeri = reader["EVRAKSERI"].ToString(),
                                EvrakSira = long.Parse(reader["EVRAKSIRA"].ToString()),
                                Tipi = reader["TIPI"].ToString(),
                                EvrakTipi = reader["EVRAKTIPI"].ToString(),
                                NormalIade= reader["NORMALIADE"].ToString(),
                                AdresNo= int.Parse(reader["ADRESNO"].ToString()),
                                YazdirmaSayisi= int.Parse(reader["YAZDIRMASAYISI"].ToString()),
                                DepoKodu = reader["DEPOKODU"].ToString(),
                                DovizTipi = reader["DOVIZTIPI"].ToString(),
                                OdemeTipi = reader["ODEMETIPI"].ToString(),
                                OzelKod = reader["OZELKOD"].ToString(),
                                AraToplam = double.Parse(reader["ARATOPLAM"].ToString()),
                                GenelToplam= double.Parse(reader["GENELTOPLAM"].ToString()),

                            });
                        }
                    }

                    return Ok(teklifRaporu);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Bir hata oluştu: {ex.Message}");
            }
        }

        /// <summary>
        /// Same shape as GetTeklifRaporu, reading order headers from SIPARISMASTER2 and returning
        /// them in TeklifMasterModel.
        /// </summary>
        [HttpGet("GetSiparisRaporu")]
        public async Task<IActionResult> GetSiparisRaporu(DateTime baslangicTarihi, DateTime bitisTarihi, string kullaniciAdi, string lisansNumarasi, string sirketAdi)
        {
            try
            {
                bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);

                if (!isAuthenticated)
                {
                    return Unauthorized("Kullanıcı doğrulaması başarısız.");
                }

                string connectionString = _configuration.GetConnectionString("MOBILTEG").Replace("MOBILTEG", sirketAdi);

                // Only the source table differs from the offer query: salesperson filter,
                // inclusive range, MUSTERI inner join and TARIH ordering.
                string siparisRaporuQuery = @"
        SELECT 
            Z.ID, 
            Z.MUSTERIKODU, 
            M.UNVAN,          
            Z.TARIH,            
            Z.EVRAKSERI,
            Z.EVRAKSIRA,
            Z.TIPI,
            Z.EVRAKTIPI,
            Z.GENELTOPLAM,Z.ARATOPLAM,Z.ADRESNO,Z.TESLIMTARIHI,Z.ODEMETARIHI,Z.DOVIZTIPI,Z.OZELKOD,Z.DEPOKODU,Z.NORMALIADE,Z.YAZDIRMASAYISI,Z.ODEMETIPI
        FROM SIPARISMASTER2 Z WITH(NOLOCK),MUSTERI M
        WHERE M.MUSTERIKODU=Z.MUSTERIKODU AND Z.TARIH BETWEEN @BaslangicTarihi AND @BitisTarihi AND Z.PLASIYERKODU = @KullaniciAdi ORDER BY Z.TARIH ASC";

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync();

                    SqlCommand cmd = new SqlCommand(siparisRaporuQuery, conn);
                    cmd.Parameters.AddWithValue("@BaslangicTarihi", baslangicTarihi);
                    cmd.Parameters.AddWithValue("@BitisTarihi", bitisTarihi);
                    cmd.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);

                    List<TeklifMasterModel> siparisRaporu = new List<TeklifMasterModel>();

                    using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // The parsing rules match the offer report: nullable dates become
                            // null, while a NULL in a parsed numeric column fails the request.
                            siparisRaporu.Add(new TeklifMasterModel
                            {
                                ID = Convert.ToInt32(reader["ID"]),
                                MusteriKodu = reader["MUSTERIKODU"].ToString(),
                                Unvan = reader["UNVAN"].ToString(),
                                Tarih = reader["TARIH"] as DateTime?,
                                TeslimTarihi = reader["TESLIMTARIHI"] as DateTime?,
                                OdemeTarihi = reader["ODEMETARIHI"] as DateTime?,
                                EvrakSeri = reader["EVRAKSERI"].ToString(),
                                EvrakSira = long.Parse(reader["EVRAKSIRA"].ToString()),
                                Tipi = reader["TIPI"].ToString(),
                                EvrakTipi = reader["EVRAKTIPI"].ToString(),
                                NormalIade = reader["NORMALIADE"].ToString(),
                                AdresNo = int.Parse(reader["ADRESNO"].ToString()),
                                YazdirmaSayisi = int.Parse(reader["YAZDIRMASAYISI"].ToString()),
                                DepoKodu = reader["DEPOKODU"].ToString(),
                                DovizTipi = reader["DOVIZTIPI"].ToString(),
                                OdemeTipi = reader["ODEMETIPI"].ToString(),
                                OzelKod = reader["OZELKOD"].ToString(),
                                AraToplam = double.Parse(reader["ARATOPLAM"].ToString()),
                                GenelToplam = double.Parse(reader["GENELTOPLAM"].ToString()),

                            });
                        }
                    }

                    return Ok(siparisRaporu);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Bir hata oluştu: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns headers from SIPARISMASTER of type tipi in the date range that still have at
        /// least one line not fully delivered. kullaniciAdi is used only by AuthenticateUser; the
        /// query itself filters on date range and TIPI alone.
        /// </summary>
        [HttpGet("GetSiparisRaporuSiparisSevk")]
        public async Task<IActionResult> GetSiparisRaporuSiparisSevk(DateTime baslangicTarihi, DateTime bitisTarihi, string kullaniciAdi, string lisansNumarasi, string sirketAdi,string tipi)
        {
            try
            {
                bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);

                if (!isAuthenticated)
                {
                    return Unauthorized("Kullanıcı doğrulaması başarısız.");
                }

                string connectionString = _configuration.GetConnectionString("MOBILTEG").Replace("MOBILTEG", sirketAdi);

                // Joining SIPARISDETAY on series, number and customer repeats a header once per
                // line with MIKTAR above ISNULL(TESLIMMIKTAR,0); DISTINCT collapses those repeats.
                // An order with three open lines yields three joined rows and one result. A line
                // with MIKTAR 10 and TESLIMMIKTAR 10 does not qualify. ISNULL fills TESLIMTARIHI
                // from TARIH and YAZDIRMASAYISI with 0.
                string siparisRaporuQuery = @"
        SELECT DISTINCT
            Z.ID, 
            Z.MUSTERIKODU, 
            M.UNVAN,          
            Z.TARIH,            
            Z.EVRAKSERI,
            Z.EVRAKSIRA,
            Z.TIPI,
            Z.EVRAKTIPI,
            Z.GENELTOPLAM,Z.ARATOPLAM,Z.ADRESNO,ISNULL(Z.TESLIMTARIHI,Z.TARIH) AS TESLIMTARIHI,Z.ODEMETARIHI,Z.DOVIZTIPI,Z.OZELKOD,Z.DEPOKODU,Z.NORMALIADE,ISNULL(Z.YAZDIRMASAYISI,0) AS YAZDIRMASAYISI,Z.ODEMETIPI
        FROM SIPARISMASTER Z WITH(NOLOCK),MUSTERI M  WITH(NOLOCK),SIPARISDETAY SD  WITH(NOLOCK)
        WHERE Z.EVRAKSERI=SD.EVRAKSERI AND Z.EVRAKSIRA=SD.EVRAKSIRA AND Z.MUSTERIKODU=SD.MUSTERIKODU AND SD.MIKTAR>ISNULL(SD.TESLIMMIKTAR,0) AND 
        M.MUSTERIKODU=Z.MUSTERIKODU AND Z.TARIH BETWEEN @BaslangicTarihi AND @BitisTarihi 
        AND Z.TIPI=@Tipi
        ORDER BY Z.TARIH ASC";

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync();

                    SqlCommand cmd = new SqlCommand(siparisRaporuQuery, conn);
                    cmd.Parameters.AddWithValue("@BaslangicTarihi", baslangicTarihi);
                    cmd.Parameters.AddWithValue("@BitisTarihi", bitisTarihi);
                    // Only three parameters are needed because the query has no @KullaniciAdi
                    // reference. tipi is matched exactly against Z.TIPI.
                    cmd.Parameters.AddWithValue("@Tipi", tipi);

                    List<TeklifMasterModel> siparisRaporu = new List<TeklifMasterModel>();

                    using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // Because the query applies ISNULL, a NULL YAZDIRMASAYISI arrives as 0
                            // and int.Parse succeeds. TeslimTarihi holds the order date when no
                            // delivery date is stored.
                            siparisRaporu.Add(new TeklifMasterModel
                            {
                                ID = Convert.ToInt32(reader["ID"]),
                                MusteriKodu = reader["MUSTERIKODU"].ToString(),
                                Unvan = reader["UNVAN"].ToString(),
                                Tarih = reader["TARIH"] as DateTime?,
                                TeslimTarihi = reader["TESLIMTARIHI"] as DateTime?,
                                OdemeTarihi = reader["ODEMETARIHI"] as DateTime?,
                                EvrakSeri = reader["EVRAKSERI"].ToString(),
                                EvrakSira = long.Parse(reader["EVRAKSIRA"].ToString()),
                                Tipi = reader["TIPI"].ToString(),
                                EvrakTipi = reader["EVRAKTIPI"].ToString(),
                                NormalIade = reader["NORMALIADE"].ToString(),
                                AdresNo = int.Parse(reader["ADRESNO"].ToString()),
                                YazdirmaSayisi = int.Parse(reader["YAZDIRMASAYISI"].ToString()),
                                DepoKodu = reader["DEPOKODU"].ToString(),
                                DovizTipi = reader["DOVIZTIPI"].ToString(),
                                OdemeTipi = reader["ODEMETIPI"].ToString(),
                                OzelKod = reader["OZELKOD"].ToString(),
                                AraToplam = double.Parse(reader["ARATOPLAM"].ToString()),
                                GenelToplam = double.Parse(reader["GENELTOPLAM"].ToString()),

                            });
                        }
                    }

                    return Ok(siparisRaporu);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Bir hata oluştu: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns delivery-note headers from IRSALIYEMASTER2 with EVRAKTIPI IRSALIYE for the
        /// salesperson and range, mapped into TeklifMasterModel.
        /// </summary>
        [HttpGet("GetIrsaliyeRaporu")]
        public async Task<IActionResult> GetIrsaliyeRaporu(DateTime baslangicTarihi, DateTime bitisTarihi, string kullaniciAdi, string lisansNumarasi, string sirketAdi)
        {
            try
            {
                bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);

                if (!isAuthenticated)
                {
                    return Unauthorized("Kullanıcı doğrulaması başarısız.");
                }

                string connectionString = _configuration.GetConnectionString("MOBILTEG").Replace("MOBILTEG", sirketAdi);

                // The EVRAKTIPI='IRSALIYE' condition leaves out other document types kept in the
                // same table, such as the DEPOTRANSFER rows read by the two vehicle reports below.
                string irsaliyeRaporuQuery = @"
        SELECT 
            Z.ID, 
            Z.MUSTERIKODU, 
            M.UNVAN,          
            Z.TARIH,            
            Z.EVRAKSERI,
            Z.EVRAKSIRA,
            Z.TIPI,
            Z.EVRAKTIPI,
            Z.GENELTOPLAM,Z.ARATOPLAM,Z.ADRESNO,Z.TESLIMTARIHI,Z.ODEMETARIHI,Z.DOVIZTIPI,Z.OZELKOD,Z.DEPOKODU,Z.NORMALIADE,Z.YAZDIRMASAYISI,Z.ODEMETIPI
        FROM IRSALIYEMASTER2 Z WITH(NOLOCK),MUSTERI M
        WHERE M.MUSTERIKODU=Z.MUSTERIKODU AND Z.TARIH BETWEEN @BaslangicTarihi AND @BitisTarihi AND Z.PLASIYERKODU = @KullaniciAdi AND Z.EVRAKTIPI='IRSALIYE' ORDER BY Z.TARIH ASC";

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync();

                    SqlCommand cmd = new SqlCommand(irsaliyeRaporuQuery, conn);
                    cmd.Parameters.AddWithValue("@BaslangicTarihi", baslangicTarihi);
                    cmd.Parameters.AddWithValue("@BitisTarihi", bitisTarihi);
                    cmd.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);

                    List<TeklifMasterModel> irsaliyeRaporu = new List<TeklifMasterModel>();

                    using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // The mapping is the offer report's; a NULL in any parsed numeric
                            // column ends the request with a 500.
                            irsaliyeRaporu.Add(new TeklifMasterModel
                            {
                                ID = Convert.ToInt32(reader["ID"]),
                                MusteriKodu = reader["MUSTERIKODU"].ToString(),
                                Unvan = reader["UNVAN"].ToString(),
                                Tarih = reader["TARIH"] as DateTime?,
                                TeslimTarihi = reader["TESLIMTARIHI"] as DateTime?,
                                OdemeTarihi = reader["ODEMETARIHI"] as DateTime?,
                                EvrakSeri = reader["EVRAKSERI"].ToString(),
                                EvrakSira = long.Parse(reader["EVRAKSIRA"].ToString()),
                                Tipi = reader["TIPI"].ToString(),
                                EvrakTipi = reader["EVRAKTIPI"].ToString(),
                                NormalIade = reader["NORMALIADE"].ToString(),
                                AdresNo = int.Parse(reader["ADRESNO"].ToString()),
                                YazdirmaSayisi = int.Parse(reader["YAZDIRMASAYISI"].ToString()),
                                DepoKodu = reader["DEPOKODU"].ToString(),
                                DovizTipi = reader["DOVIZTIPI"].ToString(),
                                OdemeTipi = reader["ODEMETIPI"].ToString(),
                                OzelKod = reader["OZELKOD"].ToString(),
                                AraToplam = double.Parse(reader["ARATOPLAM"].ToString()),
                                GenelToplam = double.Parse(reader["GENELTOPLAM"].ToString()),

                            });
                        }
                    }

                    return Ok(irsaliyeRaporu);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Bir hata oluştu: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns invoice headers from FATURAMASTER2 with EVRAKTIPI FATURA for the salesperson and
        /// range, of every TIPI and NORMALIADE value.
        /// </summary>
        [HttpGet("GetFaturaRaporu")]
        public async Task<IActionResult> GetFaturaRaporu(DateTime baslangicTarihi, DateTime bitisTarihi, string kullaniciAdi, string lisansNumarasi, string sirketAdi)
        {
            try
            {
                bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);

                if (!isAuthenticated)
                {
                    return Unauthorized("Kullanıcı doğrulaması başarısız.");
                }

                string connectionString = _configuration.GetConnectionString("MOBILTEG").Replace("MOBILTEG", sirketAdi);

                // Of the three FATURAMASTER2 reports, this one has no TIPI or NORMALIADE filter,
                // so its result contains the rows of both return reports below.
                string faturaRaporuQuery = @"
        SELECT 
            Z.ID, 
            Z.MUSTERIKODU, 
            M.UNVAN,          
            Z.TARIH,            
            Z.EVRAKSERI,
            Z.EVRAKSIRA,
            Z.TIPI,
            Z.EVRAKTIPI,
            Z.GENELTOPLAM,Z.ARATOPLAM,Z.ADRESNO,Z.TESLIMTARIHI,Z.ODEMETARIHI,Z.DOVIZTIPI,Z.OZELKOD,Z.DEPOKODU,Z.NORMALIADE,Z.YAZDIRMASAYISI,Z.ODEMETIPI
        FROM FATURAMASTER2 Z WITH(NOLOCK),MUSTERI M
        WHERE M.MUSTERIKODU=Z.MUSTERIKODU AND Z.TARIH BETWEEN @BaslangicTarihi AND @BitisTarihi AND Z.PLASIYERKODU = @KullaniciAdi AND Z.EVRAKTIPI='FATURA' ORDER BY Z.TARIH ASC";

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync();

                    SqlCommand cmd = new SqlCommand(faturaRaporuQuery, conn);
                    cmd.Parameters.AddWithValue("@BaslangicTarihi", baslangicTarihi);
                    cmd.Parameters.AddWithValue("@BitisTarihi", bitisTarihi);
                    cmd.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);

                    List<TeklifMasterModel> faturaRaporu = new List<TeklifMasterModel>();

                    using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // Invoices share TeklifMasterModel and its parse rules with the other
                            // document reports.
                            faturaRaporu.Add(new TeklifMasterModel
                            {
                                ID = Convert.ToInt32(reader["ID"]),
                                MusteriKodu = reader["MUSTERIKODU"].ToString(),
                                Unvan = reader["UNVAN"].ToString(),
                                Tarih = reader["TARIH"] as DateTime?,
                                TeslimTarihi = reader["TESLIMTARIHI"] as DateTime?,
                                OdemeTarihi = reader["ODEMETARIHI"] as DateTime?,
                                EvrakSeri = reader["EVRAKSERI"].ToString(),
                                EvrakSira = long.Parse(reader["EVRAKSIRA"].ToString()),
                                Tipi = reader["TIPI"].ToString(),
                                EvrakTipi = reader["EVRAKTIPI"].ToString(),
                                NormalIade = reader["NORMALIADE"].ToString(),
                                AdresNo = int.Parse(reader["ADRESNO"].ToString()),
                                YazdirmaSayisi = int.Parse(reader["YAZDIRMASAYISI"].ToString()),
                                DepoKodu = reader["DEPOKODU"].ToString(),
                                DovizTipi = reader["DOVIZTIPI"].ToString(),
                                OdemeTipi = reader["ODEMETIPI"].ToString(),
                                OzelKod = reader["OZELKOD"].ToString(),
                                AraToplam = double.Parse(reader["ARATOPLAM"].ToString()),
                                GenelToplam = double.Parse(reader["GENELTOPLAM"].ToString()),

                            });
                        }
                    }

                    return Ok(faturaRaporu);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Bir hata oluştu: {ex.Message}");
            }
        }

        /// <summary>
        /// Narrows the invoice report to rows with TIPI ALIS and NORMALIADE IADE; the rest of the
        /// query and the mapping are unchanged.
        /// </summary>
        [HttpGet("GetAlisIadeFaturaRaporu")]
        public async Task<IActionResult> GetAlisIadeFaturaRaporu(DateTime baslangicTarihi, DateTime bitisTarihi, string kullaniciAdi, string lisansNumarasi, string sirketAdi)
        {
            try
            {
                bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);

                if (!isAuthenticated)
                {
                    return Unauthorized("Kullanıcı doğrulaması başarısız.");
                }

                string connectionString = _configuration.GetConnectionString("MOBILTEG").Replace("MOBILTEG", sirketAdi);

                // NORMALIADE is written without an alias. The values ALIS and IADE are compared
                // exactly as written.
                string faturaRaporuQuery = @"
        SELECT 
            Z.ID, 
            Z.MUSTERIKODU, 
            M.UNVAN,          
            Z.TARIH,            
            Z.EVRAKSERI,
            Z.EVRAKSIRA,
            Z.TIPI,
            Z.EVRAKTIPI,
            Z.GENELTOPLAM,Z.ARATOPLAM,Z.ADRESNO,Z.TESLIMTARIHI,Z.ODEMETARIHI,Z.DOVIZTIPI,Z.OZELKOD,Z.DEPOKODU,Z.NORMALIADE,Z.YAZDIRMASAYISI,Z.ODEMETIPI
        FROM FATURAMASTER2 Z WITH(NOLOCK),MUSTERI M
        WHERE M.MUSTERIKODU=Z.MUSTERIKODU AND Z.TARIH BETWEEN @BaslangicTarihi AND @BitisTarihi AND Z.PLASIYERKODU = @KullaniciAdi AND Z.EVRAKTIPI='FATURA' and Z.TIPI='ALIS' AND NORMALIADE='IADE' ORDER BY Z.TARIH ASC";

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync();

                    SqlCommand cmd = new SqlCommand(faturaRaporuQuery, conn);
                    cmd.Parameters.AddWithValue("@BaslangicTarihi", baslangicTarihi);
                    cmd.Parameters.AddWithValue("@BitisTarihi", bitisTarihi);
                    cmd.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);

                    List<TeklifMasterModel> faturaRaporu = new List<TeklifMasterModel>();

                    using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            faturaRaporu.Add(new TeklifMasterModel
                            {
                                ID = Convert.ToInt32(reader["ID"]),
                                MusteriKodu = reader["MUSTERIKODU"].ToString(),
                                Unvan = reader["UNVAN"].ToString(),
                                Tarih = reader["TARIH"] as DateTime?,
                                TeslimTarihi = reader["TESLIMTARIHI"] as DateTime?,
                                OdemeTarihi = reader["ODEMETARIHI"] as DateTime?,
                                EvrakSeri = reader["EVRAKSERI"].ToString(),
                                EvrakSira = long.Parse(reader["EVRAKSIRA"].ToString()),
                                Tipi = reader["TIPI"].ToString(),
                                EvrakTipi = reader["EVRAKTIPI"].ToString(),
                                NormalIade = reader["NORMALIADE"].ToString(),
                                AdresNo = int.Parse(reader["ADRESNO"].ToString()),
                                YazdirmaSayisi = int.Parse(reader["YAZDIRMASAYISI"].ToString()),
                                DepoKodu = reader["DEPOKODU"].ToString(),
                                DovizTipi = reader["DOVIZTIPI"].ToString(),
                                OdemeTipi = reader["ODEMETIPI"].ToString(),
                                OzelKod = reader["OZELKOD"].ToString(),
                                AraToplam = double.Parse(reader["ARATOPLAM"].ToString()),
                                GenelToplam = double.Parse(reader["GENELTOPLAM"].ToString()),

                            });
                        }
                    }

                    // Returns an empty list when no invoice in the range has this type and return
                    // flag.
                    return Ok(faturaRaporu);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Bir hata oluştu: {ex.Message}");
            }
        }

        /// <summary>
        /// The sales counterpart of the purchase-return report: it requires TIPI SATIS with
        /// NORMALIADE IADE.
        /// </summary>
        [HttpGet("GetSatisIadeFaturaRaporu")]
        public async Task<IActionResult> GetSatisIadeFaturaRaporu(DateTime baslangicTarihi, DateTime bitisTarihi, string kullaniciAdi, string lisansNumarasi, string sirketAdi)
        {
            try
            {
                bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);

                if (!isAuthenticated)
                {
                    return Unauthorized("Kullanıcı doğrulaması başarısız.");
                }

                string connectionString = _configuration.GetConnectionString("MOBILTEG").Replace("MOBILTEG", sirketAdi);

                // This query differs from GetAlisIadeFaturaRaporu only in the TIPI literal.
                string faturaRaporuQuery = @"
        SELECT 
            Z.ID, 
            Z.MUSTERIKODU, 
            M.UNVAN,          
            Z.TARIH,            
            Z.EVRAKSERI,
            Z.EVRAKSIRA,
            Z.TIPI,
            Z.EVRAKTIPI,
            Z.GENELTOPLAM,Z.ARATOPLAM,Z.ADRESNO,Z.TESLIMTARIHI,Z.ODEMETARIHI,Z.DOVIZTIPI,Z.OZELKOD,Z.DEPOKODU,Z.NORMALIADE,Z.YAZDIRMASAYISI,Z.ODEMETIPI
        FROM FATURAMASTER2 Z WITH(NOLOCK),MUSTERI M
        WHERE M.MUSTERIKODU=Z.MUSTERIKODU AND Z.TARIH BETWEEN @BaslangicTarihi AND @BitisTarihi AND Z.PLASIYERKODU = @KullaniciAdi AND Z.EVRAKTIPI='FATURA' and Z.TIPI='SATIS' AND NORMALIADE='IADE' ORDER BY Z.TARIH ASC";

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync();

                    SqlCommand cmd = new SqlCommand(faturaRaporuQuery, conn);
                    cmd.Parameters.AddWithValue("@BaslangicTarihi", baslangicTarihi);
                    cmd.Parameters.AddWithValue("@BitisTarihi", bitisTarihi);
                    cmd.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);

                    List<TeklifMasterModel> faturaRaporu = new List<TeklifMasterModel>();

                    using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            faturaRaporu.Add(new TeklifMasterModel
                            {
                                ID = Convert.ToInt32(reader["ID"]),
                                MusteriKodu = reader["MUSTERIKODU"].ToString(),
                                Unvan = reader["UNVAN"].ToString(),
                                Tarih = reader["TARIH"] as DateTime?,
                                TeslimTarihi = reader["TESLIMTARIHI"] as DateTime?,
                                OdemeTarihi = reader["ODEMETARIHI"] as DateTime?,
                                EvrakSeri = reader["EVRAKSERI"].ToString(),
                                EvrakSira = long.Parse(reader["EVRAKSIRA"].ToString()),
                                Tipi = reader["TIPI"].ToString(),
                                EvrakTipi = reader["EVRAKTIPI"].ToString(),
                                NormalIade = reader["NORMALIADE"].ToString(),
                                AdresNo = int.Parse(reader["ADRESNO"].ToString()),
                                YazdirmaSayisi = int.Parse(reader["YAZDIRMASAYISI"].ToString()),
                                DepoKodu = reader["DEPOKODU"].ToString(),
                                DovizTipi = reader["DOVIZTIPI"].ToString(),
                                OdemeTipi = reader["ODEMETIPI"].ToString(),
                                OzelKod = reader["OZELKOD"].ToString(),
                                AraToplam = double.Parse(reader["ARATOPLAM"].ToString()),
                                GenelToplam = double.Parse(reader["GENELTOPLAM"].ToString()),

                            });
                        }
                    }

                    // The list has the same shape as every other TeklifMasterModel report, so
                    // clients can share one row renderer.
                    return Ok(faturaRaporu);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Bir hata oluştu: {ex.Message}");
            }
        }

        /// <summary>
        /// Lists DEPOTRANSFER headers marked NORMAL from IRSALIYEMASTER2 whose target warehouse
        /// HEDEFDEPOKODU equals depoKodu, for the salesperson and date range.
        /// </summary>
        [HttpGet("GetAracYuklemeRaporu")]
        public async Task<IActionResult> GetAracYuklemeRaporu(DateTime baslangicTarihi, DateTime bitisTarihi, string kullaniciAdi, string lisansNumarasi, string sirketAdi,string depoKodu)
        {
            try
            {
                bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);

                if (!isAuthenticated)
                {
                    return Unauthorized("Kullanıcı doğrulaması başarısız.");
                }

                string connectionString = _configuration.GetConnectionString("MOBILTEG").Replace("MOBILTEG", sirketAdi);

                // HEDEFDEPOKODU is added to the column list. The comparison
                // Z.HEDEFDEPOKODU=@DepoKodu selects transfers into the given warehouse.
                string aracYuklemeRaporuQuery = @"
        SELECT 
            Z.ID, 
            Z.MUSTERIKODU, 
            M.UNVAN,          
            Z.TARIH,            
            Z.EVRAKSERI,
            Z.EVRAKSIRA,
            Z.TIPI,
            Z.EVRAKTIPI,
            Z.GENELTOPLAM,Z.ARATOPLAM,Z.ADRESNO,Z.TESLIMTARIHI,Z.ODEMETARIHI,Z.DOVIZTIPI,Z.OZELKOD,Z.DEPOKODU,Z.HEDEFDEPOKODU,Z.NORMALIADE,Z.YAZDIRMASAYISI,Z.ODEMETIPI
        FROM IRSALIYEMASTER2 Z WITH(NOLOCK),MUSTERI M
        WHERE M.MUSTERIKODU=Z.MUSTERIKODU AND Z.TARIH BETWEEN @BaslangicTarihi AND @BitisTarihi AND Z.PLASIYERKODU = @KullaniciAdi AND Z.EVRAKTIPI='DEPOTRANSFER' AND NORMALIADE='NORMAL' AND Z.HEDEFDEPOKODU=@DepoKodu ORDER BY Z.TARIH ASC";

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync();

                    SqlCommand cmd = new SqlCommand(aracYuklemeRaporuQuery, conn);
                    cmd.Parameters.AddWithValue("@BaslangicTarihi", baslangicTarihi);
                    cmd.Parameters.AddWithValue("@BitisTarihi", bitisTarihi);
                    cmd.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);
                    // depoKodu is a string here, unlike the int in GetDepoStokRaporu, so it is
                    // sent as text.
                    cmd.Parameters.AddWithValue("@DepoKodu", depoKodu);

                    List<TeklifMasterModel> aracYuklemeRaporu = new List<TeklifMasterModel>();

                    using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // HedefDepoKodu is filled only in this report and
                            // GetAracBosaltmaRaporu, because only their queries select that
                            // column.
                            aracYuklemeRaporu.Add(new TeklifMasterModel
                            {
                                ID = Convert.ToInt32(reader["ID"]),
                                MusteriKodu = reader["MUSTERIKODU"].ToString(),
                                Unvan = reader["UNVAN"].ToString(),
                                Tarih = reader["TARIH"] as DateTime?,
                                TeslimTarihi = reader["TESLIMTARIHI"] as DateTime?,
                                OdemeTarihi = reader["ODEMETARIHI"] as DateTime?,
                                EvrakSeri = reader["EVRAKSERI"].ToString(),
                                EvrakSira = long.Parse(reader["EVRAKSIRA"].ToString()),
                                Tipi = reader["TIPI"].ToString(),
                                EvrakTipi = reader["EVRAKTIPI"].ToString(),
                                NormalIade = reader["NORMALIADE"].ToString(),
                                AdresNo = int.Parse(reader["ADRESNO"].ToString()),
                                YazdirmaSayisi = int.Parse(reader["YAZDIRMASAYISI"].ToString()),
                                DepoKodu = reader["DEPOKODU"].ToString(),
                                HedefDepoKodu= reader["HEDEFDEPOKODU"].ToString(),
                                DovizTipi = reader["DOVIZTIPI"].ToString(),
                                OdemeTipi = reader["ODEMETIPI"].ToString(),
                                OzelKod = reader["OZELKOD"].ToString(),
                                AraToplam = double.Parse(reader["ARATOPLAM"].ToString()),
                                GenelToplam = double.Parse(reader["GENELTOPLAM"].ToString()),

                            });
                        }
                    }

                    return Ok(aracYuklemeRaporu);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Bir hata oluştu: {ex.Message}");
            }
        }

        /// <summary>
        /// The mirror of GetAracYuklemeRaporu: it matches the source warehouse DEPOKODU instead of
        /// the target. A transfer from warehouse 1 to warehouse 5 appears here for depoKodu 1 and
        /// in the loading report for depoKodu 5.
        /// </summary>
        [HttpGet("GetAracBosaltmaRaporu")]
        public async Task<IActionResult> GetAracBosaltmaRaporu(DateTime baslangicTarihi, DateTime bitisTarihi, string kullaniciAdi, string lisansNumarasi, string sirketAdi, string depoKodu)
        {
            try
            {
                bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);

                if (!isAuthenticated)
                {
                    return Unauthorized("Kullanıcı doğrulaması başarısız.");
                }

                string connectionString = _configuration.GetConnectionString("MOBILTEG").Replace("MOBILTEG", sirketAdi);

                // The only change from the loading query is the final warehouse comparison,
                // Z.DEPOKODU=@DepoKodu.
                string aracBosaltmaRaporuQuery = @"
        SELECT 
            Z.ID, 
            Z.MUSTERIKODU, 
            M.UNVAN,          
            Z.TARIH,            
            Z.EVRAKSERI,
            Z.EVRAKSIRA,
            Z.TIPI,
            Z.EVRAKTIPI,
            Z.GENELTOPLAM,Z.ARATOPLAM,Z.ADRESNO,Z.TESLIMTARIHI,Z.ODEMETARIHI,Z.DOVIZTIPI,Z.OZELKOD,Z.DEPOKODU,Z.HEDEFDEPOKODU,Z.NORMALIADE,Z.YAZDIRMASAYISI,Z.ODEMETIPI
        FROM IRSALIYEMASTER2 Z WITH(NOLOCK),MUSTERI M
        WHERE M.MUSTERIKODU=Z.MUSTERIKODU AND Z.TARIH BETWEEN @BaslangicTarihi AND @BitisTarihi AND Z.PLASIYERKODU = @KullaniciAdi AND Z.EVRAKTIPI='DEPOTRANSFER' AND NORMALIADE='NORMAL' AND Z.DEPOKODU=@DepoKodu ORDER BY Z.TARIH ASC";

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync();

                    SqlCommand cmd = new SqlCommand(aracBosaltmaRaporuQuery, conn);
                    cmd.Parameters.AddWithValue("@BaslangicTarihi", baslangicTarihi);
                    cmd.Parameters.AddWithValue("@BitisTarihi", bitisTarihi);
                    cmd.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);
                    cmd.Parameters.AddWithValue("@DepoKodu", depoKodu);

                    List<TeklifMasterModel> aracBosaltmaRaporu = new List<TeklifMasterModel>();

                    using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // Both warehouse codes are mapped, so the caller can see where each
                            // unloaded transfer went.
                            aracBosaltmaRaporu.Add(new TeklifMasterModel
                            {
                                ID = Convert.ToInt32(reader["ID"]),
                                MusteriKodu = reader["MUSTERIKODU"].ToString(),
                                Unvan = reader["UNVAN"].ToString(),
                                Tarih = reader["TARIH"] as DateTime?,
                                TeslimTarihi = reader["TESLIMTARIHI"] as DateTime?,
                                OdemeTarihi = reader["ODEMETARIHI"] as DateTime?,
                                EvrakSeri = reader["EVRAKSERI"].ToString(),
                                EvrakSira = long.Parse(reader["EVRAKSIRA"].ToString()),
                                Tipi = reader["TIPI"].ToString(),
                                EvrakTipi = reader["EVRAKTIPI"].ToString(),
                                NormalIade = reader["NORMALIADE"].ToString(),
                                AdresNo = int.Parse(reader["ADRESNO"].ToString()),
                                YazdirmaSayisi = int.Parse(reader["YAZDIRMASAYISI"].ToString()),
                                DepoKodu = reader["DEPOKODU"].ToString(),
                                HedefDepoKodu = reader["HEDEFDEPOKODU"].ToString(),
                                DovizTipi = reader["DOVIZTIPI"].ToString(),
                                OdemeTipi = reader["ODEMETIPI"].ToString(),
                                OzelKod = reader["OZELKOD"].ToString(),
                                AraToplam = double.Parse(reader["ARATOPLAM"].ToString()),
                                GenelToplam = double.Parse(reader["GENELTOPLAM"].ToString()),

                            });
                        }
                    }

                    return Ok(aracBosaltmaRaporu);
                }
            }
            catch (Exception ex)
            {
                // As in every action, any failure here, including a parse error on a NULL column,
                // returns 500 with the exception message.
                return StatusCode(500, $"Bir hata oluştu: {ex.Message}");
            }
        }
    }
}
