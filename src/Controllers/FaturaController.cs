/*
 * Exposes HTTP endpoints under api/Fatura that look up invoice series and sequence numbers, check
 * whether a document already exists, and save one invoice line at a time into a company-specific
 * SQL Server database. Every endpoint first calls AuthenticateUser with the user name, licence
 * number and company name, and only then gets the company's connection string from
 * GetSirketConnectionString. The read endpoints each run one parameterised query, load the rows
 * into a DataTable and return them through DataTableToList, with the result column named SONUC.
 * The two save endpoints work on one connection inside a VeritabaniIslemi scope. They decide
 * whether the document is new, write a detail row, insert master rows only for a new document,
 * then run the master and UpdateCariHareket updates, and call Complete only after every step has
 * succeeded. The SiparisSevk variant also updates the linked order details and, for a new
 * document, calls InsertEvrakBaglama.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using DorraTor.Models;
using DorraTor.Helpers;

namespace DorraTor.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public partial class FaturaController : ControllerBase
    {
        /// <summary>
        /// Configuration supplied through dependency injection; the methods below reach the
        /// database through GetSirketConnectionString and do not read this field themselves.
        /// </summary>
        private readonly IConfiguration _configuration;

        public FaturaController(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Returns the invoice series to use for the user. If EvrakSeriKaydiVarmi finds an earlier
        /// FATURA row with this user as PLASIYERKODU, the series of the newest such row (highest
        /// ID) is returned; otherwise a default series is built from 'FT' plus the user name.
        /// </summary>
        [HttpGet]
        [Route("GetSonEvrakSeri")]
        public async Task<IActionResult> GetSonEvrakSeri(string kullaniciAdi, string lisansNumarasi, string sirketAdi)
        {
            // Any exception, including a failed connection or query, becomes a 500 response
            // carrying the exception message.
            try
            {
                // Kullanıcı ve lisans doğrulaması
                bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
                // The check runs before GetSirketConnectionString is called or any query runs
                // here, so a failed check reaches none of the company queries below.
                if (!isAuthenticated)
                {
                    return Unauthorized("Kullanıcı doğrulaması başarısız.");
                }
                DataTable tableSeri = new DataTable();
                string connectionString = GetSirketConnectionString(sirketAdi);
                // Opens its own connection and runs the same newest-series query as the else
                // branch, so deciding and then reading the series takes two separate round trips.
                bool evrakVarmi = await EvrakSeriKaydiVarmi(kullaniciAdi, lisansNumarasi, sirketAdi);
                string querySeri;
                if (!evrakVarmi)
                {
                    // There is no FROM clause, so the server returns a single row computed from
                    // the parameter; for user ALI the result is FTALI.
                    querySeri = @"SELECT 'FT' + @KullaniciAdi AS SONUC";

                    using (SqlConnection conn = new SqlConnection(connectionString))
                    {
                        await conn.OpenAsync();
                        using (SqlCommand cmdSeri = new SqlCommand(querySeri, conn))
                        {
                            // A null user name is sent as an empty string, so the result is just
                            // FT.
                            cmdSeri.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi ?? string.Empty);
                            using (SqlDataReader reader = await cmdSeri.ExecuteReaderAsync())
                            {
                                // HasRows is checked before Load; when nothing comes back, the
                                // method returns 404 instead of an empty list.
                                if (reader.HasRows)
                                {
                                    tableSeri.Load(reader);
                                }
                                else
                                {
                                    return NotFound("Evrak seri kaydı bulunamadı.");
                                }
                                reader.Close();
                            }
                        }
                    }
                }
                else
                {
                    // TOP 1 with ORDER BY ID DESC picks the series of the most recently inserted
                    // FATURA row for this salesperson code; older rows with other series are
                    // ignored.
                    querySeri = @"SELECT TOP 1 EVRAKSERI as SONUC 
                                 FROM FATURAMASTER2
                                 WHERE PLASIYERKODU = @KullaniciAdi AND EVRAKTIPI = 'FATURA'
                                 ORDER BY ID DESC";

                    using (SqlConnection conn = new SqlConnection(connectionString))
                    {
                        await conn.OpenAsync();
                        using (SqlCommand cmdSeri = new SqlCommand(querySeri, conn))
                        {
                            cmdSeri.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);
                            using (SqlDataReader reader = await cmdSeri.ExecuteReaderAsync())
                            {
                                if (reader.HasRows)
                                {
                                    tableSeri.Load(reader);
                                }
                                else
                                {
                                    return NotFound("Son evrak seri kaydı bulunamadı.");
                                }
                                reader.Close();
                            }
                        }
                    }
                }
                 
                 
                // DataTableToList turns the single-column table into the response body, so clients
                // read the value from SONUC.
                var dt = DataTableToList(tableSeri);
                return Ok(dt);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Sunucu hatası: " + ex.Message);
            }
        }
        /// <summary>
        /// Returns the series stored in FISNO for this user under the fixed filters FATURA, SATIS
        /// and OZELKOD 'R', narrowed to the given BelgeTuru. There is no TOP, so more than one row
        /// can come back.
        /// </summary>
        [HttpGet]
        [Route("GetSonEvrakSeriEBelge")]
        public async Task<IActionResult> GetSonEvrakSeriEBelge(string kullaniciAdi, string lisansNumarasi, string sirketAdi, string belgeTuru)
        {
            try
            {
                // Kullanıcı ve lisans doğrulaması
                bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
                if (!isAuthenticated)
                {
                    return Unauthorized("Kullanıcı doğrulaması başarısız.");
                }
                DataTable tableSeri = new DataTable();
                string connectionString = GetSirketConnectionString(sirketAdi);
              
                string querySeri = @"SELECT EVRAKSERI AS SONUC FROM FISNO WHERE KULLANICIKODU=@KullaniciAdi and EVRAKTIPI='FATURA' AND TIPI='SATIS' AND OZELKOD='R' AND BELGETURU=@BelgeTuru";

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync();
                    using (SqlCommand cmdSeri = new SqlCommand(querySeri, conn))
                    {
                        cmdSeri.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);
                        cmdSeri.Parameters.AddWithValue("@BelgeTuru", belgeTuru);
                        using (SqlDataReader reader = await cmdSeri.ExecuteReaderAsync())
                        {
                            // An empty result becomes 404 rather than an empty array.
                            if (reader.HasRows)
                            {
                                tableSeri.Load(reader);
                            }
                            else
                            {
                                return NotFound("Evrak E BELGE seri kaydı bulunamadı.");
                            }
                            reader.Close();
                        }
                    }
                } 
                var dt = DataTableToList(tableSeri);
                return Ok(dt);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Sunucu hatası: " + ex.Message);
            }
        }
        /// <summary>
        /// True when at least one FATURA row in FATURAMASTER2 has this user as PLASIYERKODU. Only
        /// HasRows is inspected, so the series value the query selects is discarded here.
        /// </summary>
        private async Task<bool> EvrakSeriKaydiVarmi(string kullaniciAdi, string lisansNumarasi, string sirketAdi)
        {
            try
            {
                bool result = false;
                string connectionString = GetSirketConnectionString(sirketAdi);
  
                string querySeri = @"SELECT TOP 1 EVRAKSERI as SONUC 
                             FROM FATURAMASTER2
                             WHERE PLASIYERKODU = @KullaniciAdi AND EVRAKTIPI = 'FATURA'
                             ORDER BY ID DESC";

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync();
                    using (SqlCommand cmdSeri = new SqlCommand(querySeri, conn))
                    {
                        cmdSeri.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);
                        using (SqlDataReader reader = await cmdSeri.ExecuteReaderAsync())
                        {
                            if (reader.HasRows)
                            {
                                result = true;
                            }
                            reader.Close();
                        }
                    }
                }


          

                return result;
            }
            catch (Exception ex)
            {
                // Errors are written to the console and rethrown unchanged, so the catch in
                // GetSonEvrakSeri turns them into a 500 response.
                Console.WriteLine("EvrakSeriKaydiVarmi Hatası: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns the highest EVRAKSIRA used for the series among FATURA rows in FATURAMASTER2,
        /// across all users. ISNULL turns a series with no rows into 0.
        /// </summary>
        [HttpGet]
        [Route("GetSonEvrakSira")]
        public async Task<IActionResult> GetSonEvrakSira(string kullaniciAdi, string lisansNumarasi, string sirketAdi, string evrakSeri)
        {
  

                // Kullanıcı ve lisans doğrulaması
                bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
                if (!isAuthenticated)
                {
                    return Unauthorized("Kullanıcı doğrulaması başarısız.");
                }

                string connectionString = GetSirketConnectionString(sirketAdi);

                string querySira = @"SELECT ISNULL(MAX(EVRAKSIRA),0) AS SONUC 
         FROM FATURAMASTER2
         WHERE EVRAKTIPI = 'FATURA' AND EVRAKSERI = @EvrakSeri";
                DataTable tableSira = new DataTable();
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    using (SqlCommand cmdSira = new SqlCommand(querySira, conn))
                    {
                        cmdSira.Parameters.AddWithValue("@EvrakSeri", evrakSeri);
                         
                        await conn.OpenAsync();
                        using (SqlDataReader rdSira = await cmdSira.ExecuteReaderAsync())
                        {
                            // MAX without GROUP BY always yields one row, so unlike the series
                            // endpoints this one has no 404 path.
                            tableSira.Load(rdSira);
                            rdSira.Close();
                            conn.Close();
                        }
                    }
                } 
                var dt = DataTableToList(tableSira);
            return Ok(dt);
        }

        /// <summary>
        /// Counts FATURAMASTER2 rows that match all six values, including the customer code, and
        /// returns the count as SONUC. The count query yields one row even when nothing matches,
        /// with 0 meaning no such document.
        /// </summary>
        [HttpGet]
        [Route("GetEvrakKontrol")]
        public async Task<IActionResult> GetEvrakKontrol(string kullaniciAdi, string lisansNumarasi, string sirketAdi, string evrakSeri, string evrakSira,string musteriKodu,  string evrakTipi,string alisSatisTipi,string normalIade)
        {


            // Kullanıcı ve lisans doğrulaması
            bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
            if (!isAuthenticated)
            {
                return Unauthorized("Kullanıcı doğrulaması başarısız.");
            }

            string connectionString = GetSirketConnectionString(sirketAdi);

            string queryEvrakKontrol = @"SELECT Count(*) AS SONUC 
         FROM FATURAMASTER2
         WHERE EVRAKTIPI = @EvrakTipi AND EVRAKSERI = @EvrakSeri AND EVRAKSIRA=@EvrakSira AND TIPI=@AlisSatisTipi AND NORMALIADE=@NormalIade AND MUSTERIKODU=@MusteriKodu";
            DataTable tableEvrakKontrol = new DataTable();
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                using (SqlCommand cmdEvrakKontrol = new SqlCommand(queryEvrakKontrol, conn))
                {
                    cmdEvrakKontrol.Parameters.AddWithValue("@EvrakSeri", evrakSeri);
                    // Every value is bound as the string received from the query string, including
                    // the sequence number.
                    cmdEvrakKontrol.Parameters.AddWithValue("@EvrakSira", evrakSira);
                    cmdEvrakKontrol.Parameters.AddWithValue("@EvrakTipi", evrakTipi);
                    cmdEvrakKontrol.Parameters.AddWithValue("@AlisSatisTipi", alisSatisTipi);
                    cmdEvrakKontrol.Parameters.AddWithValue("@NormalIade", normalIade);
                    cmdEvrakKontrol.Parameters.AddWithValue("@MusteriKodu", musteriKodu);

                    await conn.OpenAsync();
                    using (SqlDataReader rdEvrakKontrol = await cmdEvrakKontrol.ExecuteReaderAsync())
                    {
                        tableEvrakKontrol.Load(rdEvrakKontrol);
                        rdEvrakKontrol.Close();
                        conn.Close();
                    }
                }
            }
            var dt = DataTableToList(tableEvrakKontrol);
            return Ok(dt);
        }
        /// <summary>
        /// The same count as GetEvrakKontrol without the MUSTERIKODU condition, so it reports
        /// whether this series and number are used for the type and direction by any customer.
        /// </summary>
        [HttpGet]
        [Route("GetEvrakVarmi")]
        public async Task<IActionResult> GetEvrakVarmi(string kullaniciAdi, string lisansNumarasi, string sirketAdi, string evrakSeri, string evrakSira, string evrakTipi, string alisSatisTipi, string normalIade)
        {


            // Kullanıcı ve lisans doğrulaması
            bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
            if (!isAuthenticated)
            {
                return Unauthorized("Kullanıcı doğrulaması başarısız.");
            }

            string connectionString = GetSirketConnectionString(sirketAdi);

            string queryEvrakKontrol = @"SELECT Count(*) AS SONUC 
         FROM FATURAMASTER2
         WHERE EVRAKTIPI = @EvrakTipi AND EVRAKSERI = @EvrakSeri AND EVRAKSIRA=@EvrakSira AND TIPI=@AlisSatisTipi AND NORMALIADE=@NormalIade";
            DataTable tableEvrakKontrol = new DataTable();
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                using (SqlCommand cmdEvrakKontrol = new SqlCommand(queryEvrakKontrol, conn))
                {
                    cmdEvrakKontrol.Parameters.AddWithValue("@EvrakSeri", evrakSeri);
                    cmdEvrakKontrol.Parameters.AddWithValue("@EvrakSira", evrakSira);
                    cmdEvrakKontrol.Parameters.AddWithValue("@EvrakTipi", evrakTipi);
                    cmdEvrakKontrol.Parameters.AddWithValue("@AlisSatisTipi", alisSatisTipi);
                    cmdEvrakKontrol.Parameters.AddWithValue("@NormalIade", normalIade);
                    

                    await conn.OpenAsync();
                    using (SqlDataReader rdEvrakKontrol = await cmdEvrakKontrol.ExecuteReaderAsync())
                    {
                        tableEvrakKontrol.Load(rdEvrakKontrol);
                        rdEvrakKontrol.Close();
                        conn.Close();
                    }
                }
            }
            var dt = DataTableToList(tableEvrakKontrol);
            return Ok(dt);
        }

        /// <summary>
        /// Like GetSonEvrakSira, but reads FISNO and also filters by BelgeTuru and by the user as
        /// KULLANICIKODU, so each user and document kind has its own running maximum. The result is
        /// 0 when none exists.
        /// </summary>
        [HttpGet]
        [Route("GetSonEvrakSiraEBelge")]
        public async Task<IActionResult> GetSonEvrakSiraEBelge(string kullaniciAdi, string lisansNumarasi, string sirketAdi, string evrakSeri, string belgeTuru)
        {


            // Kullanıcı ve lisans doğrulaması
            bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
            if (!isAuthenticated)
            {
                return Unauthorized("Kullanıcı doğrulaması başarısız.");
            }

            string connectionString = GetSirketConnectionString(sirketAdi);

            string querySira = @"SELECT ISNULL(MAX(EVRAKSIRA),0) AS SONUC 
         FROM FISNO
         WHERE EVRAKTIPI = 'FATURA' AND EVRAKSERI = @EvrakSeri AND BELGETURU=@BelgeTuru and KULLANICIKODU=@KullaniciAdi";
            DataTable tableSira = new DataTable();
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                using (SqlCommand cmdSira = new SqlCommand(querySira, conn))
                {
                    cmdSira.Parameters.AddWithValue("@EvrakSeri", evrakSeri);
                    cmdSira.Parameters.AddWithValue("@BelgeTuru", belgeTuru);
                    cmdSira.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);

                    await conn.OpenAsync();
                    using (SqlDataReader rdSira = await cmdSira.ExecuteReaderAsync())
                    {
                        tableSira.Load(rdSira);
                        rdSira.Close();
                        conn.Close();
                    }
                }
            }
            var dt = DataTableToList(tableSira);
            return Ok(dt);
        }
        /// <summary>
        /// Saves one invoice line. The document is identified by EvrakSeri, EvrakSira,
        /// AlisSatisTipi, GirisCikisTipi and EvrakTipi. The first line for that key creates the
        /// master rows; later lines reuse its MasterGuid and only add a detail row before the
        /// master and UpdateCariHareketAsync updates run.
        /// </summary>
        [HttpPost("EvrakKaydet")]
        public async Task<IActionResult> EvrakKaydet(FaturaKaydetRequest request)
        {
         

            // Authentication runs outside the try block, so an exception from AuthenticateUser is
            // not turned into the 400 response below.
            bool isAuthenticated = await AuthenticateUser(request.KullaniciAdi, request.LisansNumarasi, request.SirketAdi);
            if (!isAuthenticated)
            {
                return Unauthorized("Kullanıcı doğrulaması başarısız.");
            }
            try
            {
                string connectionString = GetSirketConnectionString(request.SirketAdi);
                // The connection is created and opened inside the VeritabaniIslemi scope. Complete
                // is called only after the last database read, so any exception before it leaves
                // the scope uncompleted when it is disposed.
                using (var islem = VeritabaniIslemi.Baslat())
                using (SqlConnection conn = new SqlConnection(connectionString))
                { 
                    await conn.OpenAsync();

                    // Both GUIDs are generated fresh. The master GUID is kept only when the
                    // document turns out to be new, and the detail GUID is new for every line.
                    request.MasterGuid = Guid.NewGuid().ToString();
                    request.DetayGuid = Guid.NewGuid().ToString();
                    // Must run before any insert, because once this line's rows are written the
                    // document would no longer look new.
                    bool isNewDocument = await CheckIfNewDocument(conn, request.EvrakSeri, request.EvrakSira, request.AlisSatisTipi, request.GirisCikisTipi, request.EvrakTipi);

                    if (!isNewDocument)
                    {
                        // For an existing document, the line is tied to the master already stored
                        // under the same five keys.
                        request.MasterGuid = await GetMasterGuidValue(conn, request.EvrakSeri, request.EvrakSira, request.AlisSatisTipi, request.GirisCikisTipi, request.EvrakTipi);
                    }

                    // Read before the detail row is inserted, so the value is computed from the
                    // lines already stored for the document.
                    request.SiraNo = await GetNewLineNumber(conn, request.EvrakSeri, request.EvrakSira, request.AlisSatisTipi, request.GirisCikisTipi, request.EvrakTipi);

                    // Whole seconds since the Unix epoch in UTC; the cast drops the fractional
                    // part.
                    request.MobiltegZaman = (int)(DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;
                    // The five rates are copied onto the request because the KDV slot comparisons
                    // below read them from there.
                    var kdvRates = await GetKdvOranlari(conn);
                    request.Kdv1 = kdvRates.Kdv1;
                    request.Kdv2 = kdvRates.Kdv2;
                    request.Kdv3 = kdvRates.Kdv3;
                    request.Kdv4 = kdvRates.Kdv4;
                    request.Kdv5 = kdvRates.Kdv5;
                    int ortalamaVade = await GetOrtalamaVade(conn, request.MusteriKodu);
                    double dovizKuru = await GetDovizKuru(conn, request.MusteriKodu, request.DovizTipi);
                    // Amounts are divided only when the rate is above 1, so a rate of 0 or 1
                    // leaves the entered values as they are. With rate 20, a Fiyat of 100 becomes
                    // 5 and a SatirToplami of 2000 becomes 100.
                    if (dovizKuru > 1)
                    {
                        // Fiyatı ve tutarları güncelle
                        request.Fiyat = request.Fiyat / dovizKuru;
                        request.SatirToplami = request.SatirToplami / dovizKuru;
                        // SatirKdvToplami is converted too, but the KDV written for the line is
                        // recomputed below from the converted total and discounts.
                        request.SatirKdvToplami = request.SatirKdvToplami / dovizKuru;
                        request.SatirIskontoToplami1 = request.SatirIskontoToplami1 / dovizKuru;
                        request.SatirIskontoToplami2 = request.SatirIskontoToplami2 / dovizKuru;
                        request.SatirIskontoToplami3 = request.SatirIskontoToplami3 / dovizKuru;
                        request.SatirIskontoToplami4 = request.SatirIskontoToplami4 / dovizKuru;
                        request.SatirIskontoToplamiM = request.SatirIskontoToplamiM / dovizKuru;
                    }
                    // GetOtvTutari gets the stock code and quantity; only its OtvTutari member is
                    // used.
                    var otvResult = await GetOtvTutari(conn, request.StokKodu, request.Miktar);
                    double otvTutari = otvResult.OtvTutari;
                    double otvVergi;
                    // The extra tax is charged at the line's KDV rate only when there is a
                    // positive OTV amount: an OtvTutari of 50 at rate 20 gives otvVergi 10, and
                    // zero or a negative amount gives 0.
                    if (otvTutari > 0)
                        otvVergi = (otvTutari * request.SatirKdvOrani / 100);
                    else
                        otvVergi = 0;

                    // The net line amount is the total minus the four numbered discounts and
                    // SatirIskontoToplamiM. For example, 1000 - 100 - 50 - 0 - 0 - 0 = 850, KDV at
                    // 20 percent is 170 and the gross total is 1020. OTV is passed separately and
                    // is not added to these totals.
                    double satirAraToplam = request.SatirToplami - request.SatirIskontoToplami1 - request.SatirIskontoToplami2 - request.SatirIskontoToplami3 - request.SatirIskontoToplami4 - request.SatirIskontoToplamiM;
                    double satirKdvTutari = satirAraToplam * request.SatirKdvOrani / 100;
                    double satirGenelToplam = satirAraToplam + satirKdvTutari;

                    await InsertEvrakDetayAsync(conn, request, satirAraToplam, satirKdvTutari, satirGenelToplam, otvTutari, otvVergi);
                    // Read after InsertEvrakDetayAsync, so the count it queries already includes
                    // the line just written.
                    request.KalemAdedi = await GetKalemAdedi(conn, request.EvrakSeri, request.EvrakSira, request.AlisSatisTipi, request.GirisCikisTipi, request.EvrakTipi);
                    // The line's KDV goes into every slot whose rate equals SatirKdvOrani, and 0
                    // goes into the rest. With slot rates 1, 10 and 20 and a line at 20 with KDV
                    // 170, only the third slot gets 170. The comparison is exact on doubles, and
                    // if no slot matches, all five stay 0.
                    double evrakKdv1Toplami = request.SatirKdvOrani == request.Kdv1 ? satirKdvTutari : 0;
                    double evrakKdv2Toplami = request.SatirKdvOrani == request.Kdv2 ? satirKdvTutari : 0;
                    double evrakKdv3Toplami = request.SatirKdvOrani == request.Kdv3 ? satirKdvTutari : 0;
                    double evrakKdv4Toplami = request.SatirKdvOrani == request.Kdv4 ? satirKdvTutari : 0;
                    double evrakKdv5Toplami = request.SatirKdvOrani == request.Kdv5 ? satirKdvTutari : 0;

                    // Master rows are inserted only for the document's first line and receive this
                    // line's totals.
                    if (isNewDocument)
                    {
                        await InsertEvrakMasterAsync(conn, request, evrakKdv1Toplami, evrakKdv2Toplami, evrakKdv3Toplami, evrakKdv4Toplami, evrakKdv5Toplami,
                               satirAraToplam, satirKdvTutari, satirGenelToplam);
                        await InsertEvrakFaturaMasterAsync(conn, request, evrakKdv1Toplami, evrakKdv2Toplami, evrakKdv3Toplami, evrakKdv4Toplami, evrakKdv5Toplami,
                            satirAraToplam, satirKdvTutari, satirGenelToplam);
                    }

                    // These updates run for every line, new document or not. They come after the
                    // inserts so that a new master row already exists to update.
                    await UpdateEvrakMasterAsync(conn, request);
                    await UpdateEvrakFaturaMasterAsync(conn, request);
                    await UpdateCariHareketAsync(conn, request);

                    // Read after all writes and returned to the client as AutoCode.
                    string keyFieldValue = await GetKeyFieldValue(conn, request.EvrakSeri, request.EvrakSira);
                    islem.Complete();

                    return Ok(new { Message = "Fatura başarıyla kaydedildi.", AutoCode = keyFieldValue});
                }

            }
            catch (Exception ex)
            {
                // Any failure after authentication, including one from a helper query, returns 400
                // with the exception message, and Complete was not reached.
                return BadRequest("Fatura kaydedilemedi: " + ex.Message);
            }


        }

        /// <summary>
        /// Follows the same save sequence as EvrakKaydet, using the SiparisSevk variants of the
        /// detail, master and account helpers, and then handles the linked order details when
        /// SiparisDetay is supplied.
        /// </summary>
        [HttpPost("EvrakKaydetSiparisSevk")]
        public async Task<IActionResult> EvrakKaydetSiparisSevk(FaturaKaydetSiparisSevkRequest request)
        {


            bool isAuthenticated = await AuthenticateUser(request.KullaniciAdi, request.LisansNumarasi, request.SirketAdi);
            if (!isAuthenticated)
            {
                return Unauthorized("Kullanıcı doğrulaması başarısız.");
            }
            try
            {
                string connectionString = GetSirketConnectionString(request.SirketAdi);
                using (var islem = VeritabaniIslemi.Baslat())
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync();

                    request.MasterGuid = Guid.NewGuid().ToString();
                    request.DetayGuid = Guid.NewGuid().ToString();
                    // Checked before this line's rows are written, as in EvrakKaydet; the result
                    // also chooses the order-linking branch below.
                    bool isNewDocument = await CheckIfNewDocument(conn, request.EvrakSeri, request.EvrakSira, request.AlisSatisTipi, request.GirisCikisTipi, request.EvrakTipi);

                    if (!isNewDocument)
                    {
                        request.MasterGuid = await GetMasterGuidValue(conn, request.EvrakSeri, request.EvrakSira, request.AlisSatisTipi, request.GirisCikisTipi, request.EvrakTipi);
                    }

                    request.SiraNo = await GetNewLineNumber(conn, request.EvrakSeri, request.EvrakSira, request.AlisSatisTipi, request.GirisCikisTipi, request.EvrakTipi);

                    request.MobiltegZaman = (int)(DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;
                    var kdvRates = await GetKdvOranlari(conn);
                    request.Kdv1 = kdvRates.Kdv1;
                    request.Kdv2 = kdvRates.Kdv2;
                    request.Kdv3 = kdvRates.Kdv3;
                    request.Kdv4 = kdvRates.Kdv4;
                    request.Kdv5 = kdvRates.Kdv5;
                    int ortalamaVade = await GetOrtalamaVade(conn, request.MusteriKodu);
                    double dovizKuru = await GetDovizKuru(conn, request.MusteriKodu, request.DovizTipi);
                    // Same conversion rule as in EvrakKaydet: only rates above 1 divide the
                    // amounts.
                    if (dovizKuru > 1)
                    {
                        // Fiyatı ve tutarları güncelle
                        request.Fiyat = request.Fiyat / dovizKuru;
                        request.SatirToplami = request.SatirToplami / dovizKuru;
                        request.SatirKdvToplami = request.SatirKdvToplami / dovizKuru;
                        request.SatirIskontoToplami1 = request.SatirIskontoToplami1 / dovizKuru;
                        request.SatirIskontoToplami2 = request.SatirIskontoToplami2 / dovizKuru;
                        request.SatirIskontoToplami3 = request.SatirIskontoToplami3 / dovizKuru;
                        request.SatirIskontoToplami4 = request.SatirIskontoToplami4 / dovizKuru;
                        request.SatirIskontoToplamiM = request.SatirIskontoToplamiM / dovizKuru;
                    }
                    var otvResult = await GetOtvTutari(conn, request.StokKodu, request.Miktar);
                    double otvTutari = otvResult.OtvTutari;
                    double otvVergi;
                    if (otvTutari > 0)
                        otvVergi = (otvTutari * request.SatirKdvOrani / 100);
                    else
                        otvVergi = 0;

                    double satirAraToplam = request.SatirToplami - request.SatirIskontoToplami1 - request.SatirIskontoToplami2 - request.SatirIskontoToplami3 - request.SatirIskontoToplami4 - request.SatirIskontoToplamiM;
                    double satirKdvTutari = satirAraToplam * request.SatirKdvOrani / 100;
                    double satirGenelToplam = satirAraToplam + satirKdvTutari;

                    // The SiparisSevk detail insert receives the same computed net, KDV, gross and
                    // OTV amounts as the plain one.
                    await InsertEvrakDetaySiparisSevkAsync(conn, request, satirAraToplam, satirKdvTutari, satirGenelToplam, otvTutari, otvVergi);
                    request.KalemAdedi = await GetKalemAdedi(conn, request.EvrakSeri, request.EvrakSira, request.AlisSatisTipi, request.GirisCikisTipi, request.EvrakTipi);
                    // The KDV slot rule matches EvrakKaydet, so a line whose rate matches no slot
                    // adds 0 to all five.
                    double evrakKdv1Toplami = request.SatirKdvOrani == request.Kdv1 ? satirKdvTutari : 0;
                    double evrakKdv2Toplami = request.SatirKdvOrani == request.Kdv2 ? satirKdvTutari : 0;
                    double evrakKdv3Toplami = request.SatirKdvOrani == request.Kdv3 ? satirKdvTutari : 0;
                    double evrakKdv4Toplami = request.SatirKdvOrani == request.Kdv4 ? satirKdvTutari : 0;
                    double evrakKdv5Toplami = request.SatirKdvOrani == request.Kdv5 ? satirKdvTutari : 0;

                    if (isNewDocument)
                    {
                        await InsertEvrakMasterSiparisSevkAsync(conn, request, evrakKdv1Toplami, evrakKdv2Toplami, evrakKdv3Toplami, evrakKdv4Toplami, evrakKdv5Toplami,
                               satirAraToplam, satirKdvTutari, satirGenelToplam);
                        await InsertEvrakFaturaMasterSiparisSevkAsync(conn, request, evrakKdv1Toplami, evrakKdv2Toplami, evrakKdv3Toplami, evrakKdv4Toplami, evrakKdv5Toplami,
                            satirAraToplam, satirKdvTutari, satirGenelToplam);
                    }

                    await UpdateEvrakMasterSiparisSevkAsync(conn, request);
                    await UpdateEvrakFaturaMasterSiparisSevkAsync(conn, request);
                    await UpdateCariHareketSiparisSevkAsync(conn, request);
                    // The order step depends on SiparisDetay and on whether this call created the
                    // document. A new document runs UpdateSiparisDetaySiparisSevkAsync and then
                    // InsertEvrakBaglama, an existing one runs only UpdateSiparisDetayAsync, and a
                    // null SiparisDetay skips both.
                    if (request.SiparisDetay != null && isNewDocument)
                    {
                        await UpdateSiparisDetaySiparisSevkAsync(conn, request);
                        await InsertEvrakBaglama(conn, request);
                    }
                    else if (request.SiparisDetay != null && !isNewDocument)
                    {
                        await UpdateSiparisDetayAsync(conn, request);
                    }

                    // As in EvrakKaydet, the key is read after every write, including the order
                    // updates, and Complete follows it.
                    string keyFieldValue = await GetKeyFieldValue(conn, request.EvrakSeri, request.EvrakSira);
                    islem.Complete();

                    return Ok(new { Message = "Fatura başarıyla kaydedildi.", AutoCode = keyFieldValue });
                }

            }
            catch (Exception ex)
            {
                return BadRequest("Fatura kaydedilemedi: " + ex.Message);
            }


        }
    }
}
