/*
 * Serves HTTP endpoints that read, add, update and delete stock-count rows in the SAYIM table of a
 * SQL Server database chosen per request. Every action first calls AuthenticateUser with the
 * caller's code, license number and company name. Each action then builds a connection string from
 * the MOBILTEG entry with its InitialCatalog replaced by the company name, opens its own
 * connection and runs a single parameterized statement. Most read actions load the reader into a
 * DataTable and flatten it through DataTableToList, so the JSON keys are exactly the SQL column
 * names or aliases. Rows are grouped into documents by the EVRAKSERI and FISNO pair, and most
 * queries also filter on PLASIYERKODU equal to the caller's kullaniciAdi.
 */
using DorraTor.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Data;
using System.Data.SqlClient;

namespace DorraTor.Controllers
{
    /// <summary>
    /// With ApiController, the plain string and int parameters of the actions bind from the query
    /// string, while SayimModel parameters bind from the JSON request body.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class SayimController : ControllerBase
    {
        /// <summary>
        /// The only state the controller holds; it is read solely to get the MOBILTEG connection
        /// string, so no data is shared between requests.
        /// </summary>
        private readonly IConfiguration _configuration;

        public SayimController(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Counts rows in PLASIYERLER whose code and license match and whose AKTIF flag is 1, in
        /// the database named by sirketAdi, and returns true for a count of one or more. A count of
        /// 0 means the code is unknown, the license differs or the user is inactive. Connection or
        /// query errors are not caught here; they surface in the calling action.
        /// </summary>
        private async Task<bool> AuthenticateUser(string kullaniciAdi, string lisansNumarasi, string sirketAdi)
        {
            const string query = "SELECT COUNT(*) FROM PLASIYERLER WHERE PLASIYERKODU = @KullaniciAdi AND LISANSNUMARASI = @LisansNumarasi AND AKTIF = 1";
            // The builder keeps the server and credentials from the configured string and swaps
            // only the database name. So a caller with company name X is checked against the
            // PLASIYERLER table of database X.
            var connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG")) { InitialCatalog = sirketAdi }.ConnectionString;

            using (var conn = new SqlConnection(connectionString))
            {
                using (var cmd = new SqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);
                    cmd.Parameters.AddWithValue("@LisansNumarasi", lisansNumarasi);
                    await conn.OpenAsync();
                    // COUNT(*) comes back as a SQL int, so the boxed result can be unboxed
                    // straight to int.
                    int count = (int)await cmd.ExecuteScalarAsync();
                    return count > 0;
                }
            }
        }

        /// <summary>
        /// Flattens a DataTable into one dictionary per row, keyed by column name, in row order.
        /// NULL cells stay as DBNull.Value because row[col] is copied as is. An empty table gives
        /// an empty list, so callers can still return 200 with [].
        /// </summary>
        private List<Dictionary<string, object>> DataTableToList(DataTable table)
        {
            var list = new List<Dictionary<string, object>>();
            foreach (DataRow row in table.Rows)
            {
                var dict = new Dictionary<string, object>();
                foreach (DataColumn col in table.Columns)
                {
                    dict[col.ColumnName] = row[col];
                }
                list.Add(dict);
            }
            return list;
        }

        // GET: api/Sayim/GetSonEvrakSeri
        [HttpGet]
        [Route("GetSonEvrakSeri")]
        public async Task<IActionResult> GetSonEvrakSeri(string kullaniciAdi, string lisansNumarasi, string sirketAdi)
        {
            // Unlike most actions here, the try also covers authentication, so a failed login
            // query becomes a 500 instead of escaping the action.
            try
            {
                // Kullanıcı doğrulaması
                bool isAuthorized = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
                if (!isAuthorized)
                {
                    return Unauthorized("Kullanıcı doğrulaması başarısız.");
                }

                // Stays empty unless one of the two branches below loads a row into it.
                DataTable tableSeri = new DataTable();
                // The same database selection as in AuthenticateUser, so the series lookup runs in
                // the company database the caller was checked against.
                string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG")) { InitialCatalog = sirketAdi }.ConnectionString;

                // Decides between a generated series and the most recent open one. For example, a
                // caller "P01" with no SAYIM rows where AKTARILDI = 0 gets "DSP01". This helper
                // runs the same TOP 1 query as the else branch below, so the open-row path makes
                // two round trips.
                bool kayitVarmi = await EvrakSeriKaydiVarmi(kullaniciAdi, lisansNumarasi, sirketAdi);
                if (!kayitVarmi)
                {
                    // Eğer kayıt yoksa, DS+PlasiyerKodu seri no'su döndürülür.
                    string querySeri = "SELECT 'DS' + @KullaniciAdi AS SONUC";
                    // A SELECT with no FROM clause returns exactly one row, so this branch yields
                    // a single SONUC value built from the caller's code.
                    using (SqlConnection conn = new SqlConnection(connectionString))
                    {
                        await conn.OpenAsync();
                        using (SqlCommand cmdSeri = new SqlCommand(querySeri, conn))
                        {
                            cmdSeri.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);
                            using (SqlDataReader readerSeri = await cmdSeri.ExecuteReaderAsync())
                            {
                                if (readerSeri.HasRows)
                                {
                                    tableSeri.Load(readerSeri);
                                }
                                else
                                {
                                    return NotFound("Evrak seri kaydı bulunamadı.");
                                }
                                readerSeri.Close();
                            }
                        }
                    }
                }
                else
                {
                    // Kayıt varsa, en son evrak seri kaydı getirilir.
                    string querySeri = @"SELECT TOP 1 EVRAKSERI as SONUC 
                                 FROM SAYIM WITH(NOLOCK)
                                 WHERE PLASIYERKODU = @KullaniciAdi AND AKTARILDI = 0
                                 ORDER BY ID DESC";
                    // Reads the EVRAKSERI of the caller's highest-ID row that has not been
                    // transferred. The helper and this query use separate connections, so rows
                    // removed in between can still lead to the NotFound below.
                    using (SqlConnection conn = new SqlConnection(connectionString))
                    {
                        await conn.OpenAsync();
                        using (SqlCommand cmdSeri = new SqlCommand(querySeri, conn))
                        {
                            cmdSeri.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);
                            using (SqlDataReader readerSeri = await cmdSeri.ExecuteReaderAsync())
                            {
                                if (readerSeri.HasRows)
                                {
                                    tableSeri.Load(readerSeri);
                                }
                                else
                                {
                                    return NotFound("Son evrak seri kaydı bulunamadı.");
                                }
                                readerSeri.Close();
                            }
                        }
                    }
                }

                // On success the body is a one-element list such as [{"SONUC": "DSP01"}].
                var data = DataTableToList(tableSeri);
                return Ok(data);
            }
            catch (Exception ex)
            {
                // Any failure, including one rethrown by EvrakSeriKaydiVarmi, is turned into a 500
                // whose text carries the exception message.
                return StatusCode(500, "Sunucu hatası: " + ex.Message);
            }
        }


        // Yardımcı metot: EvrakSeriKaydiVarmi
        private async Task<bool> EvrakSeriKaydiVarmi(string kullaniciAdi, string lisansNumarasi, string sirketAdi)
        {
            // Reports whether the caller has at least one SAYIM row with AKTARILDI = 0. Only
            // HasRows is checked; the series value itself is not read.
            try
            {
                bool result = false;

                string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG")) { InitialCatalog = sirketAdi }.ConnectionString;

                string querySeri = @"SELECT TOP 1 EVRAKSERI as SONUC 
                             FROM SAYIM WITH(NOLOCK)
                             WHERE PLASIYERKODU = @KullaniciAdi AND AKTARILDI = 0
                             ORDER BY ID DESC";

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync();
                    using (SqlCommand cmdSeri = new SqlCommand(querySeri, conn))
                    {
                        cmdSeri.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);
                        using (SqlDataReader readerSeri = await cmdSeri.ExecuteReaderAsync())
                        {
                            if (readerSeri.HasRows)
                            {
                                result = true;
                            }

                            readerSeri.Close();
                        }
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                // The error is written to the console and then rethrown with its stack intact, so
                // GetSonEvrakSeri's catch still produces the 500.
                Console.WriteLine("EvrakSeriKaydiVarmi Hatası: " + ex.Message);
                throw;
            }
        }

        // GET: api/Sayim/GetSonEvrakSira
        [HttpGet]
        [Route("GetSonEvrakSira")]
        public async Task<IActionResult> GetSonEvrakSira(string kullaniciAdi, string lisansNumarasi, string sirketAdi, string evrakSeri)
        {
            // There is no try block in this action, so database errors from here on propagate out
            // of it.
            bool isAuthorized = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
            if (!isAuthorized)
            {
                return Unauthorized("Kullanıcı doğrulaması başarısız.");
            }

            string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG")) { InitialCatalog = sirketAdi }.ConnectionString;

            // MAX over no matching rows yields NULL, which ISNULL maps to 0. For example, open
            // rows with FISNO 3 and 5 in the series give 5, and a series with no open rows gives
            // 0. The filter uses only the series and the transfer flag, not the plasiyer code.
            string query = @"SELECT ISNULL(MAX(FISNO),0) AS SONUC 
         FROM SAYIM WITH(NOLOCK) 
         WHERE EVRAKSERI = @EvrakSeri AND AKTARILDI = 0";
            DataTable tableSira = new DataTable();
            using (var conn = new SqlConnection(connectionString))
            {
                using (var cmdSira = new SqlCommand(query, conn))
                {
                    cmdSira.Parameters.AddWithValue("@EvrakSeri", evrakSeri);
                    await conn.OpenAsync();
                    using (SqlDataReader readerSira = await cmdSira.ExecuteReaderAsync())
                    {
                        // An aggregate without GROUP BY always returns one row, so the list
                        // returned below always has exactly one element.
                        tableSira.Load(readerSira);
                        readerSira.Close();
                        conn.Close();
                    }
                }
            }

            var dataSira = DataTableToList(tableSira);
            return Ok(dataSira);
        }


        // GET: api/Sayim/GetSayimByEvrakSeriSira
        [HttpGet]
        [Route("GetSayimByEvrakSeriSira")]
        public async Task<IActionResult> GetSayimByEvrakSeriSira(string evrakSeri, string evrakSira, string kullaniciAdi, string lisansNumarasi, string sirketAdi)
        {
            // Returns every line of one document for the caller, joined with STOK to add the
            // product name.
            bool isAuthorized = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
            if (!isAuthorized)
            {
                return Unauthorized("Kullanıcı doğrulaması başarısız.");
            }

            // Şirket bilgisine göre bağlantı cümlesi alınır.
            string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG")) { InitialCatalog = sirketAdi }.ConnectionString;

            // SAYIM ve STOK tablolarından ilgili evrak serisi ve sira numarasına göre tüm sayım kayıtlarını çekiyoruz.
            // Burada, sayım kayıtlarındaki STOKKODU ile STOK tablosundaki STOKADI alanı eşleştirilerek STOKADI bilgisi de alınıyor.
            // Ayrıca, tablolara erişimde NOLOCK kullanılıyor.
            string query = @"SELECT SYM.ID
      ,SYM.STOKKODU
	  ,S.STOKADI
      ,SYM.DEPOKODU
      ,SYM.MIKTAR
      ,SYM.BIRIMKODU
      ,SYM.FISNO
      ,SYM.BARKOD
      ,SYM.MUSTERIKODU
      ,SYM.PLASIYERKODU
      ,SYM.TARIH
      ,SYM.AKTARILDI
      ,SYM.EVRAKSERI
      ,SYM.SERINO
      ,SYM.LOTNO      
      ,SYM.FIYAT      
      ,SYM.ADRESKODU
  FROM SAYIM SYM WITH(NOLOCK),STOK S WITH(NOLOCK) WHERE SYM.STOKKODU=S.STOKKODU AND SYM.EVRAKSERI = @EvrakSeri and SYM.FISNO=@FisNo AND SYM.PLASIYERKODU = @PlasiyerKodu";

            // The comma join with SYM.STOKKODU = S.STOKKODU acts as an inner join. A count row
            // whose stock code is absent from STOK is left out of the result. Without an ORDER BY,
            // row order is whatever the server returns.
            DataTable table = new DataTable();
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                using (SqlCommand cmd = new SqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@EvrakSeri", evrakSeri);
                    // The FisNo value is sent as a string parameter, so SQL Server has to convert
                    // it to compare it with FISNO.
                    cmd.Parameters.AddWithValue("@FisNo", evrakSira);
                    cmd.Parameters.AddWithValue("@PlasiyerKodu", kullaniciAdi);
                    await conn.OpenAsync();
                    using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        table.Load(reader);
                        reader.Close();
                    }
                }
            }

            var data = DataTableToList(table);
            // An empty result becomes 404 here, whereas GetSayimlarByFisNo returns 200 with an
            // empty list for the same case.
            if (data.Any())
            {
                return Ok(data);
            }
            return NotFound("Sayım kaydı bulunamadı.");
        }



        // GET: api/Sayim/GetSayimCount
        [HttpGet("GetSayimCount")]
        public async Task<IActionResult> GetSayimCount(string kullaniciAdi, string lisansNumarasi, string sirketAdi, string evrakSeri,string evrakSira)
        {
            // Kullanıcı doğrulaması yapılıyor.
            bool isAuthorized = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
            // As in GetSonEvrakSira, this action has no try block, so database errors escape it.
            if (!isAuthorized)
            {
                return Unauthorized("Kullanıcı doğrulaması başarısız.");
            }

            // Şirket bilgisine göre bağlantı cümlesi alınır.
            string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG")) { InitialCatalog = sirketAdi }.ConnectionString;

            // Sayım tablosundaki AKTARILDI = 0 şartıyla COUNT hesaplıyoruz.
            string query = "SELECT COUNT(*) AS SONUC FROM SAYIM WITH(NOLOCK) WHERE PLASIYERKODU = @PlasiyerKodu AND EVRAKSERI=@EvrakSeri AND FISNO=@EvrakSira AND AKTARILDI = 0";

            // The count includes only the caller's lines in the given series and FISNO that are
            // still untransferred.
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync();
                using (SqlCommand cmd = new SqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@PlasiyerKodu", kullaniciAdi);
                    cmd.Parameters.AddWithValue("@EvrakSeri", evrakSeri);
                    cmd.Parameters.AddWithValue("@EvrakSira", evrakSira);
                    var result = await cmd.ExecuteScalarAsync();
                    // COUNT(*) always yields a row, so the null fallback is only a guard. The
                    // response body is a bare number, for example 3.
                    return Ok(result == null ? 0 : Convert.ToInt32(result));
                }
            }
        }

        // GET: api/Sayim/GetSayimlar
        [HttpGet]
        [Route("GetSayimlar")]
        public async Task<IActionResult> GetSayimlar(string kullaniciAdi, string lisansNumarasi, string sirketAdi)
        {
            // Kullanıcı doğrulaması
            bool isAuthorized = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
            // Lists the caller's documents, transferred or not, with the newest first.
            if (!isAuthorized)
            {
                return Unauthorized("Kullanıcı doğrulaması başarısız.");
            }

            string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG")) { InitialCatalog = sirketAdi }.ConnectionString;

            // GROUP BY returns one row per distinct combination of the five columns. A document
            // whose lines differ in TARIH or DEPOKODU therefore appears more than once. ORDER BY
            // MAX(ID) DESC puts the group holding the most recently inserted row at the top.
            string query = @"SELECT EVRAKSERI,FISNO,TARIH,DEPOKODU,PLASIYERKODU FROM SAYIM WITH(NOLOCK) WHERE PLASIYERKODU = @PlasiyerKodu GROUP BY EVRAKSERI,FISNO,TARIH,DEPOKODU,PLASIYERKODU ORDER BY MAX(ID) DESC";

            DataTable table = new DataTable();
            using (var conn = new SqlConnection(connectionString))
            {
                using (var cmd = new SqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@PlasiyerKodu", kullaniciAdi);
                    await conn.OpenAsync();
                    using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        table.Load(reader);
                        reader.Close();
                    }
                }
            }

            // A caller with no rows gets 200 with an empty list.
            var data = DataTableToList(table);
            return Ok(data);
        }


        // GET: api/Sayim/GetSayimlarByFisNo
        [HttpGet]
        [Route("GetSayimlarByFisNo")]
        public async Task<IActionResult> GetSayimlarByFisNo(string evrakSeri, string fisNo, string kullaniciAdi, string lisansNumarasi, string sirketAdi)
        {
            // Returns the same columns and join as GetSayimByEvrakSeriSira, but ordered by ID
            // descending, and it answers 200 even when nothing matches.
            bool isAuthorized = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
            if (!isAuthorized)
            {
                return Unauthorized("Kullanıcı doğrulaması başarısız.");
            }

            string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG")) { InitialCatalog = sirketAdi }.ConnectionString;

            // Sorting by ID descending puts the newest scanned lines first.
            string query = @"SELECT SYM.ID
      ,SYM.STOKKODU
	  ,S.STOKADI
      ,SYM.DEPOKODU
      ,SYM.MIKTAR
      ,SYM.BIRIMKODU
      ,SYM.FISNO
      ,SYM.BARKOD
      ,SYM.MUSTERIKODU
      ,SYM.PLASIYERKODU
      ,SYM.TARIH
      ,SYM.AKTARILDI
      ,SYM.EVRAKSERI
      ,SYM.SERINO
      ,SYM.LOTNO      
      ,SYM.FIYAT      
      ,SYM.ADRESKODU
  FROM SAYIM SYM WITH(NOLOCK),STOK S WITH(NOLOCK) WHERE SYM.STOKKODU=S.STOKKODU AND SYM.EVRAKSERI=@EvrakSeri AND SYM.FISNO = @FisNo AND SYM.PLASIYERKODU = @PlasiyerKodu ORDER BY ID DESC";

            // Lines whose STOKKODU has no STOK match are dropped by the join, just as in
            // GetSayimByEvrakSeriSira.
            DataTable table = new DataTable();
            using (var conn = new SqlConnection(connectionString))
            {
                using (var cmd = new SqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@EvrakSeri", evrakSeri);
                    cmd.Parameters.AddWithValue("@FisNo", fisNo);
                    cmd.Parameters.AddWithValue("@PlasiyerKodu", kullaniciAdi);
                    await conn.OpenAsync();
                    using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        table.Load(reader);
                        reader.Close();
                    }
                }
            }

            var data = DataTableToList(table);
            return Ok(data);
        }


        // POST: api/Sayim/AddSayimSimple
        [HttpPost]
        [Route("AddSayimSimple")]
        public async Task<IActionResult> AddSayimSimple([FromBody] SayimModel model)
        {
            // Credentials come from the body model here, not from the query string. Authentication
            // sits outside the try, so its failures are not converted to 500.
            bool isAuthorized = await AuthenticateUser(model.KullaniciAdi, model.LisansNumarasi, model.SirketAdi);
            if (!isAuthorized)
            {
                return Unauthorized("Kullanıcı doğrulaması başarısız.");
            }

            try
            {
                // The row is written to the database named by model.SirketAdi, the same one the
                // credentials were checked against.
                string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG")) { InitialCatalog = model.SirketAdi }.ConnectionString;

                // These stay null when no matching line exists. That null decides between the
                // UPDATE and INSERT branches below.
                int? existingId = null;
                double? existingMiktar = null;

                // Çakışan kaydı sorgulama
                string checkQuery = @"
                    SELECT ID, MIKTAR
                    FROM SAYIM WITH(NOLOCK)
                    WHERE STOKKODU = @STOKKODU
                    AND EVRAKSERI = @EVRAKSERI
                    AND FISNO = @FISNO
                    AND ISNULL(ADRESKODU, '') = ISNULL(@ADRESKODU, '')
                    AND PLASIYERKODU = @PLASIYERKODU";

                // A line counts as the same item when the stock code, series, document number,
                // address code and caller all match. Scanning an item again then adds to its
                // quantity instead of creating a second row.
                using (SqlConnection checkConn = new SqlConnection(connectionString))
                using (SqlCommand checkCmd = new SqlCommand(checkQuery, checkConn))
                {
                    // A null value is sent as DBNull, and an equality test against NULL is never
                    // true. So a model with a null STOKKODU, EVRAKSERI or FISNO never finds a
                    // match and always goes to INSERT.
                    checkCmd.Parameters.AddWithValue("@STOKKODU", (object)model.STOKKODU ?? DBNull.Value);
                    checkCmd.Parameters.AddWithValue("@EVRAKSERI", (object)model.EVRAKSERI ?? DBNull.Value);
                    checkCmd.Parameters.AddWithValue("@FISNO", (object)model.FISNO ?? DBNull.Value);
                    // ISNULL on both sides makes a null or missing address code match rows whose
                    // ADRESKODU is NULL or an empty string.
                    checkCmd.Parameters.AddWithValue("@ADRESKODU", (object)model.ADRESKODU ?? DBNull.Value);
                    checkCmd.Parameters.AddWithValue("@PLASIYERKODU", model.KullaniciAdi);

                    await checkConn.OpenAsync();
                    using (var reader = await checkCmd.ExecuteReaderAsync())
                    {
                        // Only the first matching row is read. If several rows match, which one is
                        // updated is not defined, because the query has no ORDER BY.
                        if (reader.Read())
                        {
                            // GetInt32 and GetDouble need ID to be an int column and MIKTAR a
                            // float column. Any other column type throws here, and the catch below
                            // turns that into a 500.
                            existingId = reader.GetInt32(reader.GetOrdinal("ID"));
                            // A NULL quantity leaves existingMiktar null, and it is treated as 0
                            // in the sum below.
                            if (!reader.IsDBNull(reader.GetOrdinal("MIKTAR")))
                            {
                                existingMiktar = reader.GetDouble(reader.GetOrdinal("MIKTAR"));
                            }
                        }
                    }
                }

                // Çakışma durumuna göre güncelle veya ekle
                if (existingId.HasValue)
                {
                    // Çakışan kayıt varsa, mevcut miktara yeni miktarı ekle ve UPDATE yap
                    string updateQuery = @"
                        UPDATE SAYIM
                        SET MIKTAR = @NewMiktar,
                            BARKOD = @BARKOD, -- Güncel barkodu da alabiliriz
                            TARIH = @TARIH, -- Tarihi de güncelleyebiliriz
                            GUNCELLEYEN = @GUNCELLEYEN,
                            GUNCELLEMEZAMANI = @GUNCELLEMEZAMANI
                        WHERE ID = @ID";

                    // In the merge branch only the quantity, barcode, date and update audit fields
                    // change. Other fields in the request, such as DEPOKODU or FIYAT, are not
                    // applied to the existing row.
                    using (SqlConnection conn = new SqlConnection(connectionString))
                    using (SqlCommand cmd = new SqlCommand(updateQuery, conn))
                    {
                        // Missing values count as 0. An existing 4.5 plus an incoming 2 stores
                        // 6.5, and a request with no MIKTAR keeps 4.5 while still refreshing the
                        // barcode and date.
                        double newMiktar = (existingMiktar ?? 0) + (model.MIKTAR ?? 0);
                        cmd.Parameters.AddWithValue("@NewMiktar", newMiktar);
                        cmd.Parameters.AddWithValue("@BARKOD", (object)model.BARKOD ?? DBNull.Value);
                        // A request without TARIH overwrites the stored date with NULL.
                        cmd.Parameters.AddWithValue("@TARIH", (object)model.TARIH ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@GUNCELLEYEN", model.KullaniciAdi);
                        // The server's local clock is used, not UTC.
                        cmd.Parameters.AddWithValue("@GUNCELLEMEZAMANI", DateTime.Now);
                        cmd.Parameters.AddWithValue("@ID", existingId.Value);

                        await conn.OpenAsync();
                        await cmd.ExecuteNonQueryAsync();
                        // The reply carries the merged total so the client can show it without
                        // reloading.
                        return Ok(new { Message = "Sayım kaydı başarıyla güncellendi.", Id = existingId.Value, YeniMiktar = newMiktar });
                    }
                }
                else
                {
                    // Çakışan kayıt yoksa, yeni bir kayıt oluştur (INSERT)
                    string insertQuery = @"
                        INSERT INTO SAYIM (
                            STOKKODU, DEPOKODU, MIKTAR, BIRIMKODU, FISNO, BARKOD, MUSTERIKODU, PLASIYERKODU, TARIH, AKTARILDI, EVRAKSERI, SERINO, LOTNO,
                            FIYAT, KAYITEDEN, KAYITZAMANI, ADRESKODU
                        ) VALUES (
                            @STOKKODU, @DEPOKODU, @MIKTAR, @BIRIMKODU, @FISNO, @BARKOD, @MUSTERIKODU, @PLASIYERKODU, @TARIH, @AKTARILDI, @EVRAKSERI, @SERINO, @LOTNO,
                            @FIYAT, @KAYITEDEN, @KAYITZAMANI, @ADRESKODU
                        );
                        SELECT SCOPE_IDENTITY();";

                    // The insert and SELECT SCOPE_IDENTITY() run as one batch on one connection,
                    // so the identity returned belongs to this INSERT.
                    using (SqlConnection conn = new SqlConnection(connectionString))
                    using (SqlCommand cmd = new SqlCommand(insertQuery, conn))
                    {
                        cmd.Parameters.AddWithValue("@STOKKODU", (object)model.STOKKODU ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@DEPOKODU", (object)model.DEPOKODU ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@MIKTAR", (object)model.MIKTAR ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@BIRIMKODU", (object)model.BIRIMKODU ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@FISNO", (object)model.FISNO ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@BARKOD", (object)model.BARKOD ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@MUSTERIKODU", (object)model.MUSTERIKODU ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@PLASIYERKODU", model.KullaniciAdi);
                        cmd.Parameters.AddWithValue("@TARIH", (object)model.TARIH ?? DBNull.Value);
                        // A missing AKTARILDI defaults to false. The new line then counts as open
                        // for the AKTARILDI = 0 queries above.
                        cmd.Parameters.AddWithValue("@AKTARILDI", model.AKTARILDI ?? false);
                        cmd.Parameters.AddWithValue("@EVRAKSERI", (object)model.EVRAKSERI ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@SERINO", (object)model.SERINO ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@LOTNO", (object)model.LOTNO ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@FIYAT", (object)model.FIYAT ?? DBNull.Value);
                        // KAYITEDEN and PLASIYERKODU both come from the authenticated user name,
                        // not from fields the client can set in the model.
                        cmd.Parameters.AddWithValue("@KAYITEDEN", model.KullaniciAdi);
                        cmd.Parameters.AddWithValue("@KAYITZAMANI", DateTime.Now);

                        // Adres kodu boş ise DBNull gönderilir
                        cmd.Parameters.AddWithValue("@ADRESKODU",
                            !string.IsNullOrEmpty(model.ADRESKODU) ? model.ADRESKODU : (object)DBNull.Value);

                        // The empty address code is stored as NULL just above, which keeps it
                        // consistent with the ISNULL comparison in the duplicate check.
                        await conn.OpenAsync();
                        // SCOPE_IDENTITY() returns a SQL numeric value, so Id arrives as a
                        // decimal, not an int.
                        object newId = await cmd.ExecuteScalarAsync();
                        return Ok(new { Message = "Sayım kaydı başarıyla eklendi.", Id = newId });
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures in the check or in the write come back as a 500 whose text includes the
                // exception message.
                return StatusCode(500, "İşlem sırasında bir hata oluştu: " + ex.Message);
            }
        }


        // PUT: api/Sayim/UpdateSayimSimple?id=1
        [HttpPut]
        [Route("UpdateSayimSimple")]
        public async Task<IActionResult> UpdateSayimSimple(int id, string kullaniciAdi, string lisansNumarasi, string sirketAdi, [FromBody] SayimModel model)
        {
            // Here the credentials come from the query string and only the row data comes from the
            // body, unlike AddSayimSimple.
            bool isAuthorized = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
            if (!isAuthorized)
            {
                return Unauthorized("Kullanıcı doğrulaması başarısız.");
            }

            try
            {
                // The UPDATE below overwrites every listed column. Any field left out of the body
                // is stored as NULL, not kept, apart from the columns given fixed values.
                string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG")) { InitialCatalog = sirketAdi }.ConnectionString;
                string updateQuery = @"
                    UPDATE SAYIM SET
                        STOKKODU = @STOKKODU,
                        DEPOKODU = @DEPOKODU,
                        MIKTAR = @MIKTAR,
                        BIRIMKODU = @BIRIMKODU,
                        FISNO = @FISNO,
                        BARKOD = @BARKOD,
                        MUSTERIKODU = @MUSTERIKODU,
                        PLASIYERKODU = @PLASIYERKODU,
                        TARIH = @TARIH,
                        AKTARILDI = @AKTARILDI,
                        EVRAKSERI = @EVRAKSERI,
                        SERINO = @SERINO,
                        LOTNO = @LOTNO,
                        FARK = @FARK,                        
                        FIYAT = @FIYAT,
                        OKUMAMIKTARI = @OKUMAMIKTARI,
                        KASAMIKTARI = @KASAMIKTARI,
                        GUNCELLEYEN = @GUNCELLEYEN,
                        GUNCELLEMEZAMANI = @GUNCELLEMEZAMANI,
                        ADRESKODU = @ADRESKODU
                    WHERE ID = @Id AND PLASIYERKODU = @PlasiyerKodu";
                using (var conn = new SqlConnection(connectionString))
                using (var cmd = new SqlCommand(updateQuery, conn))
                {
                    // The WHERE clause tests the row ID together with the plasiyer code. If no row
                    // has that ID and code, zero rows are affected and the action returns 404.
                    cmd.Parameters.AddWithValue("@Id", id);
                    cmd.Parameters.AddWithValue("@STOKKODU", (object)model.STOKKODU ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@DEPOKODU", (object)model.DEPOKODU ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@MIKTAR", (object)model.MIKTAR ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@BIRIMKODU", (object)model.BIRIMKODU ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@FISNO", (object)model.FISNO ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@BARKOD", (object)model.BARKOD ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@MUSTERIKODU", (object)model.MUSTERIKODU ?? DBNull.Value);
                    // PLASIYERKODU is reset to the caller's code regardless of any value in the
                    // body.
                    cmd.Parameters.AddWithValue("@PLASIYERKODU", kullaniciAdi);
                    cmd.Parameters.AddWithValue("@TARIH", (object)model.TARIH ?? DBNull.Value);
                    // Unlike the insert, a missing AKTARILDI is stored as NULL here, not false.
                    // Such a row then no longer matches the AKTARILDI = 0 filters in the read and
                    // count queries.
                    cmd.Parameters.AddWithValue("@AKTARILDI", (object)model.AKTARILDI ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@EVRAKSERI", (object)model.EVRAKSERI ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@SERINO", (object)model.SERINO ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@LOTNO", (object)model.LOTNO ?? DBNull.Value);
                    // FARK, OKUMAMIKTARI and KASAMIKTARI are always reset to 0 on every update.
                    cmd.Parameters.AddWithValue("@FARK", 0);
                    cmd.Parameters.AddWithValue("@FIYAT", (object)model.FIYAT ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@OKUMAMIKTARI", (object)0);
                    cmd.Parameters.AddWithValue("@KASAMIKTARI", (object)0);
                    cmd.Parameters.AddWithValue("@GUNCELLEYEN", kullaniciAdi);
                    cmd.Parameters.AddWithValue("@GUNCELLEMEZAMANI", DateTime.Now);
                    cmd.Parameters.AddWithValue("@ADRESKODU", (object)model.ADRESKODU ?? DBNull.Value);

                    await conn.OpenAsync();
                    // The number of affected rows is the only signal used to tell success from
                    // not-found.
                    int affectedRows = await cmd.ExecuteNonQueryAsync();
                    conn.Close();

                    if (affectedRows > 0)
                    {
                        return Ok("Sayım kaydı başarıyla güncellendi.");
                    }
                    return NotFound("Güncellenecek sayım kaydı bulunamadı veya yetkiniz yok.");
                }
            }
            catch (Exception ex)
            {
                // Database errors, for example a conversion failure on a body field, come back as
                // a 500 with the message.
                return StatusCode(500, "Veritabanı güncelleme hatası: " + ex.Message);
            }
        }


        // DELETE: api/Sayim/DeleteSayim?id=1
        [HttpDelete]
        [Route("DeleteSayim")]
        public async Task<IActionResult> DeleteSayim(int id, string kullaniciAdi, string lisansNumarasi, string sirketAdi)
        {
            // Removes a single line by its ID, but only when it carries the caller's plasiyer
            // code.
            bool isAuthorized = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
            if (!isAuthorized)
            {
                return Unauthorized("Kullanıcı doğrulaması başarısız.");
            }

            try
            {
                string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG")) { InitialCatalog = sirketAdi }.ConnectionString;
                // The statement has no AKTARILDI filter, so transferred lines can be deleted too.
                string deleteQuery = "DELETE FROM SAYIM WHERE ID = @Id AND PLASIYERKODU = @PlasiyerKodu";
                using (var conn = new SqlConnection(connectionString))
                using (var cmd = new SqlCommand(deleteQuery, conn))
                {
                    cmd.Parameters.AddWithValue("@Id", id);
                    cmd.Parameters.AddWithValue("@PlasiyerKodu", kullaniciAdi);

                    await conn.OpenAsync();
                    // Zero affected rows covers both a missing ID and a line that belongs to
                    // another user, which is why both cases share one 404 message.
                    int affectedRows = await cmd.ExecuteNonQueryAsync();
                    conn.Close();

                    if (affectedRows > 0)
                    {
                        return Ok("Sayım kaydı başarıyla silindi.");
                    }
                    return NotFound("Silinecek sayım kaydı bulunamadı veya yetkiniz yok.");
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Veritabanı silme hatası: " + ex.Message);
            }
        }


        // DELETE: api/Sayim/DeleteEvrak, evrak içindeki sayım kayıtlarını siler
        [HttpDelete]
        [Route("DeleteEvrak")]
        public async Task<IActionResult> DeleteEvrak(string kullaniciAdi, string lisansNumarasi, string sirketAdi, string evrakSeri, string evrakSira)
        {
            // Removes every line of one document that belongs to the caller.
            bool isAuthorized = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
            if (!isAuthorized)
            {
                return Unauthorized("Kullanıcı doğrulaması başarısız.");
            }

            try
            {
                string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG")) { InitialCatalog = sirketAdi }.ConnectionString;
                // Every line matching the series, document number and caller is removed,
                // transferred or not. The response does not report how many rows were deleted.
                string deleteQuery = "DELETE FROM SAYIM WHERE EVRAKSERI = @EvrakSeri and FISNO=@EvrakSira AND PLASIYERKODU = @PlasiyerKodu";
                using (var conn = new SqlConnection(connectionString))
                using (var cmd = new SqlCommand(deleteQuery, conn))
                {
                    cmd.Parameters.AddWithValue("@EvrakSeri", evrakSeri);
                    cmd.Parameters.AddWithValue("@EvrakSira", evrakSira);
                    cmd.Parameters.AddWithValue("@PlasiyerKodu", kullaniciAdi);

                    await conn.OpenAsync();
                    // Any value of one or more counts as success, so deleting a three-line
                    // document and a one-line document return the same reply.
                    int affectedRows = await cmd.ExecuteNonQueryAsync();
                    conn.Close();

                    if (affectedRows > 0)
                    {
                        return Ok("Sayım kaydı başarıyla silindi.");
                    }
                    return NotFound("Silinecek sayım kaydı bulunamadı veya yetkiniz yok.");
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Veritabanı silme hatası: " + ex.Message);
            }
        }
    }
}
