/*
 * Serves an HTTP API over order documents kept as header rows in SIPARISMASTER2 and line rows in
 * SIPARISDETAY2, in a company database chosen on each call by sirketAdi, which replaces the
 * catalog of the MOBILTEG connection string. Every public action first checks the caller against
 * PLASIYERLER through AuthenticateUser. EvrakKaydet runs one ordered path on one connection:
 * resolve the header GUID, number the line, read VAT rates, exchange rate and ÖTV, compute totals,
 * insert the line, create the header if absent, then recompute header totals from all lines.
 * Deletes remove lines and, when none remain, the header. Reads map rows to models or
 * dictionaries.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using DorraTor.Models;
using DorraTor.Helpers;

namespace DorraTor.Controllers
{
    /// <summary>
    /// Attribute routing gives this controller the base path api/Siparis, because the [controller]
    /// token is replaced by the class name without its Controller suffix. [ApiController] makes the
    /// framework bind a complex parameter such as SiparisKaydetRequest from the request body, while
    /// the simple string and number parameters of the other actions come from the query string.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class SiparisController : ControllerBase
    {
        /// <summary>
        /// Source of the MOBILTEG connection string. No connection is kept on the instance, so each
        /// action, and AuthenticateUser, builds its own connection string with InitialCatalog
        /// replaced by the company name it received.
        /// </summary>
        private readonly IConfiguration _configuration;

        /// <summary>
        /// Receives IConfiguration through dependency injection. InsertEvrakMasterAsync later
        /// passes this same instance to a ZiyaretController it constructs itself.
        /// </summary>
        public SiparisController(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Returns the document series the salesperson should use for a new order. If they already
        /// have a SIPARIS header, it is the EVRAKSERI of the one with the highest ID. Otherwise it
        /// is the literal prefix SIP followed by their code, so kullaniciAdi P01 gives SIPP01. The
        /// body is a one-element list holding a dictionary with the single key SONUC.
        /// </summary>
        [HttpGet]
        [Route("GetSonEvrakSeri")]
        public async Task<IActionResult> GetSonEvrakSeri(string kullaniciAdi, string lisansNumarasi, string sirketAdi)
        {
            try
            {

                // Authentication runs inside the try, so a database failure while the credentials
                // are checked is answered with the 500 below and not with 401.
                bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
                if (!isAuthenticated)
                {
                    return Unauthorized("Kullanıcı doğrulaması başarısız.");
                }

                DataTable tableSeri = new DataTable();


                // The configured connection string is reused with only the database swapped, so
                // sirketAdi decides which company's tables every query below reads.
                string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG"))
                                   { InitialCatalog = sirketAdi }.ConnectionString;
                string querySeri;
                // EvrakSeriKaydiVarmi runs the same TOP 1 query as the else branch below, on its
                // own connection. If that helper throws internally it answers false, and this
                // method then takes the SIP-prefixed path instead of reporting the error.
                var yeniEvrakSeri = await EvrakSeriKaydiVarmi(kullaniciAdi, lisansNumarasi, sirketAdi);
                if (!yeniEvrakSeri)
                {
                    // SQL Server builds the series itself, so the answer arrives as a one-row,
                    // one-column result named SONUC, the same shape as the other branch, and
                    // DataTableToList treats both alike.
                    querySeri = @"SELECT 'SIP' + @KullaniciAdi AS SONUC";

                    // Each branch opens its own connection. The using blocks dispose it on every
                    // exit, including the early NotFound return inside the reader block.
                    using (SqlConnection conn = new SqlConnection(connectionString))
                    {
                        await conn.OpenAsync();
                        using (SqlCommand cmdSeri = new SqlCommand(querySeri, conn))
                        {
                            // AddWithValue infers the SQL type from the .NET value, so the
                            // salesperson code is sent as nvarchar.
                            cmdSeri.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);
                            using (SqlDataReader readerSeri = await cmdSeri.ExecuteReaderAsync())
                            {
                                // Verilerin okunabilmesi için hasRows kontrolü
                                if (readerSeri.HasRows)
                                {
                                    // DataTable.Load reads the reader to its end, so the single
                                    // result row becomes the only row of tableSeri and the reader
                                    // is already exhausted before Close.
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
                    // "Latest" is decided by ID, not by date, so the row inserted last for this
                    // salesperson wins even if its TARIH is earlier. Only headers with EVRAKTIPI
                    // SIPARIS count, and only this salesperson's rows through PLASIYERKODU.
                    querySeri = @"SELECT TOP 1 EVRAKSERI as SONUC 
                                 FROM SIPARISMASTER2
                                 WHERE PLASIYERKODU = @KullaniciAdi AND EVRAKTIPI = 'SIPARIS'
                                 ORDER BY ID DESC";


                    using (SqlConnection conn = new SqlConnection(connectionString))
                    {
                        await conn.OpenAsync();
                        using (SqlCommand cmdSeri = new SqlCommand(querySeri, conn))
                        {
                            cmdSeri.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);
                            using (SqlDataReader readerSeri = await cmdSeri.ExecuteReaderAsync())
                            {
                                // Verilerin okunabilmesi için hasRows kontrolü
                                if (readerSeri.HasRows)
                                {
                                    tableSeri.Load(readerSeri);
                                }
                                else
                                {
                                    // Reached when the existence check found a row but this second
                                    // query, run on a separate connection with no shared
                                    // transaction, finds none, for example after a delete between
                                    // the two calls.
                                    return NotFound("Son evrak seri kaydı bulunamadı.");
                                }
                                readerSeri.Close();
                            }
                        }
                    }
                }




                // DataTable'ı listeye dönüştür
                var jsonSeri = DataTableToList(tableSeri);

                // Ok serializes the list of dictionaries as a JSON array of objects, for example
                // one object whose SONUC property is SIPP01.
                return Ok(jsonSeri);
            }
            catch (Exception ex)
            {
                // Any exception from authentication, connecting or querying becomes HTTP 500, with
                // the exception message appended after the Sunucu hatası prefix.
                return StatusCode(500, "Sunucu hatası: " + ex.Message);
            }
        }

        /// <summary>
        /// Answers whether the salesperson already has at least one SIPARIS header in the company
        /// database, using the same filter and ordering as the second query of GetSonEvrakSeri. Any
        /// exception is written to the console and turned into false, which sends GetSonEvrakSeri
        /// down the new-series path.
        /// </summary>
        private async Task<bool> EvrakSeriKaydiVarmi(
string kullaniciAdi,
string lisansNumarasi,
string sirketAdi)
        {
            try
            {
                // Starts false, so both an empty result and the catch path give the same answer.
                bool evrakVarMi = false;

                string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG"))
                                   { InitialCatalog = sirketAdi }.ConnectionString;
                string querySeri = @"SELECT TOP 1 EVRAKSERI as SONUC 
                             FROM SIPARISMASTER2
                             WHERE PLASIYERKODU = @KullaniciAdi AND EVRAKTIPI = 'SIPARIS'
                             ORDER BY ID DESC";


                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync();
                    using (SqlCommand cmdSeri = new SqlCommand(querySeri, conn))
                    {
                        cmdSeri.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);
                        using (SqlDataReader readerSeri = await cmdSeri.ExecuteReaderAsync())
                        {
                            // Verilerin okunabilmesi için hasRows kontrolü
                            if (readerSeri.HasRows)
                            {
                                // Only the presence of a row matters here. The series value itself
                                // is never read from the reader.
                                evrakVarMi = true;
                            }

                            readerSeri.Close();
                        }
                    }
                }

                return evrakVarMi;
            }
            catch (Exception ex)
            {
                // The console line is the only trace of the failure. The HTTP caller sees a normal
                // SIP-prefixed answer from GetSonEvrakSeri.
                Console.WriteLine("EvrakSeriKaydiVarmi Hatası: " + ex.Message);
                return false;
            }
        }



        /// <summary>
        /// Returns the highest EVRAKSIRA already used by SIPARIS headers in the given series,
        /// wrapped as a one-element list with key SONUC. ISNULL turns an empty series into 0, so a
        /// series without headers yields 0 and one whose largest number is 41 yields 41. The filter
        /// has no salesperson condition, so every salesperson who shares a series sees the same
        /// maximum.
        /// </summary>
        [HttpGet]
        [Route("GetSonEvrakSira")]
        public async Task<IActionResult> GetSonEvrakSira(string kullaniciAdi, string lisansNumarasi, string sirketAdi, string evrakSeri)
        {
            bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
            if (!isAuthenticated)
            {
                return Unauthorized("Kullanıcı doğrulaması başarısız.");
            }

            // Same per-company connection string as the other actions. kullaniciAdi and
            // lisansNumarasi are used only for authentication above.
            string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG"))
                               { InitialCatalog = sirketAdi }.ConnectionString;

            string query = @"SELECT ISNULL(MAX(EVRAKSIRA),0) AS SONUC 
         FROM SIPARISMASTER2
         WHERE EVRAKTIPI = 'SIPARIS' AND EVRAKSERI = @EvrakSeri";

            DataTable tableSira = new DataTable();

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                using (SqlCommand cmdSira = new SqlCommand(query, conn))
                {
                    cmdSira.Parameters.AddWithValue("@EvrakSeri", evrakSeri);

                    // The command is built before the connection is opened. ADO.NET needs the
                    // connection open only when the command executes.
                    await conn.OpenAsync();
                    using (SqlDataReader readerSira = await cmdSira.ExecuteReaderAsync())
                    {

                        // MAX wrapped in ISNULL always returns exactly one row, so no HasRows
                        // check is needed before loading.
                        tableSira.Load(readerSira);
                        readerSira.Close();
                        conn.Close();
                    }
                }
            }

            var json = DataTableToList(tableSira);

            return Ok(json);
        }


        /// <summary>
        /// Adds one line to an order and creates or refreshes its header. All of this runs on one
        /// connection inside the scope returned by VeritabaniIslemi.Baslat, which is marked
        /// complete only after every step has run. The request object works as shared state: GUIDs,
        /// line number, timestamp, VAT slots and converted amounts are written back into it before
        /// the insert helpers read it. The response carries, as KeyFieldValue, the ID of the newest
        /// detail row for the series and number.
        /// </summary>
        [HttpPost("EvrakKaydet")]
        public async Task<IActionResult> EvrakKaydet(SiparisKaydetRequest request)
        {
            // Authentication sits before the try, so an exception while checking credentials is
            // not turned into the BadRequest below.
            var isAuthenticated = await AuthenticateUser(request.KullaniciAdi, request.LisansNumarasi, request.SirketAdi);
            if (!isAuthenticated)
            {
                return Unauthorized("Kullanıcı doğrulaması başarısız.");
            }

            try
            {
                // The scope is entered before the connection opens, and the stacked using blocks
                // dispose in reverse order, connection first. Complete is reached only on the
                // success path, so an exception leaves the scope disposed without completion.
                using (var islem = VeritabaniIslemi.Baslat())
                using (SqlConnection conn = new SqlConnection(new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG"))
    { InitialCatalog = request.SirketAdi }.ConnectionString))
                {
                    await conn.OpenAsync();

                    // Both GUIDs are generated on every call. The new master GUID survives only
                    // when the header does not exist yet. Otherwise it is replaced just below, so
                    // every line of one document carries the same MASTERGUID.
                    request.MasterGuid = Guid.NewGuid().ToString();
                    request.DetayGuid = Guid.NewGuid().ToString();


                    
                    // The answer comes from SIPARISMASTER2 and decides at the end whether
                    // InsertEvrakMasterAsync runs. The header is written only after the line, so
                    // the first line's row and count are already in the database when the header
                    // is created.
                    bool isNewDocument = await CheckIfNewDocument(conn, request.EvrakSeri, request.EvrakSira, request.AlisSatisTipi, request.GirisCikisTipi, request.EvrakTipi);
                    if (!isNewDocument)
                    {
                        // GetMasterGuidValue reads MASTERGUID from the newest existing detail
                        // line, not from the header row. If the header exists but has no lines, it
                        // returns an empty string, and the new line is stored with that empty
                        // MASTERGUID.
                        request.MasterGuid = await GetMasterGuidValue(conn, request.EvrakSeri, request.EvrakSira, request.AlisSatisTipi, request.GirisCikisTipi, request.EvrakTipi);
                    }

                    request.SiraNo = await GetNewLineNumber(conn, request.EvrakSeri, request.EvrakSira, request.AlisSatisTipi, request.GirisCikisTipi, request.EvrakTipi);
                    // Whole seconds since the Unix epoch in UTC. The int cast holds values up to
                    // 2,147,483,647. The same value goes to ZAMAN on the line and, for a new
                    // document, on the header.
                    request.MobiltegZaman = (int)(DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;
                    // The VAT rates are copied into the request for two uses: the header insert
                    // stores them in KDV1 to KDV5, and each slot is compared with the line's own
                    // rate below.
                    var kdvOranlari = await GetKdvOranlari(conn);

                    request.Kdv1 = kdvOranlari.Kdv1;
                    request.Kdv2 = kdvOranlari.Kdv2;
                    request.Kdv3 = kdvOranlari.Kdv3;
                    request.Kdv4 = kdvOranlari.Kdv4;
                    request.Kdv5 = kdvOranlari.Kdv5;


                    var lineOrtalamaVade = await GetOrtalamaVade(conn, request.MusteriKodu);

                    // GetDovizKuru returns the newest selling rate for DovizTipi dated up to now,
                    // or 1 when no rate row exists.
                    double currencyRate = await GetDovizKuru(conn, request.MusteriKodu, request.DovizTipi); // Çarpan (Kur) değeri

                    // Amounts arrive in local currency and are divided into the document currency
                    // only when the rate exceeds 1. For example, Fiyat 300 at rate 30 becomes 10.
                    // A rate of exactly 1, which is also the fallback, or anything below it leaves
                    // every amount unchanged. Miktar and SatirKdvOrani are never divided.
                    if (currencyRate > 1)
                    {
                        request.Fiyat = request.Fiyat / currencyRate;
                        request.SatirToplami = request.SatirToplami / currencyRate;
                        request.SatirKdvToplami = request.SatirKdvToplami / currencyRate;
                        request.SatirIskontoToplami1 = request.SatirIskontoToplami1 / currencyRate;
                        request.SatirIskontoToplami2 = request.SatirIskontoToplami2 / currencyRate;
                        request.SatirIskontoToplami3 = request.SatirIskontoToplami3 / currencyRate;
                        request.SatirIskontoToplami4 = request.SatirIskontoToplami4 / currencyRate;
                        request.SatirIskontoToplamiM = request.SatirIskontoToplamiM / currencyRate;
                    }

                    // The tuple's first element is the ÖTV rate, which lands in otvVergi and is
                    // replaced in the next block. Only otvTutari, Miktar times rate over 100,
                    // carries through unchanged.
                    var (otvVergi, otvTutari) = await GetOtvTutari(conn, request.StokKodu, request.Miktar);

                    // When ÖTV applies, otvVergi becomes the VAT on the ÖTV amount. Miktar 10 at
                    // rate 20 gives otvTutari 2, and a line VAT rate of 18 then gives 2 × 18 / 100
                    // = 0.36. When no ÖTV applies, both values are zero.
                    if (otvTutari > 0)
                    {
                        otvVergi = ((otvTutari) * request.SatirKdvOrani) / 100;
                    }
                    else
                    {
                        otvVergi = 0;
                    }

                    // The net line amount is SatirToplami minus all five discount amounts,
                    // followed by the VAT on it and the gross. SatirToplami 1000 with discounts
                    // 50, 20, 0, 0 and 30 gives 900, at 20 percent VAT 180, and a gross of 1080.
                    // When a rate above 1 applied, these figures use the converted amounts.
                    double satirAraToplam = request.SatirToplami - request.SatirIskontoToplami1 - request.SatirIskontoToplami2 - request.SatirIskontoToplami3 - request.SatirIskontoToplami4 - request.SatirIskontoToplamiM;
                    double satirKdvTutari = (satirAraToplam) * request.SatirKdvOrani / 100;
                    double satirGenelToplam = (satirAraToplam) + satirKdvTutari;

                    // The line is written before the lines are counted and before the header is
                    // created, so KalemAdedi and the header insert both include this line.
                    await InsertEvrakDetayAsync(conn, request, satirAraToplam, satirKdvTutari, satirGenelToplam, otvTutari, otvVergi);

                    // The count includes the row just inserted, so the first line of a new
                    // document yields 1. The value is stored on the header only when
                    // InsertEvrakMasterAsync runs.
                    request.KalemAdedi = await GetKalemAdedi(conn, request.EvrakSeri, request.EvrakSira, request.AlisSatisTipi, request.GirisCikisTipi, request.EvrakTipi);

                    // KDV oranlarına göre evrak genel toplamlarını güncelle
                    double evrakKdv1Toplami = request.SatirKdvOrani == request.Kdv1 ? satirKdvTutari : 0;
                    // Each VAT slot receives the line's VAT only when its rate equals the line
                    // rate exactly as a double. A line rate that matches no slot leaves all five
                    // totals at zero. If two slots hold the same rate, both receive the amount.
                    double evrakKdv2Toplami = request.SatirKdvOrani == request.Kdv2 ? satirKdvTutari : 0;
                    double evrakKdv3Toplami = request.SatirKdvOrani == request.Kdv3 ? satirKdvTutari : 0;
                    double evrakKdv4Toplami = request.SatirKdvOrani == request.Kdv4 ? satirKdvTutari : 0;
                    double evrakKdv5Toplami = request.SatirKdvOrani == request.Kdv5 ? satirKdvTutari : 0;

                    
                    // Only the first line of a document creates the header. Later lines go
                    // straight to the recomputation, which overwrites the header totals anyway.
                    if (isNewDocument)
                    {
                        await InsertEvrakMasterAsync(conn, request, evrakKdv1Toplami, evrakKdv2Toplami, evrakKdv3Toplami, evrakKdv4Toplami, evrakKdv5Toplami, satirAraToplam, satirKdvTutari, satirGenelToplam);
                    }
                    

                    // Runs for new and existing documents alike. It replaces the header totals and
                    // KALEMADEDI with sums over all matching detail rows, so the single-line
                    // figures given to InsertEvrakMasterAsync are only a starting value.
                    await UpdateEvrakMasterAsync(conn, request);

                    // Filtered by series and number only, so the ID returned is the highest detail
                    // ID under that pair, whatever the type fields. The row just inserted matches
                    // this filter, so at least one row is found here.
                    var keyFieldValue =await GetKeyFieldValue(conn,request.EvrakSeri, request.EvrakSira);

                    // Complete is the last step before returning. Every database write in this
                    // action has already run by this point.
                    islem.Complete();
                    return Ok(new { Message = "Siparis başarıyla kaydedildi.", KeyFieldValue = keyFieldValue });

                }
            }
            catch (Exception ex)
            {
                // Any failure inside the scope becomes 400 with the exception message appended,
                // and the scope is disposed without Complete.
                return BadRequest("Siparis kaydedilemedi: " + ex.Message);
            }

        }




        /// <summary>
        /// Rewrites the existing order line whose ID is request.ID, using the same currency, ÖTV
        /// and total calculations as EvrakKaydet, then refreshes the header. No new line number is
        /// computed, so SIRANO is written from request.SiraNo as the client sent it. If the
        /// document has no header, one is created from this line, exactly as on a first save.
        /// </summary>
        [HttpPost("EvrakGuncelle")]
        public async Task<IActionResult> EvrakGuncelle(SiparisKaydetRequest request)
        {
            var isAuthenticated = await AuthenticateUser(request.KullaniciAdi, request.LisansNumarasi, request.SirketAdi);
            if (!isAuthenticated)
            {
                return Unauthorized("Kullanıcı doğrulaması başarısız.");
            }

            try
            {
                using (var islem = VeritabaniIslemi.Baslat())
                using (SqlConnection conn = new SqlConnection(new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG"))
    { InitialCatalog = request.SirketAdi }.ConnectionString))
                {
                    await conn.OpenAsync();

                    // A fresh DetayGuid is generated as in EvrakKaydet. The UPDATE uses it only
                    // where DETAYGUID or TAKIPNO is still NULL, so an existing line keeps its own
                    // identifiers.
                    request.MasterGuid = Guid.NewGuid().ToString();
                    request.DetayGuid = Guid.NewGuid().ToString();

                    bool isNewDocument = await CheckIfNewDocument(conn, request.EvrakSeri, request.EvrakSira, request.AlisSatisTipi, request.GirisCikisTipi, request.EvrakTipi);
                    if (!isNewDocument)
                    {
                        // The UPDATE sets MASTERGUID from this value, so an edited line is pointed
                        // at the GUID of the newest line of its existing document.
                        request.MasterGuid = await GetMasterGuidValue(conn, request.EvrakSeri, request.EvrakSira, request.AlisSatisTipi, request.GirisCikisTipi, request.EvrakTipi);
                    }

                    // The timestamp is refreshed on every edit and overwrites ZAMAN on the line.
                    request.MobiltegZaman = (int)(DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;
                    var kdvOranlari = await GetKdvOranlari(conn);

                    request.Kdv1 = kdvOranlari.Kdv1;
                    request.Kdv2 = kdvOranlari.Kdv2;
                    request.Kdv3 = kdvOranlari.Kdv3;
                    request.Kdv4 = kdvOranlari.Kdv4;
                    request.Kdv5 = kdvOranlari.Kdv5;


                    var lineOrtalamaVade = await GetOrtalamaVade(conn, request.MusteriKodu);

                    double currencyRate = await GetDovizKuru(conn, request.MusteriKodu, request.DovizTipi); // Çarpan (Kur) değeri

                    // The converted amounts are what the UPDATE stores. The client therefore has
                    // to send local-currency amounts on every edit. Figures sent already converted
                    // are divided again whenever the rate is above 1.
                    if (currencyRate > 1)
                    {
                        request.Fiyat = request.Fiyat / currencyRate;
                        request.SatirToplami = request.SatirToplami / currencyRate;
                        request.SatirKdvToplami = request.SatirKdvToplami / currencyRate;
                        request.SatirIskontoToplami1 = request.SatirIskontoToplami1 / currencyRate;
                        request.SatirIskontoToplami2 = request.SatirIskontoToplami2 / currencyRate;
                        request.SatirIskontoToplami3 = request.SatirIskontoToplami3 / currencyRate;
                        request.SatirIskontoToplami4 = request.SatirIskontoToplami4 / currencyRate;
                        request.SatirIskontoToplamiM = request.SatirIskontoToplamiM / currencyRate;
                    }

                    // Same ÖTV handling as in EvrakKaydet: the returned rate is replaced by the
                    // VAT on the ÖTV amount, or by zero when there is no ÖTV amount.
                    var (otvVergi, otvTutari) = await GetOtvTutari(conn, request.StokKodu, request.Miktar);

                    if (otvTutari > 0)
                    {
                        otvVergi = ((otvTutari) * request.SatirKdvOrani) / 100;
                    }
                    else
                    {
                        otvVergi = 0;
                    }

                    // Same net, VAT and gross derivation as the save path. The UPDATE below stores
                    // these three values as ARATOPLAM, KDVTOPLAMI and GENELTOPLAM.
                    double satirAraToplam = request.SatirToplami - request.SatirIskontoToplami1 - request.SatirIskontoToplami2 - request.SatirIskontoToplami3 - request.SatirIskontoToplami4 - request.SatirIskontoToplamiM;
                    double satirKdvTutari = (satirAraToplam) * request.SatirKdvOrani / 100;
                    double satirGenelToplam = (satirAraToplam) + satirKdvTutari;

                    // The number of affected rows is not read, so the flow continues to the header
                    // steps and reports success whether or not a row with that ID exists.
                    await UpdateEvrakDetayAsync(conn, request, satirAraToplam, satirKdvTutari, satirGenelToplam, otvTutari, otvVergi);

                    // This count feeds the header only if InsertEvrakMasterAsync runs. For an
                    // existing header, the recomputation below sets KALEMADEDI from COUNT(ID)
                    // instead.
                    request.KalemAdedi = await GetKalemAdedi(conn, request.EvrakSeri, request.EvrakSira, request.AlisSatisTipi, request.GirisCikisTipi, request.EvrakTipi);

                    // KDV oranlarına göre evrak genel toplamlarını güncelle
                    double evrakKdv1Toplami = request.SatirKdvOrani == request.Kdv1 ? satirKdvTutari : 0;
                    // Same exact-equality slot assignment as in EvrakKaydet. These values matter
                    // only for a header inserted below.
                    double evrakKdv2Toplami = request.SatirKdvOrani == request.Kdv2 ? satirKdvTutari : 0;
                    double evrakKdv3Toplami = request.SatirKdvOrani == request.Kdv3 ? satirKdvTutari : 0;
                    double evrakKdv4Toplami = request.SatirKdvOrani == request.Kdv4 ? satirKdvTutari : 0;
                    double evrakKdv5Toplami = request.SatirKdvOrani == request.Kdv5 ? satirKdvTutari : 0;

                    

                    // If the edited line's document has no header, one is inserted here, seeded
                    // from this line's totals.
                    if (isNewDocument)
                    {
                        await InsertEvrakMasterAsync(conn, request, evrakKdv1Toplami, evrakKdv2Toplami, evrakKdv3Toplami, evrakKdv4Toplami, evrakKdv5Toplami, satirAraToplam, satirKdvTutari, satirGenelToplam);
                    }
                    

                    // The recomputation replaces the header totals with sums over all lines,
                    // including the figures just updated.
                    await UpdateEvrakMasterAsync(conn, request);

                    var keyFieldValue = await GetKeyFieldValue(conn, request.EvrakSeri, request.EvrakSira);

                    islem.Complete();
                    return Ok(new { Message = "Siparis başarıyla kaydedildi.", KeyFieldValue = keyFieldValue });

                }
            }
            catch (Exception ex)
            {
                return BadRequest("Siparis kaydedilemedi: " + ex.Message);
            }

        }





        /// <summary>
        /// Reads the newest DOVIZSATIS for the currency code whose TARIH is not later than the
        /// server's current time, so a future-dated rate is ignored. ExecuteScalar returns null
        /// when no row matches, which keeps the default 1, and both callers treat a rate of 1 as no
        /// conversion. The query runs on the caller's open connection and leaves it open.
        /// </summary>
        private async Task<double> GetDovizKuru(SqlConnection conn, string musteriKodu, string currencyCode)
        {
            double dovizKuru = 1; // Varsayılan değer

            string dovizKuruSorgusu = @"
        SELECT TOP 1 DOVIZSATIS 
        FROM DOVIZKURLARI
        WHERE DOVIZKODU = @CurrencyCode AND TARIH <= GETDATE()
        ORDER BY TARIH DESC";

            using (SqlCommand cmd = new SqlCommand(dovizKuruSorgusu, conn))
            {
                cmd.Parameters.AddWithValue("@CurrencyCode", currencyCode);
                var result = await cmd.ExecuteScalarAsync();

                if (result != null)
                {
                    dovizKuru = Convert.ToDouble(result);
                }
            }

            return dovizKuru;
        }

        /// <summary>
        /// Returns the highest detail ID for a series and number as text, cast to NVARCHAR(20) by
        /// SQL Server, or an empty string when the pair has no lines.
        /// </summary>
        private async Task<string> GetKeyFieldValue(SqlConnection conn, string documentSerial, long documentNumber)
        {
            string keyFieldValue = ""; 

            string query = @"
        SELECT TOP 1 CAST(ID AS NVARCHAR(20)) AS KeyFieldValue
        FROM SIPARISDETAY2
        WHERE EVRAKSERI = @DocumentSerial AND EVRAKSIRA = @DocumentNumber
        ORDER BY ID DESC";

            using (SqlCommand cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.AddWithValue("@DocumentSerial", documentSerial);
                cmd.Parameters.AddWithValue("@DocumentNumber", documentNumber);
                var result = await cmd.ExecuteScalarAsync();

                if (result != null)
                {
                    keyFieldValue = result.ToString();
                }
            }

            return keyFieldValue;
        }

        /// <summary>
        /// Takes the header GUID from the newest detail row of the document, matched on series,
        /// number and the three type fields, and returns it as a string. With no matching line the
        /// result is an empty string.
        /// </summary>
        private async Task<string> GetMasterGuidValue(SqlConnection conn, string documentSerial, long documentNumber, string alisSatisTipi, string girisCikisTipi, string evrakTipi)
        {
            string masterGuid = "";

            string query = @"
        SELECT TOP 1 MASTERGUID
        FROM SIPARISDETAY2
        WHERE EVRAKSERI = @DocumentSerial AND EVRAKSIRA = @DocumentNumber AND TIPI=@AlisSatisTipi and GIRISCIKISTIPI=@GirisCikisTipi AND EVRAKTIPI=@EvrakTipi
        ORDER BY ID DESC";

            using (SqlCommand cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.AddWithValue("@DocumentSerial", documentSerial);
                cmd.Parameters.AddWithValue("@DocumentNumber", documentNumber);
                cmd.Parameters.AddWithValue("@AlisSatisTipi", alisSatisTipi);
                cmd.Parameters.AddWithValue("@GirisCikisTipi", girisCikisTipi);
                cmd.Parameters.AddWithValue("@EvrakTipi", evrakTipi);
                var result = await cmd.ExecuteScalarAsync();

                if (result != null)
                {
                    masterGuid = result.ToString();
                }
            }

            return masterGuid;
        }

        /// <summary>
        /// Computes MAX over the document's lines plus one in SQL, so ISNULL makes an empty
        /// document yield 1. The result is converted back to int through its text form.
        /// </summary>
        private async Task<int> GetNewLineNumber(SqlConnection conn, string documentSerial, long documentNumber, string alisSatisTipi, string girisCikisTipi, string evrakTipi)
        {
            int siraNo = 0;

            string query = @"
        SELECT ISNULL(MAX(SIRANO), 0) + 1 AS SIRANO
        FROM SIPARISDETAY2
        WHERE EVRAKSERI = @DocumentSerial AND EVRAKSIRA = @DocumentNumber AND TIPI=@AlisSatisTipi and GIRISCIKISTIPI=@GirisCikisTipi AND EVRAKTIPI=@EvrakTipi";

            using (SqlCommand cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.AddWithValue("@DocumentSerial", documentSerial);
                cmd.Parameters.AddWithValue("@DocumentNumber", documentNumber);
                cmd.Parameters.AddWithValue("@AlisSatisTipi", alisSatisTipi);
                cmd.Parameters.AddWithValue("@GirisCikisTipi", girisCikisTipi);
                cmd.Parameters.AddWithValue("@EvrakTipi", evrakTipi);
                var result = await cmd.ExecuteScalarAsync();

                if (result != null)
                {
                    siraNo = int.Parse(result.ToString());
                }
            }

            return siraNo;
        }


        /// <summary>
        /// Counts the detail rows of one document with the same five-field key as GetNewLineNumber.
        /// COUNT always returns one row, so the initial 0 stays only if the scalar comes back null.
        /// </summary>
        private async Task<int> GetKalemAdedi(SqlConnection conn, string documentSerial, long documentNumber, string alisSatisTipi, string girisCikisTipi, string evrakTipi)
        {
            int kalemAdedi = 0;

            string query = @"
        SELECT count(*) AS KALEMADEDI
        FROM SIPARISDETAY2
        WHERE EVRAKSERI = @DocumentSerial AND EVRAKSIRA = @DocumentNumber AND TIPI=@AlisSatisTipi and GIRISCIKISTIPI=@GirisCikisTipi AND EVRAKTIPI=@EvrakTipi";

            using (SqlCommand cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.AddWithValue("@DocumentSerial", documentSerial);
                cmd.Parameters.AddWithValue("@DocumentNumber", documentNumber);
                cmd.Parameters.AddWithValue("@AlisSatisTipi", alisSatisTipi);
                cmd.Parameters.AddWithValue("@GirisCikisTipi", girisCikisTipi);
                cmd.Parameters.AddWithValue("@EvrakTipi", evrakTipi);
                var result = await cmd.ExecuteScalarAsync();

                if (result != null)
                {
                    kalemAdedi = int.Parse(result.ToString());
                }
            }

            return kalemAdedi;
        }
        /// <summary>
        /// Reports true when no header with this series, number, TIPI and EVRAKTIPI exists.
        /// COUNT(*) arrives as an int, which the direct cast expects.
        /// </summary>
        private async Task<bool> CheckIfNewDocument(SqlConnection conn, string documentSerial, long documentNumber, string alisSatisTipi, string girisCikisTipi, string evrakTipi)
        {
            string query = @"
        SELECT COUNT(*) 
        FROM SIPARISMASTER2 
        WHERE EVRAKSERI = @DocumentSerial AND EVRAKSIRA = @DocumentNumber AND TIPI=@AlisSatisTipi AND EVRAKTIPI=@EvrakTipi";

            using (SqlCommand cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.AddWithValue("@DocumentSerial", documentSerial);
                cmd.Parameters.AddWithValue("@DocumentNumber", documentNumber);
                cmd.Parameters.AddWithValue("@AlisSatisTipi", alisSatisTipi);
                cmd.Parameters.AddWithValue("@GirisCikisTipi", girisCikisTipi);
                cmd.Parameters.AddWithValue("@EvrakTipi", evrakTipi);
                int count = (int)await cmd.ExecuteScalarAsync();
                // A count of zero means "new". Any positive count, including duplicates, means an
                // existing document.
                return count == 0; // Yeni belge ise true
            }
        }




        #region Evrak Master Işlemleri
        /// <summary>
        /// Returns the customer's ORTALAMAVADE as an int. It returns 0 when the customer is
        /// missing, when the value is NULL (DBNull prints as an empty string), or when its text is
        /// not a whole number, such as 30.00 from a decimal column.
        /// </summary>
        private async Task<int> GetOrtalamaVade(SqlConnection conn, string musteriKodu)
        {
            string ortalamaVadeSorgusu = @"
        SELECT ORTALAMAVADE 
        FROM MUSTERI 
        WHERE MUSTERIKODU = @MusteriKodu";

            using (SqlCommand cmd = new SqlCommand(ortalamaVadeSorgusu, conn))
            {
                cmd.Parameters.AddWithValue("@MusteriKodu", musteriKodu);
                var result = await cmd.ExecuteScalarAsync();

                if (result != null && int.TryParse(result.ToString(), out int ortalamaVade))
                {
                    return ortalamaVade;
                }
            }

            return 0; // Varsayılan değer
        }

        /// <summary>
        /// Looks up the stock item's ÖTV percentage and returns it together with Miktar × rate /
        /// 100. Miktar 5 at rate 40 gives (40, 2). A missing item, a NULL or zero rate, or text
        /// that does not parse as a double gives (0, 0).
        /// </summary>
        private async Task<(double otvOrani, double otvTutari)> GetOtvTutari(SqlConnection conn, string stokKodu, double miktar)
        {
            string query = @"
        SELECT ISNULL(OTVORANI, 0) 
        FROM STOK 
        WHERE STOKKODU = @StokKodu";

            using (SqlCommand cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.AddWithValue("@StokKodu", stokKodu);
                var result = await cmd.ExecuteScalarAsync();

                if (result != null && double.TryParse(result.ToString(), out double otvOrani) && otvOrani > 0)
                {
                    double otvTutari = miktar * otvOrani / 100;
                    return (otvOrani, otvTutari);
                }
            }

            return (0, 0); // Varsayılan değerler
        }

        /// <summary>
        /// Reads the first row of KDVORANLARI into the five slots, and an empty table or a NULL
        /// column leaves the slot at 0. GetDouble expects each column to be a SQL float. The header
        /// recomputation reads the same table again through scalar subqueries.
        /// </summary>
        private async Task<KdvOranlariModel> GetKdvOranlari(SqlConnection conn)
        {
            KdvOranlariModel sonuc = new KdvOranlariModel();
            string query = "SELECT KDV1, KDV2, KDV3, KDV4, KDV5 FROM KDVORANLARI";

            using (SqlCommand cmd = new SqlCommand(query, conn))
            using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
            {
                // ReadAsync is called once, so any rows after the first are ignored.
                if (await reader.ReadAsync())
                {
                    sonuc.Kdv1 = reader.IsDBNull(reader.GetOrdinal("KDV1")) ? 0 : reader.GetDouble(reader.GetOrdinal("KDV1"));
                    sonuc.Kdv2 = reader.IsDBNull(reader.GetOrdinal("KDV2")) ? 0 : reader.GetDouble(reader.GetOrdinal("KDV2"));
                    sonuc.Kdv3 = reader.IsDBNull(reader.GetOrdinal("KDV3")) ? 0 : reader.GetDouble(reader.GetOrdinal("KDV3"));
                    sonuc.Kdv4 = reader.IsDBNull(reader.GetOrdinal("KDV4")) ? 0 : reader.GetDouble(reader.GetOrdinal("KDV4"));
                    sonuc.Kdv5 = reader.IsDBNull(reader.GetOrdinal("KDV5")) ? 0 : reader.GetDouble(reader.GetOrdinal("KDV5"));
                }

            }

            return sonuc;
        }


        /// <summary>
        /// Writes the header row for a new document, with its totals seeded from the first line,
        /// then records a visit for the same customer and salesperson through ZiyaretController.
        /// Many columns get fixed defaults such as 0 or an empty string. The totals are overwritten
        /// right afterwards by UpdateEvrakMasterAsync in both callers.
        /// </summary>
        private async Task InsertEvrakMasterAsync(SqlConnection conn, SiparisKaydetRequest request, double evrakKdv1Toplami, double evrakKdv2Toplami, double evrakKdv3Toplami,
                               double evrakKdv4Toplami, double evrakKdv5Toplami, double satirAraToplam, double satirKdvTutari, double satirGenelToplam)
        {
            // The column list and the VALUES list are matched by position. A column added or
            // removed in one list must be added or removed at the same position in the other.
            // Parameters are bound by name, so the order of the AddWithValue calls below does not
            // matter.
            string query = @"
        INSERT INTO SIPARISMASTER2
        (
            EVRAKSERI, EVRAKSIRA, MUSTERIKODU, TIPI, FISNO, TARIH, ODEMETARIHI, MALFAZLASIKDV, 
            MUSTERIISKONTOTOPLAMI, EVRAKISKONTOTOPLAMI, URUNISKONTOSUTOPLAMI, ARATOPLAM, 
            KDVTUTARI, GENELTOPLAM, ISKONTOSUZARATOPLAM, ISKONTOSUZKDVTUTARI, 
            ISKONTOSUZGENELTOPLAM, ACIKLAMA, DOVIZTIPI, DOVIZKURU, DOVIZTUTARI, 
            AKTARILDI, IPTAL, KDV1, KDV1TOPLAM, KDV2, KDV2TOPLAM, KDV3, KDV3TOPLAM, 
            KDV4, KDV4TOPLAM, KDV5, KDV5TOPLAM, EVRAKTIPI, SUBEKODU, FATURALASTIMI, 
            BAGLANANEVRAKTIPI, PLASIYERKODU, DEPOKODU, ODEMETIPI, OZELKOD, ISKONTO1, 
            ISKONTO1TOPLAM, ISKONTO2, ISKONTO2TOPLAM, ISKONTO3, ISKONTO3TOPLAM, 
            ADRESNO, SEVKMUSTERIKODU, IRSALIYESERI, IRSALIYENO, SHARATOPLAM, 
            SHKDVTUTARI, SHGENELTOPLAM, ZAMAN, NORMALIADE, KALEMADEDI, TESLIMTARIHI, 
            KDVDAHILMI, PROJEKODU, YETKIKODU, DOVIZKODU, KOSULKODU, ENLEM, BOYLAM, 
            GUVENLIKKODU, SMSSTATUS, TEVKIFATORANI, TEVKIFATTUTARI, EPOSTAGONDERILDIMI, 
            EPOSTAACIKLAMA, TAKIPNO, GOOGLEADRES, YAZDIRMASAYISI, HEDEFDEPOKODU, 
            BELGENOTU, KAYITEDEN, KAYITZAMANI, GUNCELLEYEN, GUNCELLEMEZAMANI, OTVTOPLAMI,MASTERGUID
        ) 
        VALUES
        (
            @EvrakSeri, @EvrakSira, @MusteriKodu, @AlisSatisTipi, @FisNo, @Tarih, @OdemeTarihi, @MalFazlasiKdv,
            @MusteriIskontoToplami, @EvrakIskontoToplami, @UrunIskontosuToplami, @AraToplam,
            @KdvTutari, @GenelToplam, @IskontosuzAraToplam, @IskontosuzKdvTutari,
            @IskontosuzGenelToplam, @Aciklama, @DovizTipi, @DovizKuru, @DovizTutari, 
            @Aktarildi, @Iptal, @Kdv1, @Kdv1Toplami, @Kdv2, @Kdv2Toplami, @Kdv3, @Kdv3Toplami, 
            @Kdv4, @Kdv4Toplami, @Kdv5, @Kdv5Toplami, @EvrakTipi, @SubeKodu, @FaturalastiMi, 
            @BaglananEvrakTipi, @PlasiyerKodu, @DepoKodu, @OdemeTipi, @OzelKod, @Iskonto1, 
            @Iskonto1Toplami, @Iskonto2, @Iskonto2Toplami, @Iskonto3, @Iskonto3Toplami, 
            @AdresNo, @SevkMusteriKodu, @IrsaliyeSeri, @IrsaliyeNo, @SHAraToplam, 
            @SHKdvTutari, @SHGenelToplam, @Zaman, @NormalIade, @KalemAdedi, @TeslimTarihi, 
            @KdvDahilMi, @ProjeKodu, @YetkiKodu, @DovizKodu, @KosulKodu, @Enlem, @Boylam, 
            @GuvenlikKodu, @SmsStatus, @TevkifatOrani, @TevkifatTutari, @EpostaGonderildiMi, 
            @EpostaAciklama, @TakipNo, @GoogleAdres, @YazdirmaSayisi, @HedefDepoKodu, 
            @BelgeNotu, @KayitEden, @KayitZamani, @Guncelleyen, @GuncellemeZamani, @OtvToplami,@MasterGuid
        )
    ";

            using (SqlCommand cmd = new SqlCommand(query, conn))
            {
                // Parametreleri ekle
                cmd.Parameters.AddWithValue("@EvrakSeri", request.EvrakSeri);
                cmd.Parameters.AddWithValue("@EvrakSira", request.EvrakSira);
                cmd.Parameters.AddWithValue("@MusteriKodu", request.MusteriKodu);
                cmd.Parameters.AddWithValue("@AlisSatisTipi", request.AlisSatisTipi);
                cmd.Parameters.AddWithValue("@FisNo", request.FisNo);
                cmd.Parameters.AddWithValue("@Tarih", request.EvrakTarihi);
                cmd.Parameters.AddWithValue("@OdemeTarihi", request.OdemeTarihi);
                cmd.Parameters.AddWithValue("@MalFazlasiKdv", 0);
                cmd.Parameters.AddWithValue("@MusteriIskontoToplami", 0);
                cmd.Parameters.AddWithValue("@EvrakIskontoToplami", 0);
                // The product discount total is the sum of the five line discount amounts, already
                // converted when a rate above 1 applied.
                cmd.Parameters.AddWithValue("@UrunIskontosuToplami", request.SatirIskontoToplami1 + request.SatirIskontoToplami2 + request.SatirIskontoToplami3 + request.SatirIskontoToplami4 + request.SatirIskontoToplamiM);
                cmd.Parameters.AddWithValue("@AraToplam", satirAraToplam);
                cmd.Parameters.AddWithValue("@KdvTutari", satirKdvTutari);
                cmd.Parameters.AddWithValue("@GenelToplam", satirGenelToplam);
                // The undiscounted figures use SatirToplami and SatirKdvToplami as supplied by the
                // client, converted when the rate exceeded 1. They are not the values computed in
                // this controller.
                cmd.Parameters.AddWithValue("@IskontosuzAraToplam", request.SatirToplami);
                cmd.Parameters.AddWithValue("@IskontosuzKdvTutari", request.SatirKdvToplami);
                cmd.Parameters.AddWithValue("@IskontosuzGenelToplam", request.SatirToplami + request.SatirKdvToplami);
                cmd.Parameters.AddWithValue("@Aciklama", request.Aciklama);
                cmd.Parameters.AddWithValue("@DovizTipi", request.DovizTipi);
                cmd.Parameters.AddWithValue("@DovizKuru", request.DovizKuru);
                // Divides the net line amount by request.DovizKuru, so net 900 with DovizKuru 30
                // stores 30. In double arithmetic a DovizKuru of 0 yields Infinity, or NaN for a
                // zero net, rather than throwing.
                cmd.Parameters.AddWithValue("@DovizTutari", satirAraToplam / request.DovizKuru);
                cmd.Parameters.AddWithValue("@Aktarildi", 0);
                cmd.Parameters.AddWithValue("@Iptal", 0);
                cmd.Parameters.AddWithValue("@Kdv1", request.Kdv1);
                cmd.Parameters.AddWithValue("@Kdv1Toplami", evrakKdv1Toplami);
                cmd.Parameters.AddWithValue("@Kdv2", request.Kdv2);
                cmd.Parameters.AddWithValue("@Kdv2Toplami", evrakKdv2Toplami);
                cmd.Parameters.AddWithValue("@Kdv3", request.Kdv3);
                cmd.Parameters.AddWithValue("@Kdv3Toplami", evrakKdv3Toplami);
                cmd.Parameters.AddWithValue("@Kdv4", request.Kdv4);
                cmd.Parameters.AddWithValue("@Kdv4Toplami", evrakKdv4Toplami);
                cmd.Parameters.AddWithValue("@Kdv5", request.Kdv5);
                cmd.Parameters.AddWithValue("@Kdv5Toplami", evrakKdv5Toplami);
                cmd.Parameters.AddWithValue("@SubeKodu", 0);
                cmd.Parameters.AddWithValue("@FaturalastiMi", 0);
                cmd.Parameters.AddWithValue("@BaglananEvrakTipi", string.Empty);
                // The salesperson column takes the authenticated user code. That value is what
                // GetSonEvrakSeri later filters on through PLASIYERKODU.
                cmd.Parameters.AddWithValue("@PlasiyerKodu", request.KullaniciAdi);
                cmd.Parameters.AddWithValue("@DepoKodu", request.DepoKodu);
                cmd.Parameters.AddWithValue("@OdemeTipi", request.OdemeTipi);
                // A null OzelKod becomes an empty string, because a null passed to AddWithValue
                // leaves the parameter without a value and SQL Server then rejects the command.
                cmd.Parameters.AddWithValue("@OzelKod", request.OzelKod ?? string.Empty);
                cmd.Parameters.AddWithValue("@Iskonto1", request.EvrakAltiIskontoOrani1);
                cmd.Parameters.AddWithValue("@Iskonto1Toplami", request.EvrakAltiIskontoToplami1);
                cmd.Parameters.AddWithValue("@Iskonto2", request.EvrakAltiIskontoOrani2);
                cmd.Parameters.AddWithValue("@Iskonto2Toplami", request.EvrakAltiIskontoToplami2);
                cmd.Parameters.AddWithValue("@Iskonto3", request.EvrakAltiIskontoOrani3);
                cmd.Parameters.AddWithValue("@Iskonto3Toplami", request.EvrakAltiIskontoToplami3);
                cmd.Parameters.AddWithValue("@AdresNo", request.AdresSiraNo);
                cmd.Parameters.AddWithValue("@SevkMusteriKodu", string.Empty);
                cmd.Parameters.AddWithValue("@IrsaliyeSeri", string.Empty);
                cmd.Parameters.AddWithValue("@IrsaliyeNo", 0);
                cmd.Parameters.AddWithValue("@SHAraToplam", satirAraToplam);
                cmd.Parameters.AddWithValue("@SHKdvTutari", satirKdvTutari);
                cmd.Parameters.AddWithValue("@SHGenelToplam", satirGenelToplam);
                cmd.Parameters.AddWithValue("@Zaman", request.MobiltegZaman);
                cmd.Parameters.AddWithValue("@NormalIade", request.NormalIade);
                cmd.Parameters.AddWithValue("@KalemAdedi", request.KalemAdedi);
                cmd.Parameters.AddWithValue("@TeslimTarihi", request.Teslimtarihi);
                cmd.Parameters.AddWithValue("@KdvDahilMi", 0);
                cmd.Parameters.AddWithValue("@ProjeKodu", string.Empty);
                cmd.Parameters.AddWithValue("@YetkiKodu", string.Empty);
                cmd.Parameters.AddWithValue("@DovizKodu", request.DovizTipi);
                cmd.Parameters.AddWithValue("@KosulKodu", string.Empty);
                cmd.Parameters.AddWithValue("@Enlem", request.Enlem);
                cmd.Parameters.AddWithValue("@Boylam", request.Boylam);
                cmd.Parameters.AddWithValue("@GuvenlikKodu", string.Empty);
                cmd.Parameters.AddWithValue("@SmsStatus", 0);
                cmd.Parameters.AddWithValue("@TevkifatOrani", 0);
                cmd.Parameters.AddWithValue("@TevkifatTutari", 0);
                cmd.Parameters.AddWithValue("@EpostaGonderildiMi", 0);
                cmd.Parameters.AddWithValue("@EpostaAciklama", string.Empty);
                cmd.Parameters.AddWithValue("@GoogleAdres", string.Empty);
                cmd.Parameters.AddWithValue("@YazdirmaSayisi", 0);
                cmd.Parameters.AddWithValue("@HedefDepoKodu", 0);
                cmd.Parameters.AddWithValue("@BelgeNotu", string.Empty);
                cmd.Parameters.AddWithValue("@KayitEden", request.KullaniciAdi);
                // Both record and update times use the web server's local clock, while ZAMAN holds
                // UTC epoch seconds.
                cmd.Parameters.AddWithValue("@KayitZamani", DateTime.Now);
                cmd.Parameters.AddWithValue("@Guncelleyen", string.Empty);
                cmd.Parameters.AddWithValue("@GuncellemeZamani", DateTime.Now);
                cmd.Parameters.AddWithValue("@OtvToplami", 0);
                // On the header, TAKIPNO is the header GUID. On detail rows it is the line's
                // DetayGuid.
                cmd.Parameters.AddWithValue("@TakipNo", request.MasterGuid);
                cmd.Parameters.AddWithValue("@MasterGuid", request.MasterGuid);
                cmd.Parameters.AddWithValue("@EvrakTipi", request.EvrakTipi);
                // Sorguyu çalıştır
                await cmd.ExecuteNonQueryAsync();
            }

            
            // The visit record is built from the same request. Its window runs from now to one
            // hour later, it carries a fixed description, and Tutar is the line's pre-discount
            // SatirToplami.
            ZiyaretModel ziyaretNew = new ZiyaretModel
            {
                Tarih = DateTime.Now,
                MusteriKodu = request.MusteriKodu,
                PlasiyerKodu = request.KullaniciAdi,
               
                BaslangicSaati = DateTime.Now,
                BitisSaati = DateTime.Now.AddHours(1),
                KM = 0,
                TamamlandiMi = true,
                YetkiliIsmi = "",
                Aciklama = "Siparis Başladı",
                Aktarildi = true,
                EvrakSeri = request.EvrakSeri,
                EvrakSira = request.EvrakSira.ToString(),
                Tipi = request.AlisSatisTipi,
                 
                EvrakTipi = request.EvrakTipi,
                Tutar = request.SatirToplami,
                Enlem = request.Enlem,
                Boylam = request.Boylam,
                ZiyaretAciklama = "Android Siparis",
                KayitEden = request.KullaniciAdi,
                KayitZamani = DateTime.Now,
                GuncellemeZamani = DateTime.Now,
                Guncelleyen = request.KullaniciAdi,
            };

            // A ZiyaretController is created directly with this controller's configuration and
            // receives the same user, license and company values. Its returned result is not read.
            ZiyaretController ziyaretController = new ZiyaretController(_configuration);
            await ziyaretController.KaydetZiyaret(ziyaretNew, request.KullaniciAdi, request.LisansNumarasi, request.SirketAdi);
        }

        /// <summary>
        /// Inserts one STOK line carrying the prepared amounts, GUIDs, line number and timestamp
        /// from the request, plus the net, VAT, gross and ÖTV figures passed in by the caller.
        /// </summary>
        private async Task InsertEvrakDetayAsync(SqlConnection conn, SiparisKaydetRequest request, double satirAraToplam, double satirKdvTutari, double satirGenelToplam, double otvTutari, double otvVergi)
        {
            // As in the header insert, each column and its VALUES entry must stay aligned by
            // position. @Fiyat fills FIYAT, BIRIMFIYAT and DOVIZLIFIYAT. @FicheDate fills TARIH
            // and IRSALIYETARIHI. @KosulKodu fills KOSULKODU and KAMPANYAKODU. GETDATE stamps both
            // record times on the database server's clock.
            string query = @"
   INSERT INTO SIPARISDETAY2
(
    SATIRTIPI,
    FISNO,
    EVRAKSERI,
    EVRAKSIRA,
    STOKKODU,
    MUSTERIKODU,
    TARIH,
    TESLIMTARIHI,
    ODEMETARIHI,
    MIKTAR,
    FIYAT,
    BIRIMFIYAT,
    BIRIMKODU,
    ISKONTO1,
    ISKONTO2,
    ISKONTO3,
    ISKONTO4,
    ISKONTOM,            
    DEPOKODU,
    HEDEFDEPO,
    PLASIYERKODU,
    SIRANO,
    TIPI,
    GIRISCIKISTIPI,
    IADEFIYAT,
    KDVORANI,
    KDVTOPLAMI,
    ARATOPLAM,
    GENELTOPLAM,
    ACIKLAMA,
    IRSALIYESERI,
    IRSALIYENO,
    IRSALIYETARIHI,
    DOVIZTIPI,
    DOVIZKURU,
    DOVIZTUTARI,
    OZELKOD,
    MUHASEBEKODU,
    IPTAL,
    ACIK,
    AKTARILDI,
    ISKONTO1TUTAR,
    ISKONTO2TUTAR,
    ISKONTO3TUTAR,
    ISKONTO4TUTAR,
    ISKONTOMTUTAR,            
    ISKONTOTOPLAMI,
    KAYITZAMANI,
    GUNCELLEMEZAMANI,
    OTV,
    OTVTOPLAMI,
    FATURALASTIMI,
    MAMULMU,
    ANASTOKKODU,
    URETIMKONTROL,
    ADSSTOKIPTAL,
    KDVDAHILMI,
    YAZDIRMASAYISI,
    EVRAKTIPI,
    TESLIMMIKTAR,
    SUBEKODU,
    ODEMETIPI,
    SEVKMUSTERIKODU,
    KAMPANYASTOKKODU,
    KAMPANYAMIKTAR,
    KAMPANYABIRIMKODU,
    ZAMAN,
    NORMALIADE,
    PROJEKODU,
    YETKIKODU,
    KOD2,
    DOVIZKODU,
    DOVIZLIFIYAT,
    KOSULKODU,
    KAMPANYAKODU,
    TAKIPNO,
    KAYITEDEN,
    GUNCELLEYEN,
    MASTERGUID,
    DETAYGUID
)
VALUES
(
    'STOK', -- SATIRTIPI
    @FisNo, -- FISNO (DocumentSerial + '-' + DocumentNumber)
    @DocumentSerial, -- EVRAKSERI
    @DocumentNumber, -- EVRAKSIRA
    @StokKodu, -- STOKKODU
    @MusteriKodu, -- MUSTERIKODU
    @FicheDate, -- TARIH
    @Teslimtarihi, -- TESLIMTARIHI
    @OdemeTarihi, -- ODEMETARIHI
    @Miktar, -- MIKTAR
    @Fiyat, -- FIYAT
    @Fiyat, -- BIRIMFIYAT
    @BirimKodu, -- BIRIMKODU
    @Iskonto1, -- ISKONTO1
    @Iskonto2, -- ISKONTO2
    @Iskonto3, -- ISKONTO3
    @Iskonto4, -- ISKONTO4
    @Iskonto5, -- ISKONTOM
    @DepoKodu, -- DEPOKODU
    @HedefDepo, -- HEDEFDEPO
    @PlasiyerKodu, -- PLASIYERKODU
    @SiraNo, -- SIRANO
    @AlisSatisTipi, -- TIPI
    @GirisCikisTipi, -- GIRISCIKISTIPI
    0, -- IADEFIYAT
    @KdvOrani, -- KDVORANI
    @KdvToplami, -- KDVTOPLAMI
    @AraToplam, -- ARATOPLAM
    @GenelToplam, -- GENELTOPLAM
    @Aciklama, -- ACIKLAMA
    '', -- IRSALIYESERI
    0, -- IRSALIYENO
    @FicheDate, -- IRSALIYETARIHI
    @DovizTipi, -- DOVIZTIPI
    @DovizKuru, -- DOVIZKURU
    @DovizTutari, -- DOVIZTUTARI
    @OzelKod, -- OZELKOD
    '', -- MUHASEBEKODU
    0, -- IPTAL
    0, -- ACIK
    0, -- AKTARILDI
    @Iskonto1Tutar, -- ISKONTO1TUTAR
    @Iskonto2Tutar, -- ISKONTO2TUTAR
    @Iskonto3Tutar, -- ISKONTO3TUTAR
    @Iskonto4Tutar, -- ISKONTOMTUTAR
    @Iskonto5Tutar, -- ISKONTOMTUTAR
    @IskontoToplami, -- ISKONTOTOPLAMI
    GETDATE(), -- KAYITZAMANI
    GETDATE(), -- GUNCELLEMEZAMANI
    @Otv, -- OTV
    @OtvToplami, -- OTVTOPLAMI
    0, -- FATURALASTIMI
    0, -- MAMULMU
    @StokKodu, -- ANASTOKKODU
    0, -- URETIMKONTROL
    0, -- ADSSTOKIPTAL
    0, -- KDVDAHILMI
    0, -- YAZDIRMASAYISI
    @EvrakTipi, -- EVRAKTIPI
    0, -- TESLIMMIKTAR
    '0', -- SUBEKODU
    @OdemeTipi, -- ODEMETIPI
    '', -- SEVKMUSTERIKODU
    '', -- KAMPANYASTOKKODU
    0, -- KAMPANYAMIKTAR
    '', -- KAMPANYABIRIMKODU
    @MobiltegZaman, -- ZAMAN
    @NormalIade, -- NORMALIADE
    '', -- PROJEKODU
    '', -- YETKIKODU
    '', -- KOD2
    @DovizTipi, -- DOVIZKODU
    @Fiyat, -- DOVIZLIFIYAT
    @KosulKodu, -- KOSULKODU
    @KosulKodu, -- KAMPANYAKODU
    @DetayGuid, -- TAKIPNO
    'API', -- KAYITEDEN
    '', -- GUNCELLEYEN
    @MasterGuid, -- MASTERGUID
    @DetayGuid -- DETAYGUID
    
)";

            using (SqlCommand cmd = new SqlCommand(query, conn))
            {
                // Parametreleri ekle
                cmd.Parameters.AddWithValue("@FisNo", request.FisNo);
                cmd.Parameters.AddWithValue("@DocumentSerial", request.EvrakSeri);
                cmd.Parameters.AddWithValue("@DocumentNumber", request.EvrakSira);
                cmd.Parameters.AddWithValue("@StokKodu", request.StokKodu);
                cmd.Parameters.AddWithValue("@MusteriKodu", request.MusteriKodu);
                cmd.Parameters.AddWithValue("@FicheDate", request.EvrakTarihi);
                cmd.Parameters.AddWithValue("@Teslimtarihi", request.Teslimtarihi);
                cmd.Parameters.AddWithValue("@OdemeTarihi", request.OdemeTarihi);
                cmd.Parameters.AddWithValue("@OdemeTipi", request.OdemeTipi);
                cmd.Parameters.AddWithValue("@Miktar", request.Miktar);
                cmd.Parameters.AddWithValue("@Fiyat", request.Fiyat);
                cmd.Parameters.AddWithValue("@BirimKodu", request.BirimKodu);
                cmd.Parameters.AddWithValue("@Iskonto1", request.Iskonto1);
                cmd.Parameters.AddWithValue("@Iskonto2", request.Iskonto2);
                cmd.Parameters.AddWithValue("@Iskonto3", request.Iskonto3);
                cmd.Parameters.AddWithValue("@Iskonto4", request.Iskonto4);
                cmd.Parameters.AddWithValue("@Iskonto5", request.IskontoM);
                cmd.Parameters.AddWithValue("@DepoKodu", request.DepoKodu);
                // HedefDepo is sent as the string 0, and SQL Server converts it to the column's
                // type.
                cmd.Parameters.AddWithValue("@HedefDepo", "0");
                cmd.Parameters.AddWithValue("@PlasiyerKodu", request.KullaniciAdi);
                cmd.Parameters.AddWithValue("@SiraNo", request.SiraNo);
                cmd.Parameters.AddWithValue("@KdvOrani", request.SatirKdvOrani);
                cmd.Parameters.AddWithValue("@KdvToplami", satirKdvTutari);
                cmd.Parameters.AddWithValue("@AraToplam", satirAraToplam);
                cmd.Parameters.AddWithValue("@GenelToplam", satirGenelToplam);
                cmd.Parameters.AddWithValue("@Aciklama", request.Aciklama);
                cmd.Parameters.AddWithValue("@DovizTipi", request.DovizTipi);
                cmd.Parameters.AddWithValue("@DovizKuru", request.DovizKuru);
                // The line's DOVIZTUTARI is the pre-discount SatirToplami. UpdateEvrakMasterAsync
                // later sets the header DOVIZTUTARI to the sum of these line values.
                cmd.Parameters.AddWithValue("@DovizTutari", request.SatirToplami);
                cmd.Parameters.AddWithValue("@OzelKod", request.OzelKod ?? "");
                cmd.Parameters.AddWithValue("@Iskonto1Tutar", request.SatirIskontoToplami1);
                cmd.Parameters.AddWithValue("@Iskonto2Tutar", request.SatirIskontoToplami2);
                cmd.Parameters.AddWithValue("@Iskonto3Tutar", request.SatirIskontoToplami3);
                cmd.Parameters.AddWithValue("@Iskonto4Tutar", request.SatirIskontoToplami4);
                cmd.Parameters.AddWithValue("@Iskonto5Tutar", request.SatirIskontoToplamiM);
                cmd.Parameters.AddWithValue("@IskontoToplami", request.SatirIskontoToplami1 + request.SatirIskontoToplami2 + request.SatirIskontoToplami3 + request.SatirIskontoToplami4 + request.SatirIskontoToplamiM);
                // OTV receives the VAT computed on the ÖTV amount and OTVTOPLAMI receives the ÖTV
                // amount itself, following the caller's reassignment.
                cmd.Parameters.AddWithValue("@Otv", otvVergi);
                cmd.Parameters.AddWithValue("@OtvToplami", otvTutari);
                cmd.Parameters.AddWithValue("@MasterGuid", request.MasterGuid);
                cmd.Parameters.AddWithValue("@DetayGuid", request.DetayGuid);
                cmd.Parameters.AddWithValue("@MobiltegZaman", request.MobiltegZaman);
                cmd.Parameters.AddWithValue("@EvrakTipi", request.EvrakTipi);
                cmd.Parameters.AddWithValue("@AlisSatisTipi", request.AlisSatisTipi);
                cmd.Parameters.AddWithValue("@GirisCikisTipi", request.GirisCikisTipi);
                cmd.Parameters.AddWithValue("@NormalIade", request.NormalIade);
                cmd.Parameters.AddWithValue("@KosulKodu", request.KosulKodu);
                // Sorguyu çalıştır
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Overwrites nearly every column of the line whose ID is request.ID with the recomputed
        /// values. Columns such as IPTAL, ACIK, AKTARILDI, TESLIMMIKTAR and KAYITEDEN are not in
        /// the SET list and keep their stored values.
        /// </summary>
        private async Task UpdateEvrakDetayAsync(SqlConnection conn, SiparisKaydetRequest request, double satirAraToplam, double satirKdvTutari, double satirGenelToplam, double otvTutari, double otvVergi)
        {
            // ISNULL on TAKIPNO and DETAYGUID keeps identifiers the line already has, so only a
            // NULL there picks up the new GUID. GUNCELLEYEN is a fixed literal, and GETDATE
            // refreshes GUNCELLEMEZAMANI.
            string query = @"
        UPDATE SIPARISDETAY2
        SET
            SATIRTIPI = 'STOK',
            FISNO = @FisNo,
            EVRAKSERI = @DocumentSerial,
            EVRAKSIRA = @DocumentNumber,
            STOKKODU = @StokKodu,
            MUSTERIKODU = @MusteriKodu,
            TARIH = @FicheDate,
            TESLIMTARIHI = @Teslimtarihi,
            ODEMETARIHI = @OdemeTarihi,
            MIKTAR = @Miktar,
            FIYAT = @Fiyat,
            BIRIMFIYAT = @Fiyat,
            BIRIMKODU = @BirimKodu,
            ISKONTO1 = @Iskonto1,
            ISKONTO2 = @Iskonto2,
            ISKONTO3 = @Iskonto3,
            ISKONTO4 = @Iskonto4,
            ISKONTOM = @Iskonto5,
            DEPOKODU = @DepoKodu,
            HEDEFDEPO = @HedefDepo,
            PLASIYERKODU = @PlasiyerKodu,
            SIRANO = @SiraNo,
            TIPI = @AlisSatisTipi,
            GIRISCIKISTIPI = @GirisCikisTipi,
            IADEFIYAT = 0,
            KDVORANI = @KdvOrani,
            KDVTOPLAMI = @KdvToplami,
            ARATOPLAM = @AraToplam,
            GENELTOPLAM = @GenelToplam,
            ACIKLAMA = @Aciklama,
            IRSALIYESERI = '',
            IRSALIYENO = 0,
            IRSALIYETARIHI = @FicheDate,
            DOVIZTIPI = @DovizTipi,
            DOVIZKURU = @DovizKuru,
            DOVIZTUTARI = @DovizTutari,
            OZELKOD = @OzelKod,
            MUHASEBEKODU = '',
            ISKONTO1TUTAR = @Iskonto1Tutar,
            ISKONTO2TUTAR = @Iskonto2Tutar,
            ISKONTO3TUTAR = @Iskonto3Tutar,
            ISKONTO4TUTAR = @Iskonto4Tutar,
            ISKONTOMTUTAR = @Iskonto5Tutar,
            ISKONTOTOPLAMI = @IskontoToplami,
            GUNCELLEMEZAMANI = GETDATE(),
            OTV = @Otv,
            OTVTOPLAMI = @OtvToplami,
            ANASTOKKODU = @StokKodu,
            URETIMKONTROL = 0,
            ADSSTOKIPTAL = 0,
            EVRAKTIPI = @EvrakTipi,
            SUBEKODU = '0',
            ODEMETIPI = @OdemeTipi,
            SEVKMUSTERIKODU = '',
            KAMPANYASTOKKODU = '',
            KAMPANYAMIKTAR = 0,
            KAMPANYABIRIMKODU = '',
            ZAMAN = @MobiltegZaman,
            NORMALIADE = @NormalIade,
            PROJEKODU = '',
            YETKIKODU = '',
            KOD2 = '',
            DOVIZKODU = @DovizTipi,
            DOVIZLIFIYAT = @Fiyat,
            KOSULKODU = @KosulKodu,
            KAMPANYAKODU = @KosulKodu,
            TAKIPNO = ISNULL(TAKIPNO, @DetayGuid),
            GUNCELLEYEN = 'API_UPDATE', -- Sabit bir değer atandı, parametre kaldırıldı.
            MASTERGUID = @MasterGuid,
            DETAYGUID = ISNULL(DETAYGUID, @DetayGuid)
            -- DÜZELTME: Bu alanlar request nesnesinde bulunmadığı için güncellenmiyor.
            -- IPTAL = @Iptal,
            -- ACIK = @Acik,
            -- AKTARILDI = @Aktarildi,
            -- FATURALASTIMI = @Faturalastimi,
            -- MAMULMU = @Mamulmu,
            -- KDVDAHILMI = @KdvDahilmi,
            -- YAZDIRMASAYISI = @YazdirmaSayisi,
            --TESLIMMIKTAR = @TeslimMiktar -- Bu satırı da güncellemek istemiyorsan başına -- koyabilirsin.
        WHERE
            ID = @SatirId";
            using (SqlCommand cmd = new SqlCommand(query, conn))
            {

                // Most string inputs are coalesced to empty strings because a null passed to
                // AddWithValue leaves the parameter unset. PlasiyerKodu falls back to the literal
                // API.
                cmd.Parameters.AddWithValue("@FisNo", request.FisNo ?? "");
                cmd.Parameters.AddWithValue("@DocumentSerial", request.EvrakSeri ?? "");
                cmd.Parameters.AddWithValue("@DocumentNumber", request.EvrakSira);
                cmd.Parameters.AddWithValue("@StokKodu", request.StokKodu ?? "");
                cmd.Parameters.AddWithValue("@MusteriKodu", request.MusteriKodu ?? "");
                cmd.Parameters.AddWithValue("@FicheDate", request.EvrakTarihi);
                cmd.Parameters.AddWithValue("@Teslimtarihi", request.Teslimtarihi);
                cmd.Parameters.AddWithValue("@OdemeTarihi", request.OdemeTarihi);
                cmd.Parameters.AddWithValue("@SiraNo", request.SiraNo);
                cmd.Parameters.AddWithValue("@Aciklama", request.Aciklama ?? "");
                cmd.Parameters.AddWithValue("@OzelKod", request.OzelKod ?? "");
                cmd.Parameters.AddWithValue("@Miktar", request.Miktar);
                cmd.Parameters.AddWithValue("@Fiyat", request.Fiyat);
                cmd.Parameters.AddWithValue("@BirimKodu", request.BirimKodu ?? "");
                cmd.Parameters.AddWithValue("@Iskonto1", request.Iskonto1);
                cmd.Parameters.AddWithValue("@Iskonto2", request.Iskonto2);
                cmd.Parameters.AddWithValue("@Iskonto3", request.Iskonto3);
                cmd.Parameters.AddWithValue("@Iskonto4", request.Iskonto4);
                cmd.Parameters.AddWithValue("@Iskonto5", request.IskontoM);
                cmd.Parameters.AddWithValue("@Iskonto1Tutar", request.SatirIskontoToplami1);
                cmd.Parameters.AddWithValue("@Iskonto2Tutar", request.SatirIskontoToplami2);
                cmd.Parameters.AddWithValue("@Iskonto3Tutar", request.SatirIskontoToplami3);
                cmd.Parameters.AddWithValue("@Iskonto4Tutar", request.SatirIskontoToplami4);
                cmd.Parameters.AddWithValue("@Iskonto5Tutar", request.SatirIskontoToplamiM);
                cmd.Parameters.AddWithValue("@IskontoToplami", request.SatirIskontoToplami1 + request.SatirIskontoToplami2 + request.SatirIskontoToplami3 + request.SatirIskontoToplami4 + request.SatirIskontoToplamiM);
                cmd.Parameters.AddWithValue("@KdvOrani", request.SatirKdvOrani);
                cmd.Parameters.AddWithValue("@KdvToplami", satirKdvTutari);
                cmd.Parameters.AddWithValue("@Otv", otvVergi);
                cmd.Parameters.AddWithValue("@OtvToplami", otvTutari);
                cmd.Parameters.AddWithValue("@AraToplam", satirAraToplam);
                cmd.Parameters.AddWithValue("@GenelToplam", satirGenelToplam);
                cmd.Parameters.AddWithValue("@DovizTipi", request.DovizTipi);
                cmd.Parameters.AddWithValue("@DovizKuru", request.DovizKuru);
                cmd.Parameters.AddWithValue("@DovizTutari", request.SatirToplami);
                cmd.Parameters.AddWithValue("@DepoKodu", request.DepoKodu);
                cmd.Parameters.AddWithValue("@HedefDepo", "0");
                cmd.Parameters.AddWithValue("@PlasiyerKodu", request.KullaniciAdi ?? "API");
                cmd.Parameters.AddWithValue("@AlisSatisTipi", request.AlisSatisTipi);
                cmd.Parameters.AddWithValue("@GirisCikisTipi", request.GirisCikisTipi);
                cmd.Parameters.AddWithValue("@EvrakTipi", request.EvrakTipi);
                cmd.Parameters.AddWithValue("@OdemeTipi", request.OdemeTipi);
                cmd.Parameters.AddWithValue("@MobiltegZaman", request.MobiltegZaman);
                cmd.Parameters.AddWithValue("@NormalIade", request.NormalIade);
                cmd.Parameters.AddWithValue("@KosulKodu", request.KosulKodu ?? "");
                cmd.Parameters.AddWithValue("@MasterGuid", request.MasterGuid);
                cmd.Parameters.AddWithValue("@DetayGuid", request.DetayGuid);
                // A null request ID becomes 0, so the WHERE clause then targets the row with ID 0.
                cmd.Parameters.AddWithValue("@SatirId", request.ID ?? 0);

                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Recomputes the header's totals and line count from its detail rows with one UPDATE over
        /// a join. The header is matched by series, number, EVRAKTIPI, TIPI and customer.
        /// </summary>
        private async Task UpdateEvrakMasterAsync(SqlConnection conn, SiparisKaydetRequest request)
        {
            // The derived table sums every detail row of the given EVRAKTIPI, grouped by series,
            // number, TIPI, customer and NORMALIADE. The inner join keeps only the group matching
            // the header on all five, so a header with no lines is left unchanged. Undiscounted
            // totals are rebuilt from MIKTAR × FIYAT: 10 units at 100 with 20 percent VAT give
            // 1000, 200 and 1200. Each KDVn total adds line VAT whose rate equals that slot
            // exactly. SQL Server raises an error if a scalar subquery returns more than one row.
            string query = @"
        UPDATE TM
SET 
    TM.ARATOPLAM = DSUM.ARATOPLAM,
    TM.KDVTUTARI = DSUM.KDVTUTARI,
    TM.GENELTOPLAM = DSUM.GENELTOPLAM,
    TM.ISKONTOSUZARATOPLAM = DSUM.ISKONTOSUZARATOPLAM,
    TM.ISKONTOSUZKDVTUTARI = DSUM.ISKONTOSUZKDVTUTARI,
    TM.ISKONTOSUZGENELTOPLAM = DSUM.ISKONTOSUZGENELTOPLAM,
    TM.URUNISKONTOSUTOPLAMI = DSUM.URUNISKONTOSUTOPLAMI,
    TM.MUSTERIISKONTOTOPLAMI = DSUM.MUSTERIISKONTOTOPLAMI,
    TM.DOVIZTUTARI = DSUM.DOVIZTUTARI,
    TM.KDV1TOPLAM = DSUM.KDV1TOPLAM,
    TM.KDV2TOPLAM = DSUM.KDV2TOPLAM,
    TM.KDV3TOPLAM = DSUM.KDV3TOPLAM,
    TM.KDV4TOPLAM = DSUM.KDV4TOPLAM,
    TM.KDV5TOPLAM = DSUM.KDV5TOPLAM,
    TM.SHARATOPLAM = DSUM.SHAARATOPLAM,
    TM.SHGENELTOPLAM = DSUM.SHAGENELTOPLAM,
	TM.SHKDVTUTARI = DSUM.SHAKDVTOPLAM,
    TM.EVRAKISKONTOTOPLAMI = DSUM.EVRAKISKONTOTOPLAMI,
    TM.KALEMADEDI = DSUM.KALEMADEDI
FROM SIPARISMASTER2 TM
INNER JOIN (
    SELECT 
        D.EVRAKSERI,
        D.EVRAKSIRA,
        D.TIPI,
        D.MUSTERIKODU,
        D.NORMALIADE,
        SUM(D.ARATOPLAM) AS ARATOPLAM,
        SUM(D.KDVTOPLAMI) AS KDVTUTARI,
        --SUM(D.ARATOPLAM + D.KDVTOPLAMI - D.ISKONTO1TUTAR - D.ISKONTO2TUTAR - D.ISKONTO3TUTAR - D.ISKONTO4TUTAR - D.ISKONTOMTUTAR) AS GENELTOPLAM,
        SUM(D.GENELTOPLAM) AS GENELTOPLAM,
        SUM(D.MIKTAR * D.FIYAT) AS ISKONTOSUZARATOPLAM,
        SUM(D.MIKTAR * D.FIYAT * D.KDVORANI / 100) AS ISKONTOSUZKDVTUTARI,
        SUM(D.MIKTAR * D.FIYAT + D.MIKTAR * D.FIYAT * D.KDVORANI / 100) AS ISKONTOSUZGENELTOPLAM,
        SUM(D.ISKONTO1TUTAR + D.ISKONTO2TUTAR + D.ISKONTO3TUTAR + D.ISKONTO4TUTAR + D.ISKONTOMTUTAR) AS URUNISKONTOSUTOPLAMI,
        SUM(D.ISKONTOMTUTAR) AS MUSTERIISKONTOTOPLAMI,
        SUM(D.DOVIZTUTARI) AS DOVIZTUTARI,
        SUM(CASE WHEN D.KDVORANI = (SELECT KDV1 FROM KDVORANLARI) THEN D.KDVTOPLAMI ELSE 0 END) AS KDV1TOPLAM,
        SUM(CASE WHEN D.KDVORANI = (SELECT KDV2 FROM KDVORANLARI) THEN D.KDVTOPLAMI ELSE 0 END) AS KDV2TOPLAM,
        SUM(CASE WHEN D.KDVORANI = (SELECT KDV3 FROM KDVORANLARI) THEN D.KDVTOPLAMI ELSE 0 END) AS KDV3TOPLAM,
        SUM(CASE WHEN D.KDVORANI = (SELECT KDV4 FROM KDVORANLARI) THEN D.KDVTOPLAMI ELSE 0 END) AS KDV4TOPLAM,
        SUM(CASE WHEN D.KDVORANI = (SELECT KDV5 FROM KDVORANLARI) THEN D.KDVTOPLAMI ELSE 0 END) AS KDV5TOPLAM,
        SUM(D.ARATOPLAM) AS SHAARATOPLAM,
		SUM(D.KDVTOPLAMI) AS SHAKDVTOPLAM,
        SUM(D.ARATOPLAM + D.KDVTOPLAMI - D.ISKONTO1TUTAR - D.ISKONTO2TUTAR - D.ISKONTO3TUTAR - D.ISKONTO4TUTAR - D.ISKONTOMTUTAR) AS SHAGENELTOPLAM,
        SUM(D.ISKONTO1TUTAR + D.ISKONTO2TUTAR + D.ISKONTO3TUTAR + D.ISKONTO4TUTAR + D.ISKONTOMTUTAR) AS EVRAKISKONTOTOPLAMI,
        COUNT(D.ID) AS KALEMADEDI
    FROM SIPARISDETAY2 D WHERE D.EVRAKTIPI = @EvrakTipi
    GROUP BY D.EVRAKSERI, D.EVRAKSIRA, D.TIPI, D.MUSTERIKODU, D.NORMALIADE
) AS DSUM ON 
    TM.EVRAKSERI = DSUM.EVRAKSERI AND 
    TM.EVRAKSIRA = DSUM.EVRAKSIRA AND 
    TM.TIPI = DSUM.TIPI AND 
    TM.MUSTERIKODU = DSUM.MUSTERIKODU AND 
    TM.NORMALIADE = DSUM.NORMALIADE
WHERE TM.EVRAKSERI = @DocumentSerial AND TM.EVRAKSIRA = @DocumentNumber AND TM.EVRAKTIPI = @EvrakTipi AND TM.TIPI = @AlisSatisTipi AND TM.MUSTERIKODU=@MusteriKodu";

            // EvrakTipi is used both inside the aggregation and in the outer WHERE, so lines of
            // another document type with the same series and number never feed these totals.
            using (SqlCommand cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.AddWithValue("@DocumentSerial", request.EvrakSeri);
                cmd.Parameters.AddWithValue("@DocumentNumber", request.EvrakSira);
                cmd.Parameters.AddWithValue("@MusteriKodu", request.MusteriKodu);
                cmd.Parameters.AddWithValue("@AlisSatisTipi", request.AlisSatisTipi);
                cmd.Parameters.AddWithValue("@EvrakTipi", request.EvrakTipi);
                await cmd.ExecuteNonQueryAsync();
            }
        }


        /// <summary>
        /// Runs the same recomputation as UpdateEvrakMasterAsync, keyed from a detail row read
        /// before its deletion, with that row's TIPI as the sales type. When the deleted line was
        /// the last one, the aggregation has no group for the document, the join matches nothing
        /// and the header stays as it was. DeleteEvrakDetay then removes the header.
        /// </summary>
        private async Task UpdateEvrakMasterByEvrakDetayaGoreAsync(SqlConnection conn, SiparisDetayModel siparisDetay)
        {
            string query = @"
        UPDATE TM
SET 
    TM.ARATOPLAM = DSUM.ARATOPLAM,
    TM.KDVTUTARI = DSUM.KDVTUTARI,
    TM.GENELTOPLAM = DSUM.GENELTOPLAM,
    TM.ISKONTOSUZARATOPLAM = DSUM.ISKONTOSUZARATOPLAM,
    TM.ISKONTOSUZKDVTUTARI = DSUM.ISKONTOSUZKDVTUTARI,
    TM.ISKONTOSUZGENELTOPLAM = DSUM.ISKONTOSUZGENELTOPLAM,
    TM.URUNISKONTOSUTOPLAMI = DSUM.URUNISKONTOSUTOPLAMI,
    TM.MUSTERIISKONTOTOPLAMI = DSUM.MUSTERIISKONTOTOPLAMI,
    TM.DOVIZTUTARI = DSUM.DOVIZTUTARI,
    TM.KDV1TOPLAM = DSUM.KDV1TOPLAM,
    TM.KDV2TOPLAM = DSUM.KDV2TOPLAM,
    TM.KDV3TOPLAM = DSUM.KDV3TOPLAM,
    TM.KDV4TOPLAM = DSUM.KDV4TOPLAM,
    TM.KDV5TOPLAM = DSUM.KDV5TOPLAM,
    TM.SHARATOPLAM = DSUM.SHAARATOPLAM,
    TM.SHGENELTOPLAM = DSUM.SHAGENELTOPLAM,
	TM.SHKDVTUTARI = DSUM.SHAKDVTOPLAM,
    TM.EVRAKISKONTOTOPLAMI = DSUM.EVRAKISKONTOTOPLAMI,
    TM.KALEMADEDI = DSUM.KALEMADEDI
FROM SIPARISMASTER2 TM
INNER JOIN (
    SELECT 
        D.EVRAKSERI,
        D.EVRAKSIRA,
        D.TIPI,
        D.MUSTERIKODU,
        D.NORMALIADE,
        SUM(D.ARATOPLAM) AS ARATOPLAM,
        SUM(D.KDVTOPLAMI) AS KDVTUTARI,
        SUM(D.GENELTOPLAM) AS GENELTOPLAM,
        SUM(D.MIKTAR * D.FIYAT) AS ISKONTOSUZARATOPLAM,
        SUM(D.MIKTAR * D.FIYAT * D.KDVORANI / 100) AS ISKONTOSUZKDVTUTARI,
        SUM(D.MIKTAR * D.FIYAT + D.MIKTAR * D.FIYAT * D.KDVORANI / 100) AS ISKONTOSUZGENELTOPLAM,
        SUM(D.ISKONTO1TUTAR + D.ISKONTO2TUTAR + D.ISKONTO3TUTAR + D.ISKONTO4TUTAR + D.ISKONTOMTUTAR) AS URUNISKONTOSUTOPLAMI,
        SUM(D.ISKONTOMTUTAR) AS MUSTERIISKONTOTOPLAMI,
        SUM(D.DOVIZTUTARI) AS DOVIZTUTARI,
        SUM(CASE WHEN D.KDVORANI = (SELECT KDV1 FROM KDVORANLARI) THEN D.KDVTOPLAMI ELSE 0 END) AS KDV1TOPLAM,
        SUM(CASE WHEN D.KDVORANI = (SELECT KDV2 FROM KDVORANLARI) THEN D.KDVTOPLAMI ELSE 0 END) AS KDV2TOPLAM,
        SUM(CASE WHEN D.KDVORANI = (SELECT KDV3 FROM KDVORANLARI) THEN D.KDVTOPLAMI ELSE 0 END) AS KDV3TOPLAM,
        SUM(CASE WHEN D.KDVORANI = (SELECT KDV4 FROM KDVORANLARI) THEN D.KDVTOPLAMI ELSE 0 END) AS KDV4TOPLAM,
        SUM(CASE WHEN D.KDVORANI = (SELECT KDV5 FROM KDVORANLARI) THEN D.KDVTOPLAMI ELSE 0 END) AS KDV5TOPLAM,
        SUM(D.ARATOPLAM) AS SHAARATOPLAM,
		SUM(D.KDVTOPLAMI) AS SHAKDVTOPLAM,
        SUM(D.ARATOPLAM + D.KDVTOPLAMI - D.ISKONTO1TUTAR - D.ISKONTO2TUTAR - D.ISKONTO3TUTAR - D.ISKONTO4TUTAR - D.ISKONTOMTUTAR) AS SHAGENELTOPLAM,
        SUM(D.ISKONTO1TUTAR + D.ISKONTO2TUTAR + D.ISKONTO3TUTAR + D.ISKONTO4TUTAR + D.ISKONTOMTUTAR) AS EVRAKISKONTOTOPLAMI,
        COUNT(D.ID) AS KALEMADEDI
    FROM SIPARISDETAY2 D WHERE D.EVRAKTIPI = @EvrakTipi
    GROUP BY D.EVRAKSERI, D.EVRAKSIRA, D.TIPI, D.MUSTERIKODU, D.NORMALIADE
) AS DSUM ON 
    TM.EVRAKSERI = DSUM.EVRAKSERI AND 
    TM.EVRAKSIRA = DSUM.EVRAKSIRA AND 
    TM.TIPI = DSUM.TIPI AND 
    TM.MUSTERIKODU = DSUM.MUSTERIKODU AND 
    TM.NORMALIADE = DSUM.NORMALIADE
WHERE TM.EVRAKSERI = @DocumentSerial AND TM.EVRAKSIRA = @DocumentNumber AND TM.EVRAKTIPI = @EvrakTipi AND TM.TIPI = @AlisSatisTipi AND TM.MUSTERIKODU=@MusteriKodu";

            using (SqlCommand cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.AddWithValue("@DocumentSerial", siparisDetay.EvrakSeri);
                cmd.Parameters.AddWithValue("@DocumentNumber", siparisDetay.EvrakSira);
                cmd.Parameters.AddWithValue("@MusteriKodu", siparisDetay.MusteriKodu);
                cmd.Parameters.AddWithValue("@AlisSatisTipi", siparisDetay.Tipi);
                cmd.Parameters.AddWithValue("@EvrakTipi", siparisDetay.EvrakTipi);

                await cmd.ExecuteNonQueryAsync();
            }
        }

        #endregion



        /// <summary>
        /// Increments the print counter on the header and on every line of one document in a single
        /// batch of two UPDATE statements that share their parameters. rowsAffected is the total
        /// over both statements, so a header with three lines reports 4, and any nonzero total
        /// counts as success. A NULL YAZDIRMASAYISI stays NULL, because NULL plus 1 is NULL in SQL.
        /// </summary>
        [HttpPost("SetEvrakYazdirildi")]
        public async Task<IActionResult> SetEvrakYazdirildi(
            string kullaniciAdi,
            string lisansNumarasi,
            string sirketAdi,
            string evrakSeri,
            long evrakSira,
            string alisSatisTipi,
            string evrakTipi,
            string normalIade)
        {
            bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
            if (!isAuthenticated)
            {
                return Unauthorized("Geçersiz kullanıcı adı veya lisans numarası.");
            }

            string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG"))
                               { InitialCatalog = sirketAdi }.ConnectionString;


            // The first statement ends with a semicolon inside the verbatim string, and the second
            // is appended by concatenation. The trailing space in each fragment keeps the keywords
            // apart.
            string updateQuery = @"UPDATE SIPARISMASTER2 
                             SET YAZDIRMASAYISI = YAZDIRMASAYISI + 1 
                             WHERE EVRAKSERI = @EvrakSeri AND EVRAKSIRA = @EvrakSira 
                             AND TIPI = @AlisSatisTipi AND EVRAKTIPI = @EvrakTipi 
                             AND NORMALIADE = @NormalIade ; " +
                                    "UPDATE SIPARISDETAY2 " +
                             "SET YAZDIRMASAYISI = YAZDIRMASAYISI + 1 " +
                             "WHERE EVRAKSERI = @EvrakSeri AND EVRAKSIRA = @EvrakSira " +
                             "AND TIPI = @AlisSatisTipi AND EVRAKTIPI = @EvrakTipi " +
                             "AND NORMALIADE = @NormalIade";

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                using (SqlCommand cmd = new SqlCommand(updateQuery, conn))
                {

                    cmd.Parameters.AddWithValue("@EvrakSeri", evrakSeri);
                    cmd.Parameters.AddWithValue("@EvrakSira", evrakSira);
                    cmd.Parameters.AddWithValue("@AlisSatisTipi", alisSatisTipi);
                    cmd.Parameters.AddWithValue("@EvrakTipi", evrakTipi);
                    cmd.Parameters.AddWithValue("@NormalIade", normalIade);

                    await conn.OpenAsync();
                    int rowsAffected = await cmd.ExecuteNonQueryAsync();

                    // Zero affected rows means neither the header nor any line matched all five
                    // key fields, including NORMALIADE.
                    if (rowsAffected > 0)
                        return Ok("Evrak yazdırma sayısı başarıyla güncellendi.");
                    else
                        return NotFound("Evrak bulunamadı veya güncellenemedi.");
                }
            }
        }





        /// <summary>
        /// Saves one line through the stored procedure sp_mbt_SaveProformaAndroid instead of the
        /// in-code pipeline, forwarding individual query parameters under the procedure's parameter
        /// names. No totals are computed here, no scope from VeritabaniIslemi is opened and no
        /// result from the procedure is read, so success means only that execution did not throw.
        /// </summary>
        [HttpPost("EvrakKaydetSp")]
        public async Task<IActionResult> EvrakKaydetSp(string kullaniciAdi, 
            string lisansNumarasi, string sirketAdi,
             string EvrakSeri,
    long EvrakSira,
    DateTime Tarih,
    DateTime TeslimTarihi,
    string Tipi,
    string Cinsi,
    int Sirano,
    string MusteriKodu,
    string StokKodu,
    double Fiyat,
    double Miktar,
    string BirimKodu,
    double AraToplam,
    double Iskonto1,
    double Iskonto2,
    double Iskonto3,
    double Iskonto4,
    double KdvOrani,
    double KdvToplami,
    string Aciklama,
    string Aciklama2,
    int DepoKodu,
    string DovizTipi,
    string OzelKod,
    int AdresNo,
    double Enlem,
    double Boylam)
        {
            bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
            if (!isAuthenticated)
            {
                return Unauthorized("Kullanıcı doğrulaması başarısız.");
            }

            try
            {
                // Only the connection is scoped here. The command and its parameters live inside
                // it, and the connection closes when the Ok or the exception leaves the block.
                using (SqlConnection conn = new SqlConnection(new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG"))
    { InitialCatalog = sirketAdi }.ConnectionString))
                {
                    await conn.OpenAsync();
                    using (SqlCommand cmd = new SqlCommand("sp_mbt_SaveProformaAndroid", conn)) //Proforma için ortak SP
                    {
                        // With CommandType.StoredProcedure the command text is treated as a
                        // procedure name, and every parameter name below must match one the
                        // procedure declares.
                        cmd.CommandType = CommandType.StoredProcedure;
                        // An empty or null string is sent as DBNull, so the procedure receives SQL
                        // NULL rather than an empty string. Numbers and dates are always sent as
                        // given.
                        cmd.Parameters.AddWithValue("@DocumentSerial", !string.IsNullOrEmpty(EvrakSeri) ? EvrakSeri : (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@DocumentNumber", EvrakSira);
                        cmd.Parameters.AddWithValue("@FicheDate", Tarih);
                        cmd.Parameters.AddWithValue("@DeliveryDate", TeslimTarihi);
                        cmd.Parameters.AddWithValue("@FicheType", !string.IsNullOrEmpty(Tipi) ? Tipi : (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@sip_cins", !string.IsNullOrEmpty(Cinsi) ? Cinsi : (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@FicheLineNumber", Sirano);
                        // @DocumentDate repeats Tarih, so the fiche date and the document date are
                        // always equal on this path.
                        cmd.Parameters.AddWithValue("@DocumentDate", Tarih);
                        cmd.Parameters.AddWithValue("@SalesManCode", kullaniciAdi);
                        cmd.Parameters.AddWithValue("@CustomerCode", MusteriKodu);
                        cmd.Parameters.AddWithValue("@ProductCode", StokKodu);
                        cmd.Parameters.AddWithValue("@ProductPrice", Fiyat);
                        cmd.Parameters.AddWithValue("@ProductAmount", Miktar);
                        cmd.Parameters.AddWithValue("@ProductUnitNumber", BirimKodu);
                        cmd.Parameters.AddWithValue("@LineTotal", AraToplam);
                        cmd.Parameters.AddWithValue("@LineDiscountTotal1", Iskonto1);
                        cmd.Parameters.AddWithValue("@LineDiscountTotal2", Iskonto2);
                        cmd.Parameters.AddWithValue("@LineDiscountTotal3", Iskonto3);
                        cmd.Parameters.AddWithValue("@LineDiscountTotal4", Iskonto4);
                        // Discount totals 5 and 6 are always zero here. Only Iskonto1 to Iskonto4
                        // reach the procedure.
                        cmd.Parameters.AddWithValue("@LineDiscountTotal5", 0);
                        cmd.Parameters.AddWithValue("@LineDiscountTotal6", 0);
                        cmd.Parameters.AddWithValue("@LineVatRate", KdvOrani);
                        cmd.Parameters.AddWithValue("@LineVatTotal", KdvToplami);
                        cmd.Parameters.AddWithValue("@LineDescription1", !string.IsNullOrEmpty(Aciklama) ? Aciklama : (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@LineDescription2", !string.IsNullOrEmpty(Aciklama2) ? Aciklama2 : (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@WareHouseNumber", DepoKodu);
                        cmd.Parameters.AddWithValue("@CurrencyCode", !string.IsNullOrEmpty(DovizTipi) ? DovizTipi : (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@SpecialCode", !string.IsNullOrEmpty(OzelKod) ? OzelKod : (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@CustomerAddressNumber", AdresNo);
                        cmd.Parameters.AddWithValue("@Latitude", Enlem);
                        cmd.Parameters.AddWithValue("@Longitude", Boylam);

                        await cmd.ExecuteNonQueryAsync();
                    }

                    return Ok("Siparis başarıyla kaydedildi.");
                }
            }
            catch (Exception ex)
            {
                return BadRequest("Siparis kaydedilemedi: " + ex.Message);
            }

        }





        /// <summary>
        /// Returns a single header together with the customer's UNVAN, matched on series, number,
        /// customer and three type fields. The comma join with MUSTERI behaves as an inner join, so
        /// a header whose customer is missing from MUSTERI is reported as not found.
        /// </summary>
        [HttpGet("GetEvrakMaster")]
        public async Task<IActionResult> GetEvrakMaster(
       string kullaniciAdi,
       string lisansNumarasi,
       string sirketAdi,
       string evrakSeri,
       long? evrakSira,
       string musteriKodu,
       string alisSatisTipi,
       string evrakTipi,
       string normalIade)
        {

            try
            {
                // As in the other read actions, authentication runs inside the try, so its
                // failures also become 500.
                bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
                if (!isAuthenticated)
                {
                    return Unauthorized("Kullanıcı doğrulaması başarısız.");
                }


                string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG"))
                                   { InitialCatalog = sirketAdi }.ConnectionString;

                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    await connection.OpenAsync();



                    // SELECT EM.* returns every header column, and the mapping below reads many of
                    // them by name. The header table must therefore contain all of them, including
                    // EFATURAGUID and GIBSERI.
                    string queryMaster = @"SELECT EM.*,M.UNVAN FROM SIPARISMASTER2 EM,MUSTERI M
                     WHERE EM.MUSTERIKODU=M.MUSTERIKODU AND EM.EVRAKSERI = @evrakSeri 
                     AND EM.EVRAKSIRA = @evrakSira and EM.MUSTERIKODU=@MusteriKodu and EM.TIPI=@AlisSatisTipi  AND EM.EVRAKTIPI=@EvrakTipi and EM.NORMALIADE=@NormalIade";

                    SqlCommand commandMaster = new SqlCommand(queryMaster, connection);

                    commandMaster.Parameters.AddWithValue("@evrakSeri", evrakSeri);
                    // A null evrakSira is sent as DBNull. Under the default ANSI_NULLS setting a
                    // comparison with NULL is never true, so no row matches and the action answers
                    // 404.
                    commandMaster.Parameters.AddWithValue("@evrakSira", (object?)evrakSira ?? DBNull.Value);
                    commandMaster.Parameters.AddWithValue("@MusteriKodu", musteriKodu);
                    commandMaster.Parameters.AddWithValue("@AlisSatisTipi", alisSatisTipi);
                    commandMaster.Parameters.AddWithValue("@EvrakTipi", evrakTipi);
                    commandMaster.Parameters.AddWithValue("@NormalIade", normalIade);

                    SqlDataReader reader = await commandMaster.ExecuteReaderAsync();

                    // HasRows is checked before reading, so the caller gets 404 and not an Ok with
                    // a null body.
                    if (!reader.HasRows)
                    {
                        return NotFound("Belirtilen kritere uygun SiparisMaster kaydı bulunamadı.");
                    }

                    SiparisMasterModel? siparisMaster = null;

                    // If several headers match, each row replaces siparisMaster, so the last row
                    // read is the one returned.
                    while (await reader.ReadAsync())
                    {
                        // For text columns, ToString on a DBNull gives an empty string. For the
                        // others, as T? gives null both for DBNull and for any value whose boxed
                        // type is not exactly T, so a decimal or real column read with as double?
                        // always comes back null. Convert.ToInt32 throws on a NULL ID. A column
                        // name missing from the result makes the indexer throw
                        // IndexOutOfRangeException, which ends in 500.
                        siparisMaster = new SiparisMasterModel
                        {
                            ID = Convert.ToInt32(reader["ID"]),
                            EvrakSeri = reader["EVRAKSERI"].ToString(),
                            EvrakSira = reader["EVRAKSIRA"] as long?,
                            MusteriKodu = reader["MUSTERIKODU"].ToString(),
                            Unvan = reader["UNVAN"].ToString(),
                            Tipi = reader["TIPI"].ToString(),
                            FisNo = reader["FISNO"].ToString(),
                            Tarih = reader["TARIH"] as DateTime?,
                            OdemeTarihi = reader["ODEMETARIHI"] as DateTime?,
                            MalFazlasiKDV = reader["MALFAZLASIKDV"] as double?,
                            MusteriIskontoToplami = reader["MUSTERIISKONTOTOPLAMI"] as double?,
                            UrunIskontosuToplami = reader["URUNISKONTOSUTOPLAMI"] as double?,
                            AraToplam = reader["ARATOPLAM"] as double?,
                            KDVTutari = reader["KDVTUTARI"] as double?,
                            GenelToplam = reader["GENELTOPLAM"] as double?,
                            IskontosuzAraToplam = reader["ISKONTOSUZARATOPLAM"] as double?,
                            IskontosuzKDVTutari = reader["ISKONTOSUZKDVTUTARI"] as double?,
                            IskontosuzGenelToplam = reader["ISKONTOSUZGENELTOPLAM"] as double?,
                            Aciklama = reader["ACIKLAMA"].ToString(),
                            DovizTipi = reader["DOVIZTIPI"].ToString(),
                            DovizKuru = reader["DOVIZKURU"] as double?,
                            DovizTutari = reader["DOVIZTUTARI"] as double?,
                            Aktarildi = reader["AKTARILDI"] as bool?,
                            Iptal = reader["IPTAL"] as bool?,
                            KDV1 = reader["KDV1"] as double?,
                            KDV1Toplami = reader["KDV1TOPLAM"] as double?,
                            KDV2 = reader["KDV2"] as double?,
                            KDV2Toplami = reader["KDV2TOPLAM"] as double?,
                            KDV3 = reader["KDV3"] as double?,
                            KDV3Toplami = reader["KDV3TOPLAM"] as double?,
                            KDV4 = reader["KDV4"] as double?,
                            KDV4Toplami = reader["KDV4TOPLAM"] as double?,
                            KDV5 = reader["KDV5"] as double?,
                            KDV5Toplami = reader["KDV5TOPLAM"] as double?,
                            EvrakTipi = reader["EVRAKTIPI"].ToString(),
                            PlasiyerKodu = reader["PLASIYERKODU"].ToString(),
                            DepoKodu = reader["DEPOKODU"].ToString(),
                            NormalIade = reader["NORMALIADE"].ToString(),
                            OdemeTipi = reader["ODEMETIPI"].ToString(),
                            OzelKod = reader["OZELKOD"].ToString(),
                            SevkMusteriKodu = reader["SEVKMUSTERIKODU"].ToString(),
                            Iskonto1 = reader["ISKONTO1"] as double?,
                            Iskonto1Toplami = reader["ISKONTO1TOPLAM"] as double?,
                            Iskonto2 = reader["ISKONTO2"] as double?,
                            Iskonto2Toplami = reader["ISKONTO2TOPLAM"] as double?,
                            Iskonto3 = reader["ISKONTO3"] as double?,
                            Iskonto3Toplami = reader["ISKONTO3TOPLAM"] as double?,
                            AdresNo = reader["ADRESNO"] as int?,
                            SHAraToplam = reader["SHARATOPLAM"] as double?,
                            SHKDVTutari = reader["SHKDVTUTARI"] as double?,
                            SHGenelToplam = reader["SHGENELTOPLAM"] as double?,
                            EvrakIskontoToplami = reader["EVRAKISKONTOTOPLAMI"] as double?,
                            Zaman = reader["ZAMAN"] as int?,
                            KalemAdedi = reader["KALEMADEDI"] as int?,
                            TeslimTarihi = reader["TESLIMTARIHI"] as DateTime?,
                            KDVDahilMi = reader["KDVDAHILMI"] as int?,
                            SubeKodu = reader["SUBEKODU"].ToString(),
                            FaturalastiMi = reader["FATURALASTIMI"] as int?,
                            BaglananEvrakTipi = reader["BAGLANANEVRAKTIPI"].ToString(),
                            DovizKodu = reader["DOVIZKODU"].ToString(),
                            KosulKodu = reader["KOSULKODU"].ToString(),
                            Enlem = reader["ENLEM"] as double?,
                            Boylam = reader["BOYLAM"] as double?,
                            GuvenlikKodu = reader["GUVENLIKKODU"].ToString(),
                            SmsStatus = reader["SMSSTATUS"] as int?,
                            TevkifatOrani = reader["TEVKIFATORANI"] as double?,
                            TevkifatTutari = reader["TEVKIFATTUTARI"] as double?,
                            EpostaGonderildiMi = reader["EPOSTAGONDERILDIMI"] as int?,
                            EpostaAciklama = reader["EPOSTAACIKLAMA"].ToString(),
                            ProjeKodu = reader["PROJEKODU"].ToString(),
                            YetkiKodu = reader["YETKIKODU"].ToString(),
                            YazdirmaSayisi = reader["YAZDIRMASAYISI"] as int?,
                            TakipNo = reader["TAKIPNO"].ToString(),
                            GoogleAdres = reader["GOOGLEADRES"].ToString(),
                            HedefDepoKodu = reader["HEDEFDEPOKODU"].ToString(),
                            BelgeNotu = reader["BELGENOTU"].ToString(),
                            KayitEden = reader["KAYITEDEN"].ToString(),
                            KayitZamani = reader["KAYITZAMANI"] as DateTime?,
                            Guncelleyen = reader["GUNCELLEYEN"].ToString(),
                            GuncellemeZamani = reader["GUNCELLEMEZAMANI"] as DateTime?,
                            OTVToplami = reader["OTVTOPLAMI"] as double?,
                            EfaturaGuid = reader["EFATURAGUID"].ToString(),
                            EfaturaGonderildiMi = reader["EFATURAGONDERILDIMI"] as int?,
                            GibSeri = reader["GIBSERI"].ToString(),
                            GibSiraNo = reader["GIBSIRANO"] as double?,
                            MasterGuid = reader["MASTERGUID"].ToString(),
                            IrsaliyeSeri = reader["IRSALIYESERI"].ToString(),
                            IrsaliyeNo = reader["IRSALIYENO"] as double?
                        };
                    }


                    // Reached only after at least one row was read, so the serialized model is
                    // never null here.
                    return Ok(siparisMaster);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Sunucu hatası: " + ex.Message);
            }


        }

        /// <summary>
        /// Lists all lines of one document from SIPARISDETAY2 with the stock name. It uses the same
        /// six filters as GetEvrakMaster and answers 404 when nothing matches. The comma join with
        /// STOK leaves out lines whose STOKKODU has no stock record.
        /// </summary>
        [HttpGet("GetEvrakDetay")]
        public async Task<IActionResult> GetEvrakDetay(
string kullaniciAdi,
string lisansNumarasi,
string sirketAdi,
string evrakSeri,
long? evrakSira,
string musteriKodu,
string alisSatisTipi,
string evrakTipi,
string normalIade)
        {



            try
            {
                bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
                if (!isAuthenticated)
                {
                    return Unauthorized("Kullanıcı doğrulaması başarısız.");
                }


                string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG"))
                                   { InitialCatalog = sirketAdi }.ConnectionString;

                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    await connection.OpenAsync();

                    // With this FROM order, SELECT * returns the detail columns before the stock
                    // columns, and the reader's name lookup returns the first column of a given
                    // name, so a shared name such as ID resolves to the detail row. The
                    // unqualified names in WHERE compile only while STOK has no columns with those
                    // names.
                    string queryDetay = @"SELECT *,S.STOKADI FROM SIPARISDETAY2 D ,STOK S
             WHERE D.STOKKODU=S.STOKKODU AND EVRAKSERI = @evrakSeri 
             AND EVRAKSIRA = @evrakSira  and MUSTERIKODU=@MusteriKodu and TIPI=@AlisSatisTipi  AND EVRAKTIPI=@EvrakTipi and NORMALIADE=@NormalIade";
                    SqlCommand commandDetay = new SqlCommand(queryDetay, connection);
                    commandDetay.Parameters.AddWithValue("@evrakSeri", evrakSeri);
                    // The same NULL rule as in GetEvrakMaster applies: a null evrakSira matches no
                    // rows and yields 404.
                    commandDetay.Parameters.AddWithValue("@evrakSira", (object?)evrakSira ?? DBNull.Value);
                    commandDetay.Parameters.AddWithValue("@MusteriKodu", musteriKodu);
                    commandDetay.Parameters.AddWithValue("@AlisSatisTipi", alisSatisTipi);
                    commandDetay.Parameters.AddWithValue("@EvrakTipi", evrakTipi);
                    commandDetay.Parameters.AddWithValue("@NormalIade", normalIade);

                    SqlDataReader reader = await commandDetay.ExecuteReaderAsync();

                    if (!reader.HasRows)
                    {
                        return NotFound("Belirtilen kritere uygun SiparisDetay kaydı bulunamadı.");
                    }

                    // Birden fazla kayıt olabilir, liste olarak dönelim.
                    List<SiparisDetayModel> siparisDetayListesi = new List<SiparisDetayModel>();

                    while (await reader.ReadAsync())
                    {
                        // Uses the same conversion rules as the header mapping: text through
                        // ToString, nullable values through as with an exact type match. Every
                        // listed column, including the RENK, campaign and second-unit columns,
                        // must exist in the combined result, or reading fails with 500.
                        var siparisDetay = new SiparisDetayModel
                        {
                            ID = Convert.ToInt32(reader["ID"]),
                            SatirTipi = reader["SATIRTIPI"].ToString(),
                            FisNo = reader["FISNO"].ToString(),
                            EvrakSeri = reader["EVRAKSERI"].ToString(),
                            EvrakSira = reader["EVRAKSIRA"] as long?,
                            StokKodu = reader["STOKKODU"].ToString(),
                            StokAdi = reader["STOKADI"].ToString(),
                            MusteriKodu = reader["MUSTERIKODU"].ToString(),
                            Tarih = reader["TARIH"] as DateTime?,
                            TeslimTarihi = reader["TESLIMTARIHI"] as DateTime?,
                            OdemeTarihi = reader["ODEMETARIHI"] as DateTime?,
                            Miktar = reader["MIKTAR"] as double?,
                            Fiyat = reader["FIYAT"] as double?,
                            BirimFiyat = reader["BIRIMFIYAT"] as double?,
                            BirimKodu = reader["BIRIMKODU"].ToString(),
                            Iskonto1 = reader["ISKONTO1"] as double?,
                            Iskonto2 = reader["ISKONTO2"] as double?,
                            Iskonto3 = reader["ISKONTO3"] as double?,
                            Iskonto4 = reader["ISKONTO4"] as double?,
                            Iskontom = reader["ISKONTOM"] as double?,
                            DepoKodu = reader["DEPOKODU"].ToString(),
                            HedefDepo = reader["HEDEFDEPO"].ToString(),
                            PlasiyerKodu = reader["PLASIYERKODU"].ToString(),
                            SiraNo = reader["SIRANO"] as int?,
                            Tipi = reader["TIPI"].ToString(),
                            GirisCikisTipi = reader["GIRISCIKISTIPI"].ToString(),
                            IadeFiyat = reader["IADEFIYAT"] as double?,
                            KdvOrani = reader["KDVORANI"] as double?,
                            KdvToplami = reader["KDVTOPLAMI"] as double?,
                            AraToplam = reader["ARATOPLAM"] as double?,
                            GenelToplam = reader["GENELTOPLAM"] as double?,
                            Aciklama = reader["ACIKLAMA"].ToString(),
                            IrsaliyeSeri = reader["IRSALIYESERI"].ToString(),
                            IrsaliyeNo = reader["IRSALIYENO"].ToString(),
                            IrsaliyeTarihi = reader["IRSALIYETARIHI"] as DateTime?,
                            DovizTipi = reader["DOVIZTIPI"].ToString(),
                            DovizKuru = reader["DOVIZKURU"] as double?,
                            DovizTutari = reader["DOVIZTUTARI"] as double?,
                            OzelKod = reader["OZELKOD"].ToString(),
                            MuhasebeKodu = reader["MUHASEBEKODU"].ToString(),
                            Iptal = reader["IPTAL"] as bool?,
                            Acik = reader["ACIK"] as bool?,
                            Aktarildi = reader["AKTARILDI"] as bool?,
                            Iskonto1Tutar = reader["ISKONTO1TUTAR"] as double?,
                            Iskonto2Tutar = reader["ISKONTO2TUTAR"] as double?,
                            Iskonto3Tutar = reader["ISKONTO3TUTAR"] as double?,
                            Iskonto4Tutar = reader["ISKONTO4TUTAR"] as double?,
                            IskontomTutar = reader["ISKONTOMTUTAR"] as double?,
                            IskontoToplami = reader["ISKONTOTOPLAMI"] as double?,
                            KayitZamani = reader["KAYITZAMANI"] as DateTime?,
                            GuncellemeZamani = reader["GUNCELLEMEZAMANI"] as DateTime?,
                            FaturalastiMi = reader["FATURALASTIMI"] as bool?,
                            MamulMu = reader["MAMULMU"] as bool?,
                            AnaStokKodu = reader["ANASTOKKODU"].ToString(),
                            UretimKontrol = reader["URETIMKONTROL"] as bool?,
                            AdsStokIptal = reader["ADSSTOKIPTAL"] as bool?,
                            KdvDahilMi = reader["KDVDAHILMI"] as bool?,
                            YazdirmaSayisi = reader["YAZDIRMASAYISI"] as int?,
                            EvrakTipi = reader["EVRAKTIPI"].ToString(),
                            NormalIade = reader["NORMALIADE"].ToString(),
                            Zaman = reader["ZAMAN"] as int?,
                            OdemeTipi = reader["ODEMETIPI"].ToString(),
                            SevkMusteriKodu = reader["SEVKMUSTERIKODU"].ToString(),
                            TeslimMiktar = reader["TESLIMMIKTAR"] as double?,
                            SubeKodu = reader["SUBEKODU"].ToString(),
                            KampanyaStokKodu = reader["KAMPANYASTOKKODU"].ToString(),
                            KampanyaMiktar = reader["KAMPANYAMIKTAR"] as double?,
                            KampanyaBirimKodu = reader["KAMPANYABIRIMKODU"].ToString(),
                            Kod2 = reader["KOD2"].ToString(),
                            DovizKodu = reader["DOVIZKODU"].ToString(),
                            DovizliFiyat = reader["DOVIZLIFIYAT"] as double?,
                            KosulKodu = reader["KOSULKODU"].ToString(),
                            RenkAdi1 = reader["RENKADI1"].ToString(),
                            RenkMiktar1 = reader["RENKMIKTAR1"] as double?,
                            RenkAdi2 = reader["RENKADI2"].ToString(),
                            RenkMiktar2 = reader["RENKMIKTAR2"] as double?,
                            RenkAdi3 = reader["RENKADI3"].ToString(),
                            RenkMiktar3 = reader["RENKMIKTAR3"] as double?,
                            RenkAdi4 = reader["RENKADI4"].ToString(),
                            RenkMiktar4 = reader["RENKMIKTAR4"] as double?,
                            RenkAdi5 = reader["RENKADI5"].ToString(),
                            RenkMiktar5 = reader["RENKMIKTAR5"] as double?,
                            RenkAdi6 = reader["RENKADI6"].ToString(),
                            RenkMiktar6 = reader["RENKMIKTAR6"] as double?,
                            RenkAdi7 = reader["RENKADI7"].ToString(),
                            RenkMiktar7 = reader["RENKMIKTAR7"] as double?,
                            RenkAdi8 = reader["RENKADI8"].ToString(),
                            RenkMiktar8 = reader["RENKMIKTAR8"] as double?,
                            RenkAdi9 = reader["RENKADI9"].ToString(),
                            RenkMiktar9 = reader["RENKMIKTAR9"] as double?,
                            RenkAdi10 = reader["RENKADI10"].ToString(),
                            RenkMiktar10 = reader["RENKMIKTAR10"] as double?,
                            StokVade = reader["STOKVADE"] as int?,
                            KampanyaKodu = reader["KAMPANYAKODU"].ToString(),
                            IskontoKodu = reader["ISKONTOKODU"].ToString(),
                            OkumaMiktari = reader["OKUMAMIKTARI"] as double?,
                            KasaMiktari = reader["KASAMIKTARI"] as double?,
                            BireBir = reader["BIREBIR"] as int?,
                            Miktar2 = reader["MIKTAR2"] as double?,
                            BirimKodu2 = reader["BIRIMKODU2"].ToString(),
                            BirimMiktar2 = reader["BIRIMMIKTAR2"] as double?,
                            TakipNo = reader["TAKIPNO"].ToString(),
                            XzRaporu = reader["XZRAPORU"].ToString(),
                            KayitEden = reader["KAYITEDEN"].ToString(),
                            Guncelleyen = reader["GUNCELLEYEN"].ToString(),
                            OTV = reader["OTV"] as double?,
                            OTVToplami = reader["OTVTOPLAMI"] as double?,
                            DetayGuid = reader["DETAYGUID"].ToString(),
                            MasterGuid = reader["MASTERGUID"].ToString(),
                            AdresKodu = reader["ADRESKODU"].ToString(),
                            RezervMiktar = reader["REZERVEMIKTAR"] as double?,
                            DegisimMiktar = reader["DEGISIMMIKTAR"] as double?

                        };

                        siparisDetayListesi.Add(siparisDetay);
                    }


                    // Returns an array with one object per matching row, in the order SQL Server
                    // delivers them, since the query has no ORDER BY.
                    return Ok(siparisDetayListesi);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Sunucu hatası: " + ex.Message);
            }


        }


        /// <summary>
        /// Uses the same filters and mapping as GetEvrakDetay but reads SIPARISDETAY instead of
        /// SIPARISDETAY2, listing the lines stored in that table under the same document key.
        /// </summary>
        [HttpGet("GetEvrakDetayOnayli")]
        public async Task<IActionResult> GetEvrakDetayOnayli(
string kullaniciAdi,
string lisansNumarasi,
string sirketAdi,
string evrakSeri,
long? evrakSira,
string musteriKodu,
string alisSatisTipi,
string evrakTipi,
string normalIade)
        {

            try
            {
                bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
                if (!isAuthenticated)
                {
                    return Unauthorized("Kullanıcı doğrulaması başarısız.");
                }


                string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG"))
                                   { InitialCatalog = sirketAdi }.ConnectionString;

                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    await connection.OpenAsync();

                    // The table name is the only difference from GetEvrakDetay's query.
                    // SIPARISDETAY must supply every column the mapping reads, including
                    // MASTERGUID, DETAYGUID and all RENK columns.
                    string queryDetay = @"SELECT *,S.STOKADI FROM SIPARISDETAY D ,STOK S
             WHERE D.STOKKODU=S.STOKKODU AND EVRAKSERI = @evrakSeri 
             AND EVRAKSIRA = @evrakSira  and MUSTERIKODU=@MusteriKodu and TIPI=@AlisSatisTipi  AND EVRAKTIPI=@EvrakTipi and NORMALIADE=@NormalIade";
                    SqlCommand commandDetay = new SqlCommand(queryDetay, connection);
                    commandDetay.Parameters.AddWithValue("@evrakSeri", evrakSeri);
                    commandDetay.Parameters.AddWithValue("@evrakSira", (object?)evrakSira ?? DBNull.Value);
                    commandDetay.Parameters.AddWithValue("@MusteriKodu", musteriKodu);
                    commandDetay.Parameters.AddWithValue("@AlisSatisTipi", alisSatisTipi);
                    commandDetay.Parameters.AddWithValue("@EvrakTipi", evrakTipi);
                    commandDetay.Parameters.AddWithValue("@NormalIade", normalIade);

                    SqlDataReader reader = await commandDetay.ExecuteReaderAsync();

                    if (!reader.HasRows)
                    {
                        // 404 when SIPARISDETAY has no line for this key, even if SIPARISDETAY2
                        // has lines for it.
                        return NotFound("Belirtilen kritere uygun SiparisDetay kaydı bulunamadı.");
                    }

                    // Birden fazla kayıt olabilir, liste olarak dönelim.
                    List<SiparisDetayModel> siparisDetayListesi = new List<SiparisDetayModel>();

                    while (await reader.ReadAsync())
                    {
                        var siparisDetay = new SiparisDetayModel
                        {
                            ID = Convert.ToInt32(reader["ID"]),
                            SatirTipi = reader["SATIRTIPI"].ToString(),
                            FisNo = reader["FISNO"].ToString(),
                            EvrakSeri = reader["EVRAKSERI"].ToString(),
                            EvrakSira = reader["EVRAKSIRA"] as long?,
                            StokKodu = reader["STOKKODU"].ToString(),
                            StokAdi = reader["STOKADI"].ToString(),
                            MusteriKodu = reader["MUSTERIKODU"].ToString(),
                            Tarih = reader["TARIH"] as DateTime?,
                            TeslimTarihi = reader["TESLIMTARIHI"] as DateTime?,
                            OdemeTarihi = reader["ODEMETARIHI"] as DateTime?,
                            Miktar = reader["MIKTAR"] as double?,
                            Fiyat = reader["FIYAT"] as double?,
                            BirimFiyat = reader["BIRIMFIYAT"] as double?,
                            BirimKodu = reader["BIRIMKODU"].ToString(),
                            Iskonto1 = reader["ISKONTO1"] as double?,
                            Iskonto2 = reader["ISKONTO2"] as double?,
                            Iskonto3 = reader["ISKONTO3"] as double?,
                            Iskonto4 = reader["ISKONTO4"] as double?,
                            Iskontom = reader["ISKONTOM"] as double?,
                            DepoKodu = reader["DEPOKODU"].ToString(),
                            HedefDepo = reader["HEDEFDEPO"].ToString(),
                            PlasiyerKodu = reader["PLASIYERKODU"].ToString(),
                            SiraNo = reader["SIRANO"] as int?,
                            Tipi = reader["TIPI"].ToString(),
                            GirisCikisTipi = reader["GIRISCIKISTIPI"].ToString(),
                            IadeFiyat = reader["IADEFIYAT"] as double?,
                            KdvOrani = reader["KDVORANI"] as double?,
                            KdvToplami = reader["KDVTOPLAMI"] as double?,
                            AraToplam = reader["ARATOPLAM"] as double?,
                            GenelToplam = reader["GENELTOPLAM"] as double?,
                            Aciklama = reader["ACIKLAMA"].ToString(),
                            IrsaliyeSeri = reader["IRSALIYESERI"].ToString(),
                            IrsaliyeNo = reader["IRSALIYENO"].ToString(),
                            IrsaliyeTarihi = reader["IRSALIYETARIHI"] as DateTime?,
                            DovizTipi = reader["DOVIZTIPI"].ToString(),
                            DovizKuru = reader["DOVIZKURU"] as double?,
                            DovizTutari = reader["DOVIZTUTARI"] as double?,
                            OzelKod = reader["OZELKOD"].ToString(),
                            MuhasebeKodu = reader["MUHASEBEKODU"].ToString(),
                            Iptal = reader["IPTAL"] as bool?,
                            Acik = reader["ACIK"] as bool?,
                            Aktarildi = reader["AKTARILDI"] as bool?,
                            Iskonto1Tutar = reader["ISKONTO1TUTAR"] as double?,
                            Iskonto2Tutar = reader["ISKONTO2TUTAR"] as double?,
                            Iskonto3Tutar = reader["ISKONTO3TUTAR"] as double?,
                            Iskonto4Tutar = reader["ISKONTO4TUTAR"] as double?,
                            IskontomTutar = reader["ISKONTOMTUTAR"] as double?,
                            IskontoToplami = reader["ISKONTOTOPLAMI"] as double?,
                            KayitZamani = reader["KAYITZAMANI"] as DateTime?,
                            GuncellemeZamani = reader["GUNCELLEMEZAMANI"] as DateTime?,
                            FaturalastiMi = reader["FATURALASTIMI"] as bool?,
                            MamulMu = reader["MAMULMU"] as bool?,
                            AnaStokKodu = reader["ANASTOKKODU"].ToString(),
                            UretimKontrol = reader["URETIMKONTROL"] as bool?,
                            AdsStokIptal = reader["ADSSTOKIPTAL"] as bool?,
                            KdvDahilMi = reader["KDVDAHILMI"] as bool?,
                            YazdirmaSayisi = reader["YAZDIRMASAYISI"] as int?,
                            EvrakTipi = reader["EVRAKTIPI"].ToString(),
                            NormalIade = reader["NORMALIADE"].ToString(),
                            Zaman = reader["ZAMAN"] as int?,
                            OdemeTipi = reader["ODEMETIPI"].ToString(),
                            SevkMusteriKodu = reader["SEVKMUSTERIKODU"].ToString(),
                            TeslimMiktar = reader["TESLIMMIKTAR"] as double?,
                            SubeKodu = reader["SUBEKODU"].ToString(),
                            KampanyaStokKodu = reader["KAMPANYASTOKKODU"].ToString(),
                            KampanyaMiktar = reader["KAMPANYAMIKTAR"] as double?,
                            KampanyaBirimKodu = reader["KAMPANYABIRIMKODU"].ToString(),
                            Kod2 = reader["KOD2"].ToString(),
                            DovizKodu = reader["DOVIZKODU"].ToString(),
                            DovizliFiyat = reader["DOVIZLIFIYAT"] as double?,
                            KosulKodu = reader["KOSULKODU"].ToString(),
                            RenkAdi1 = reader["RENKADI1"].ToString(),
                            RenkMiktar1 = reader["RENKMIKTAR1"] as double?,
                            RenkAdi2 = reader["RENKADI2"].ToString(),
                            RenkMiktar2 = reader["RENKMIKTAR2"] as double?,
                            RenkAdi3 = reader["RENKADI3"].ToString(),
                            RenkMiktar3 = reader["RENKMIKTAR3"] as double?,
                            RenkAdi4 = reader["RENKADI4"].ToString(),
                            RenkMiktar4 = reader["RENKMIKTAR4"] as double?,
                            RenkAdi5 = reader["RENKADI5"].ToString(),
                            RenkMiktar5 = reader["RENKMIKTAR5"] as double?,
                            RenkAdi6 = reader["RENKADI6"].ToString(),
                            RenkMiktar6 = reader["RENKMIKTAR6"] as double?,
                            RenkAdi7 = reader["RENKADI7"].ToString(),
                            RenkMiktar7 = reader["RENKMIKTAR7"] as double?,
                            RenkAdi8 = reader["RENKADI8"].ToString(),
                            RenkMiktar8 = reader["RENKMIKTAR8"] as double?,
                            RenkAdi9 = reader["RENKADI9"].ToString(),
                            RenkMiktar9 = reader["RENKMIKTAR9"] as double?,
                            RenkAdi10 = reader["RENKADI10"].ToString(),
                            RenkMiktar10 = reader["RENKMIKTAR10"] as double?,
                            StokVade = reader["STOKVADE"] as int?,
                            KampanyaKodu = reader["KAMPANYAKODU"].ToString(),
                            IskontoKodu = reader["ISKONTOKODU"].ToString(),
                            OkumaMiktari = reader["OKUMAMIKTARI"] as double?,
                            KasaMiktari = reader["KASAMIKTARI"] as double?,
                            BireBir = reader["BIREBIR"] as int?,
                            Miktar2 = reader["MIKTAR2"] as double?,
                            BirimKodu2 = reader["BIRIMKODU2"].ToString(),
                            BirimMiktar2 = reader["BIRIMMIKTAR2"] as double?,
                            TakipNo = reader["TAKIPNO"].ToString(),
                            XzRaporu = reader["XZRAPORU"].ToString(),
                            KayitEden = reader["KAYITEDEN"].ToString(),
                            Guncelleyen = reader["GUNCELLEYEN"].ToString(),
                            OTV = reader["OTV"] as double?,
                            OTVToplami = reader["OTVTOPLAMI"] as double?,
                            DetayGuid = reader["DETAYGUID"].ToString(),
                            MasterGuid = reader["MASTERGUID"].ToString(),
                            AdresKodu = reader["ADRESKODU"].ToString(),
                            RezervMiktar = reader["REZERVEMIKTAR"] as double?,
                            DegisimMiktar = reader["DEGISIMMIKTAR"] as double?

                        };

                        siparisDetayListesi.Add(siparisDetay);
                    }


                    return Ok(siparisDetayListesi);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Sunucu hatası: " + ex.Message);
            }


        }

        /// <summary>
        /// Identical in query, filters and mapping to GetEvrakDetayOnayli, reading lines from
        /// SIPARISDETAY joined with STOK. Only the route differs.
        /// </summary>
        [HttpGet("GetEvrakDetaySiparisSevk")]
        public async Task<IActionResult> GetEvrakDetaySiparisSevk(
string kullaniciAdi,
string lisansNumarasi,
string sirketAdi,
string evrakSeri,
long? evrakSira,
string musteriKodu,
string alisSatisTipi,
string evrakTipi,
string normalIade)
        {



            try
            {
                bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
                if (!isAuthenticated)
                {
                    return Unauthorized("Kullanıcı doğrulaması başarısız.");
                }


                string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG"))
                                   { InitialCatalog = sirketAdi }.ConnectionString;

                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    await connection.OpenAsync();

                    string queryDetay = @"SELECT *,S.STOKADI FROM SIPARISDETAY D ,STOK S
             WHERE D.STOKKODU=S.STOKKODU AND EVRAKSERI = @evrakSeri 
             AND EVRAKSIRA = @evrakSira  and MUSTERIKODU=@MusteriKodu and TIPI=@AlisSatisTipi  AND EVRAKTIPI=@EvrakTipi and NORMALIADE=@NormalIade";
                    SqlCommand commandDetay = new SqlCommand(queryDetay, connection);
                    commandDetay.Parameters.AddWithValue("@evrakSeri", evrakSeri);
                    // A null evrakSira again becomes DBNull, matches nothing and leads to the 404
                    // below.
                    commandDetay.Parameters.AddWithValue("@evrakSira", (object?)evrakSira ?? DBNull.Value);
                    commandDetay.Parameters.AddWithValue("@MusteriKodu", musteriKodu);
                    commandDetay.Parameters.AddWithValue("@AlisSatisTipi", alisSatisTipi);
                    commandDetay.Parameters.AddWithValue("@EvrakTipi", evrakTipi);
                    commandDetay.Parameters.AddWithValue("@NormalIade", normalIade);

                    SqlDataReader reader = await commandDetay.ExecuteReaderAsync();

                    if (!reader.HasRows)
                    {
                        return NotFound("Belirtilen kritere uygun SiparisDetay kaydı bulunamadı.");
                    }

                    // Birden fazla kayıt olabilir, liste olarak dönelim.
                    List<SiparisDetayModel> siparisDetayListesi = new List<SiparisDetayModel>();

                    while (await reader.ReadAsync())
                    {
                        var siparisDetay = new SiparisDetayModel
                        {
                            ID = Convert.ToInt32(reader["ID"]),
                            SatirTipi = reader["SATIRTIPI"].ToString(),
                            FisNo = reader["FISNO"].ToString(),
                            EvrakSeri = reader["EVRAKSERI"].ToString(),
                            EvrakSira = reader["EVRAKSIRA"] as long?,
                            StokKodu = reader["STOKKODU"].ToString(),
                            StokAdi = reader["STOKADI"].ToString(),
                            MusteriKodu = reader["MUSTERIKODU"].ToString(),
                            Tarih = reader["TARIH"] as DateTime?,
                            TeslimTarihi = reader["TESLIMTARIHI"] as DateTime?,
                            OdemeTarihi = reader["ODEMETARIHI"] as DateTime?,
                            Miktar = reader["MIKTAR"] as double?,
                            Fiyat = reader["FIYAT"] as double?,
                            BirimFiyat = reader["BIRIMFIYAT"] as double?,
                            BirimKodu = reader["BIRIMKODU"].ToString(),
                            Iskonto1 = reader["ISKONTO1"] as double?,
                            Iskonto2 = reader["ISKONTO2"] as double?,
                            Iskonto3 = reader["ISKONTO3"] as double?,
                            Iskonto4 = reader["ISKONTO4"] as double?,
                            Iskontom = reader["ISKONTOM"] as double?,
                            DepoKodu = reader["DEPOKODU"].ToString(),
                            HedefDepo = reader["HEDEFDEPO"].ToString(),
                            PlasiyerKodu = reader["PLASIYERKODU"].ToString(),
                            SiraNo = reader["SIRANO"] as int?,
                            Tipi = reader["TIPI"].ToString(),
                            GirisCikisTipi = reader["GIRISCIKISTIPI"].ToString(),
                            IadeFiyat = reader["IADEFIYAT"] as double?,
                            KdvOrani = reader["KDVORANI"] as double?,
                            KdvToplami = reader["KDVTOPLAMI"] as double?,
                            AraToplam = reader["ARATOPLAM"] as double?,
                            GenelToplam = reader["GENELTOPLAM"] as double?,
                            Aciklama = reader["ACIKLAMA"].ToString(),
                            IrsaliyeSeri = reader["IRSALIYESERI"].ToString(),
                            IrsaliyeNo = reader["IRSALIYENO"].ToString(),
                            IrsaliyeTarihi = reader["IRSALIYETARIHI"] as DateTime?,
                            DovizTipi = reader["DOVIZTIPI"].ToString(),
                            DovizKuru = reader["DOVIZKURU"] as double?,
                            DovizTutari = reader["DOVIZTUTARI"] as double?,
                            OzelKod = reader["OZELKOD"].ToString(),
                            MuhasebeKodu = reader["MUHASEBEKODU"].ToString(),
                            Iptal = reader["IPTAL"] as bool?,
                            Acik = reader["ACIK"] as bool?,
                            Aktarildi = reader["AKTARILDI"] as bool?,
                            Iskonto1Tutar = reader["ISKONTO1TUTAR"] as double?,
                            Iskonto2Tutar = reader["ISKONTO2TUTAR"] as double?,
                            Iskonto3Tutar = reader["ISKONTO3TUTAR"] as double?,
                            Iskonto4Tutar = reader["ISKONTO4TUTAR"] as double?,
                            IskontomTutar = reader["ISKONTOMTUTAR"] as double?,
                            IskontoToplami = reader["ISKONTOTOPLAMI"] as double?,
                            KayitZamani = reader["KAYITZAMANI"] as DateTime?,
                            GuncellemeZamani = reader["GUNCELLEMEZAMANI"] as DateTime?,
                            FaturalastiMi = reader["FATURALASTIMI"] as bool?,
                            MamulMu = reader["MAMULMU"] as bool?,
                            AnaStokKodu = reader["ANASTOKKODU"].ToString(),
                            UretimKontrol = reader["URETIMKONTROL"] as bool?,
                            AdsStokIptal = reader["ADSSTOKIPTAL"] as bool?,
                            KdvDahilMi = reader["KDVDAHILMI"] as bool?,
                            YazdirmaSayisi = reader["YAZDIRMASAYISI"] as int?,
                            EvrakTipi = reader["EVRAKTIPI"].ToString(),
                            NormalIade = reader["NORMALIADE"].ToString(),
                            Zaman = reader["ZAMAN"] as int?,
                            OdemeTipi = reader["ODEMETIPI"].ToString(),
                            SevkMusteriKodu = reader["SEVKMUSTERIKODU"].ToString(),
                            TeslimMiktar = reader["TESLIMMIKTAR"] as double?,
                            SubeKodu = reader["SUBEKODU"].ToString(),
                            KampanyaStokKodu = reader["KAMPANYASTOKKODU"].ToString(),
                            KampanyaMiktar = reader["KAMPANYAMIKTAR"] as double?,
                            KampanyaBirimKodu = reader["KAMPANYABIRIMKODU"].ToString(),
                            Kod2 = reader["KOD2"].ToString(),
                            DovizKodu = reader["DOVIZKODU"].ToString(),
                            DovizliFiyat = reader["DOVIZLIFIYAT"] as double?,
                            KosulKodu = reader["KOSULKODU"].ToString(),
                            RenkAdi1 = reader["RENKADI1"].ToString(),
                            RenkMiktar1 = reader["RENKMIKTAR1"] as double?,
                            RenkAdi2 = reader["RENKADI2"].ToString(),
                            RenkMiktar2 = reader["RENKMIKTAR2"] as double?,
                            RenkAdi3 = reader["RENKADI3"].ToString(),
                            RenkMiktar3 = reader["RENKMIKTAR3"] as double?,
                            RenkAdi4 = reader["RENKADI4"].ToString(),
                            RenkMiktar4 = reader["RENKMIKTAR4"] as double?,
                            RenkAdi5 = reader["RENKADI5"].ToString(),
                            RenkMiktar5 = reader["RENKMIKTAR5"] as double?,
                            RenkAdi6 = reader["RENKADI6"].ToString(),
                            RenkMiktar6 = reader["RENKMIKTAR6"] as double?,
                            RenkAdi7 = reader["RENKADI7"].ToString(),
                            RenkMiktar7 = reader["RENKMIKTAR7"] as double?,
                            RenkAdi8 = reader["RENKADI8"].ToString(),
                            RenkMiktar8 = reader["RENKMIKTAR8"] as double?,
                            RenkAdi9 = reader["RENKADI9"].ToString(),
                            RenkMiktar9 = reader["RENKMIKTAR9"] as double?,
                            RenkAdi10 = reader["RENKADI10"].ToString(),
                            RenkMiktar10 = reader["RENKMIKTAR10"] as double?,
                            StokVade = reader["STOKVADE"] as int?,
                            KampanyaKodu = reader["KAMPANYAKODU"].ToString(),
                            IskontoKodu = reader["ISKONTOKODU"].ToString(),
                            OkumaMiktari = reader["OKUMAMIKTARI"] as double?,
                            KasaMiktari = reader["KASAMIKTARI"] as double?,
                            BireBir = reader["BIREBIR"] as int?,
                            Miktar2 = reader["MIKTAR2"] as double?,
                            BirimKodu2 = reader["BIRIMKODU2"].ToString(),
                            BirimMiktar2 = reader["BIRIMMIKTAR2"] as double?,
                            TakipNo = reader["TAKIPNO"].ToString(),
                            XzRaporu = reader["XZRAPORU"].ToString(),
                            KayitEden = reader["KAYITEDEN"].ToString(),
                            Guncelleyen = reader["GUNCELLEYEN"].ToString(),
                            OTV = reader["OTV"] as double?,
                            OTVToplami = reader["OTVTOPLAMI"] as double?,
                            DetayGuid = reader["DETAYGUID"].ToString(),
                            MasterGuid = reader["MASTERGUID"].ToString(),
                            AdresKodu = reader["ADRESKODU"].ToString(),
                            RezervMiktar = reader["REZERVEMIKTAR"] as double?,
                            DegisimMiktar = reader["DEGISIMMIKTAR"] as double?

                        };

                        siparisDetayListesi.Add(siparisDetay);
                    }


                    return Ok(siparisDetayListesi);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Sunucu hatası: " + ex.Message);
            }


        }


        /// <summary>
        /// Deletes one line by ID and keeps the header consistent within one scope. It reads the
        /// line's key, deletes the line, recomputes the header from the remaining lines, and then
        /// deletes the header if no lines are left.
        /// </summary>
        [HttpDelete("DeleteEvrakDetay")]
        public async Task<IActionResult> DeleteEvrakDetay(
    int id,
    string kullaniciAdi,
    string lisansNumarasi,
    string sirketAdi)
        {

            try
            {

                bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
                if (!isAuthenticated)
                {
                    return Unauthorized("Kullanıcı doğrulaması başarısız.");
                }


                string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG"))
                                   { InitialCatalog = sirketAdi }.ConnectionString;
                // The line is read first because its series, number, customer and type fields are
                // still needed after the row is gone.
                string getSiparisDetayQuery = "SELECT * FROM SIPARISDETAY2 WHERE ID = @ID";
                SiparisDetayModel siparisDetay = null;
                // The scope from Baslat is created before the connection, and the connection is
                // disposed first when the block ends.
                using (var islem = VeritabaniIslemi.Baslat())
                using (var connection = new SqlConnection(connectionString))
                {
                    await connection.OpenAsync();

                    using (var getDetayCmd = new SqlCommand(getSiparisDetayQuery, connection))
                    {
                        getDetayCmd.Parameters.AddWithValue("@ID", id);
                        using (var reader = await getDetayCmd.ExecuteReaderAsync())
                        {
                            // The header key needs EvrakSeri, EvrakSira, MusteriKodu, Tipi and
                            // EvrakTipi. Read is synchronous here, unlike the async reads
                            // elsewhere. If no row has this ID, siparisDetay stays null.
                            if (reader.Read())
                            {
                                // Kayıt bulundu, değerleri al
                                siparisDetay = new SiparisDetayModel
                                {
                                    EvrakSeri = reader["EVRAKSERI"].ToString(),
                                    EvrakSira = reader["EVRAKSIRA"] as long?,
                                    AraToplam = reader["ARATOPLAM"] as double?,
                                    KdvToplami = reader["KDVTOPLAMI"] as double?,
                                    GenelToplam = reader["GENELTOPLAM"] as double?,
                                    MusteriKodu = reader["MUSTERIKODU"].ToString(),
                                    Tipi = reader["TIPI"].ToString(),
                                    EvrakTipi = reader["EVRAKTIPI"].ToString()
                                };
                            }
                        }
                    }
                    // Returning here leaves the scope without Complete, and nothing has been
                    // written yet.
                    if (siparisDetay == null)
                    {
                        return NotFound("Silinecek kayıt bulunamadı.");
                    }


                    string deleteSql = "DELETE FROM SIPARISDETAY2 WHERE ID = @ID";
                    using (var deleteCmd = new SqlCommand(deleteSql, connection))
                    {
                        deleteCmd.Parameters.AddWithValue("@ID", id);
                        await deleteCmd.ExecuteNonQueryAsync();
                    }

                    // The recomputation runs before the count, so when lines remain, the header
                    // totals and KALEMADEDI already reflect the deletion.
                    await UpdateEvrakMasterByEvrakDetayaGoreAsync(connection, siparisDetay);
                    // This count ignores MUSTERIKODU and NORMALIADE. The header is deleted only
                    // when no line with the same series, number, TIPI and EVRAKTIPI remains.
                    string countSql = @"SELECT COUNT(*) FROM SIPARISDETAY2 WHERE EVRAKSERI = @EvrakSeri AND EVRAKSIRA = @EvrakSira AND TIPI=@AlisSatisTipi and EVRAKTIPI=@EvrakTipi";
                    int remainingLines = 0;
                    using (var countCmd = new SqlCommand(countSql, connection))
                    {
                        countCmd.Parameters.AddWithValue("@EvrakSeri", siparisDetay.EvrakSeri);
                        countCmd.Parameters.AddWithValue("@EvrakSira", siparisDetay.EvrakSira);
                        countCmd.Parameters.AddWithValue("@AlisSatisTipi", siparisDetay.Tipi);
                        countCmd.Parameters.AddWithValue("@EvrakTipi", siparisDetay.EvrakTipi);

                        // COUNT(*) arrives as an int, which matches the direct cast.
                        remainingLines = (int)await countCmd.ExecuteScalarAsync();
                    }

                    if (remainingLines == 0)
                    {
                        // The header delete uses the same four-field key as the count above.
                        string deleteMasterQuery = @"DELETE FROM SIPARISMASTER2 WHERE EVRAKSERI = @EvrakSeri AND EVRAKSIRA = @EvrakSira  AND TIPI=@AlisSatisTipi and EVRAKTIPI=@EvrakTipi";

                        using (SqlCommand cmdDeleteMaster = new SqlCommand(deleteMasterQuery, connection))
                        {
                            cmdDeleteMaster.Parameters.AddWithValue("@EvrakSeri", siparisDetay.EvrakSeri);
                            cmdDeleteMaster.Parameters.AddWithValue("@EvrakSira", siparisDetay.EvrakSira);
                            cmdDeleteMaster.Parameters.AddWithValue("@AlisSatisTipi", siparisDetay.Tipi);
                            cmdDeleteMaster.Parameters.AddWithValue("@EvrakTipi", siparisDetay.EvrakTipi);

                            await cmdDeleteMaster.ExecuteNonQueryAsync();
                        }
                    }
                    islem.Complete();
                }
                // Success is reported after both using blocks have been disposed, once Complete
                // has been called.
                return Ok("Siparis Detay ve Master güncellemeleri başarıyla tamamlandı.");

            }
            catch (Exception ex)
            {
                return StatusCode(500, "Sunucu hatası: " + ex.Message);
            }


        }

        /// <summary>
        /// Removes a whole document inside one scope: its lines, then its header, then its
        /// SIPARISACIKLAMALARI notes. The line and header deletes match on series, number, TIPI,
        /// EVRAKTIPI and NORMALIADE. The notes delete matches only series, number and TIPI.
        /// Deleting nothing is not an error, so the answer is 200 either way.
        /// </summary>
        [HttpDelete("DeleteEvrak")]
        public async Task<IActionResult> DeleteEvrak(
            string kullaniciAdi,
            string lisansNumarasi,
            string sirketAdi,
            string evrakSeri,
            long evrakSira,
            string alisSatisTipi,
            string evrakTipi,
            string normalIade)
        {

            try
            {
                bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
                if (!isAuthenticated)
                {
                    return Unauthorized("Kullanıcı doğrulaması başarısız.");
                }


                string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG"))
                                   { InitialCatalog = sirketAdi }.ConnectionString;
                // All three statements share the same parameter names, so each command below adds
                // only the parameters its statement uses.
                string deleteSiparisDetayQuery = @"DELETE FROM SIPARISDETAY2 WHERE EVRAKSERI = @EvrakSeri AND EVRAKSIRA = @EvrakSira AND TIPI = @AlisSatisTipi AND EVRAKTIPI = @EvrakTipi AND NORMALIADE = @NormalIade";
                string deleteSiparisMasterQuery = @"DELETE FROM SIPARISMASTER2 WHERE EVRAKSERI = @EvrakSeri AND EVRAKSIRA = @EvrakSira AND TIPI = @AlisSatisTipi AND EVRAKTIPI = @EvrakTipi AND NORMALIADE = @NormalIade";
                string deleteSiparisAciklamaQuery = @"DELETE FROM SIPARISACIKLAMALARI WHERE EVRAKSERI = @EvrakSeri AND EVRAKSIRA = @EvrakSira AND TIPI = @AlisSatisTipi";

                using (var islem = VeritabaniIslemi.Baslat())
                using (var connection = new SqlConnection(connectionString))
                {
                    await connection.OpenAsync();

                    // Detay tablosundan sil
                    using (var deleteCmd = new SqlCommand(deleteSiparisDetayQuery, connection))
                    {
                        deleteCmd.Parameters.AddWithValue("@EvrakSeri", evrakSeri);
                        deleteCmd.Parameters.AddWithValue("@EvrakSira", evrakSira);
                        deleteCmd.Parameters.AddWithValue("@AlisSatisTipi", alisSatisTipi);
                        deleteCmd.Parameters.AddWithValue("@EvrakTipi", evrakTipi);
                        deleteCmd.Parameters.AddWithValue("@NormalIade", normalIade);

                        await deleteCmd.ExecuteNonQueryAsync();
                    }

                    // Master tablosundan sil
                    using (var deleteCmd = new SqlCommand(deleteSiparisMasterQuery, connection))
                    {
                        deleteCmd.Parameters.AddWithValue("@EvrakSeri", evrakSeri);
                        deleteCmd.Parameters.AddWithValue("@EvrakSira", evrakSira);
                        deleteCmd.Parameters.AddWithValue("@AlisSatisTipi", alisSatisTipi);
                        deleteCmd.Parameters.AddWithValue("@EvrakTipi", evrakTipi);
                        deleteCmd.Parameters.AddWithValue("@NormalIade", normalIade);

                        await deleteCmd.ExecuteNonQueryAsync();
                    }

                    // Açıklama tablosundan sil
                    using (var deleteCmd = new SqlCommand(deleteSiparisAciklamaQuery, connection))
                    {
                        deleteCmd.Parameters.AddWithValue("@EvrakSeri", evrakSeri);
                        deleteCmd.Parameters.AddWithValue("@EvrakSira", evrakSira);
                        deleteCmd.Parameters.AddWithValue("@AlisSatisTipi", alisSatisTipi);

                        await deleteCmd.ExecuteNonQueryAsync();
                    }
                    // Complete follows the third delete, so all three deletes run before the scope
                    // is marked done.
                    islem.Complete();
                }
                return Ok("Siparis başarıyla silindi.");
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Sunucu hatası: " + ex.Message);
            }

        }



        /// <summary>
        /// A caller counts as authenticated when PLASIYERLER in the chosen company database has an
        /// active row (AKTIF = 1) with this salesperson code and license number. Any positive count
        /// is accepted. Each call opens its own connection, separate from the one the calling
        /// action uses afterwards.
        /// </summary>
        private async Task<bool> AuthenticateUser(string kullaniciAdi, string lisansNumarasi, string sirketAdi)
        {
            string query = "SELECT COUNT(*) FROM PLASIYERLER WHERE PLASIYERKODU = @KullaniciAdi AND LISANSNUMARASI = @LisansNumarasi AND AKTIF = 1";


            string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG"))
                                   { InitialCatalog = sirketAdi }.ConnectionString;

            using (var conn = new SqlConnection(connectionString))
            using (var cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);
                cmd.Parameters.AddWithValue("@LisansNumarasi", lisansNumarasi);
                await conn.OpenAsync();
                // COUNT(*) is an int in SQL Server, so the direct cast matches. A user who does
                // not exist yields 0 and therefore false.
                int userExists = (int)await cmd.ExecuteScalarAsync();
                return userExists > 0;
            }
        }



        /// <summary>
        /// Turns each row into a dictionary keyed by column name and keeps row order. An empty
        /// table yields an empty list, and NULL cells are stored as DBNull.Value rather than null.
        /// </summary>
        private List<Dictionary<string, object>> DataTableToList(DataTable table)
        {
            var list = new List<Dictionary<string, object>>();

            foreach (DataRow row in table.Rows)
            {
                var dict = new Dictionary<string, object>();
                foreach (DataColumn col in table.Columns)
                {
                    // Indexer assignment would overwrite a repeated key, but DataTable already
                    // requires its column names to be unique.
                    dict[col.ColumnName] = row[col];
                }
                list.Add(dict);
            }

            return list;
        }
        
    }
}
