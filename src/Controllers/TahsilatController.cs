/*
 * Exposes HTTP endpoints that read and change collection and expense movements in the
 * CARIHAREKETLER2 table, plus the payment type, currency and cash box lists a client needs to fill
 * one in. Every action first calls AuthenticateUser, then builds a connection string from the
 * "MOBILTEG" setting with its database replaced by the caller's sirketAdi, so each request works
 * inside one company database. Reads load a DataTable and pass it through DataTableToList, which
 * returns a list of column-name dictionaries. Creating a movement also saves a visit record
 * through ZiyaretController. Update, cancel and delete first read the row's AKTARILDI flag and
 * refuse to change rows where it is set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using DorraTor.Models;

namespace DorraTor.Controllers
{
    /// <summary>
    /// Holds no per-request state beyond the injected configuration, so each action opens and
    /// disposes its own SqlConnection and nothing is shared between calls.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class TahsilatController : ControllerBase
    {
        /// <summary>
        /// Source of the "MOBILTEG" connection string, the base that every action copies before
        /// swapping in the company database name.
        /// </summary>
        private readonly IConfiguration _configuration;

        public TahsilatController(IConfiguration configuration)
        {
            _configuration = configuration;
        }


        /// <summary>
        /// Returns the document series a user should write on the next collection or expense: the
        /// series of their most recent TAHSILAT/MASRAF row, or a generated default when they have
        /// none. The response is a list holding one dictionary with the key SONUC.
        /// </summary>
        [HttpGet]
        [Route("GetSonEvrakSeri")]
        public async Task<IActionResult> GetSonEvrakSeri(string kullaniciAdi, string lisansNumarasi, string sirketAdi)
        {
            // Authentication runs against the same company database the request names, so a user
            // is valid only where an active PLASIYERLER row matches both their code and license
            // number.
            bool isValidUser = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
            if (!isValidUser)
                return Unauthorized("Kullanıcı doğrulaması başarısız.");

            DataTable tableSeri = new DataTable();
            // InitialCatalog comes straight from the request, so the database queried here and in
            // EvrakSeriKaydiVarmi is whichever one the caller names.
            string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG")) { InitialCatalog = sirketAdi }.ConnectionString;

            // Decides which of the two queries below fills the table; both read the same columns,
            // so the response shape is identical either way.
            bool evrakVarmi = await EvrakSeriKaydiVarmi(kullaniciAdi, lisansNumarasi, sirketAdi);

            if (!evrakVarmi)
            {
                // Builds the default series in SQL by prefixing the user code: for kullaniciAdi
                // "P01" the single row is SONUC = "TAHP01".
                string querySeri = @"SELECT SONUC='TAH' + @KullaniciAdi";
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync();
                    using (SqlCommand cmdSeri = new SqlCommand(querySeri, conn))
                    {
                        cmdSeri.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);
                        using (SqlDataReader readerSeri = await cmdSeri.ExecuteReaderAsync())
                        {
                            // Loading the reader gives a table with one row and one SONUC column.
                            tableSeri.Load(readerSeri);
                            readerSeri.Close();
                        }
                    }
                }
            }
            else
            {
                // Belirlenen sorgu
                string querySeri = @"SELECT TOP 1 EVRAKSERI as SONUC 
                 FROM CARIHAREKETLER2
                 WHERE PLASIYERKODU = @KullaniciAdi AND EVRAKTIPI IN ('TAHSILAT','MASRAF')
                 ORDER BY ID DESC";

                // Veritabanına bağlanma ve sorgu çalıştırma
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync();
                    using (SqlCommand cmdSeri = new SqlCommand(querySeri, conn))
                    {
                        // Parameterization
                        cmdSeri.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);

                        using (SqlDataReader readerSeri = await cmdSeri.ExecuteReaderAsync())
                        {
                            // Ordering by ID descending with TOP 1 takes the series of the row
                            // inserted last for this user, not the alphabetically last series.
                            tableSeri.Load(readerSeri);
                            readerSeri.Close();

                        }
                    }
                }
            }

            // Turns the one-row table into a list with one element, so a client reads the series
            // as result[0]["SONUC"].
            var dt = DataTableToList(tableSeri);
            return Ok(dt);
        }
        /// <summary>
        /// Reports whether the user already has at least one TAHSILAT or MASRAF row in the company
        /// database. It runs the same query GetSonEvrakSeri uses in its else branch but only checks
        /// whether a row came back.
        /// </summary>
        private async Task<bool> EvrakSeriKaydiVarmi(string kullaniciAdi, string lisansNumarasi, string sirketAdi)
        {
            bool sonuc=false;
            string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG")) { InitialCatalog = sirketAdi }.ConnectionString;
            string querySeri = @"SELECT TOP 1 EVRAKSERI as SONUC 
                 FROM CARIHAREKETLER2
                 WHERE PLASIYERKODU = @KullaniciAdi AND EVRAKTIPI IN ('TAHSILAT','MASRAF')
                 ORDER BY ID DESC";

            // Veritabanına bağlanma ve sorgu çalıştırma
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync();
                using (SqlCommand cmdSeri = new SqlCommand(querySeri, conn))
                {
                    // Parameterization
                    cmdSeri.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);


                    using (SqlDataReader readerSeri = await cmdSeri.ExecuteReaderAsync())
                    {
                        // One successful Read is enough; the value itself is not looked at, so a
                        // row whose EVRAKSERI is NULL still counts as existing.
                        if (readerSeri.Read())
                        {
                            sonuc = true;
                        }
                        readerSeri.Close();
                    }
                }
            }
            return sonuc;
        }
        /// <summary>
        /// Returns the highest sequence number used so far under a given series. It is computed
        /// across every user's TAHSILAT and MASRAF rows, not only the caller's.
        /// </summary>
        [HttpGet]
        [Route("GetSonEvrakSira")]
        public async Task<IActionResult> GetSonEvrakSira(string kullaniciAdi, string lisansNumarasi, string sirketAdi, string evrakSeri)
        {
            bool isValidUser = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
            if (!isValidUser)
                return Unauthorized("Kullanıcı doğrulaması başarısız.");

            string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG")) { InitialCatalog = sirketAdi }.ConnectionString;
            // ISNULL turns the empty MAX of an unused series into 0. For example, rows numbered 5
            // and 7 under series "TAHP01" give SONUC = 7, and a series with no rows gives 0.
            string querySira = @"SELECT ISNULL(MAX(EVRAKSIRANO),0) AS SONUC 
                         FROM CARIHAREKETLER2
                         WHERE EVRAKTIPI IN ('TAHSILAT','MASRAF') AND EVRAKSERI = @EvrakSeri";

            DataTable tableSira = new DataTable();
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                using (SqlCommand cmdSira = new SqlCommand(querySira, conn))
                {
                    // Only the series is filtered on, so two users sharing a series share one
                    // numbering. Cancelled rows (IPTAL = 1) are still counted, while deleted rows
                    // drop out of the maximum.
                    cmdSira.Parameters.AddWithValue("@EvrakSeri", evrakSeri);

                    await conn.OpenAsync();
                    using (SqlDataReader readerSira = await cmdSira.ExecuteReaderAsync())
                    {
                        tableSira.Load(readerSira);
                        readerSira.Close();
                        conn.Close();
                    }
                }
            }

            var dt = DataTableToList(tableSira);
            return Ok(dt);
        }

        /// <summary>
        /// Lists payment types that are enabled for cash use, and also always includes the type
        /// coded 'ACIK'.
        /// </summary>
        [HttpGet]
        [Route("GetOdemeTipleri")]
        public async Task<IActionResult> GetOdemeTipleri(string kullaniciAdi, string lisansNumarasi, string sirketAdi)
        {
            bool isValidUser = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
            if (!isValidUser)
                return Unauthorized("Kullanıcı doğrulaması başarısız.");

            string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG")) { InitialCatalog = sirketAdi }.ConnectionString;
            // The OR makes 'ACIK' appear even when its KASACALISACAK is not 1. This is the only
            // difference from GetOdemeTipleriTahsilat.
            string queryOdemeTipleri = @"SELECT KODU ,ADI
                                  FROM ODEMETIPLERI
                                  WHERE KASACALISACAK = 1 or KODU='ACIK'";

            DataTable tableOdemeTipleri = new DataTable();
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                using (SqlCommand cmdOdemeTipleri = new SqlCommand(queryOdemeTipleri, conn))
                {
                    await conn.OpenAsync();
                    using (SqlDataReader readerOdemeTipleri = await cmdOdemeTipleri.ExecuteReaderAsync())
                    {
                        tableOdemeTipleri.Load(readerOdemeTipleri);
                        readerOdemeTipleri.Close();
                        conn.Close();
                    }
                }
            }

            var dt = DataTableToList(tableOdemeTipleri);
            return Ok(dt);
        }

		/// <summary>
		/// Same list as GetOdemeTipleri without the forced 'ACIK' row, so only types with
		/// KASACALISACAK = 1 come back.
		/// </summary>
		[HttpGet]
		[Route("GetOdemeTipleriTahsilat")]
		public async Task<IActionResult> GetOdemeTipleriTahsilat(string kullaniciAdi, string lisansNumarasi, string sirketAdi)
		{
			bool isValidUser = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
			if (!isValidUser)
				return Unauthorized("Kullanıcı doğrulaması başarısız.");

			string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG")) { InitialCatalog = sirketAdi }.ConnectionString;
			string queryOdemeTipleri = @"SELECT KODU ,ADI
                                  FROM ODEMETIPLERI
                                  WHERE KASACALISACAK = 1";

			DataTable tableOdemeTipleri = new DataTable();
			using (SqlConnection conn = new SqlConnection(connectionString))
			{
				using (SqlCommand cmdOdemeTipleri = new SqlCommand(queryOdemeTipleri, conn))
				{
					await conn.OpenAsync();
					using (SqlDataReader readerOdemeTipleri = await cmdOdemeTipleri.ExecuteReaderAsync())
					{
						tableOdemeTipleri.Load(readerOdemeTipleri);
						readerOdemeTipleri.Close();
						conn.Close();
					}
				}
			}

			var dt = DataTableToList(tableOdemeTipleri);
			return Ok(dt);
		}

		/// <summary>
		/// Returns currency options, but the WHERE clause limits them to the single code 'TL'. The
		/// result is empty if that row is missing from DOVIZLER.
		/// </summary>
		[HttpGet]
        [Route("GetDovizTipleri")]
        public async Task<IActionResult> GetDovizTipleri(string kullaniciAdi, string lisansNumarasi, string sirketAdi)
        {
            bool isValidUser = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
            if (!isValidUser)
                return Unauthorized("Kullanıcı doğrulaması başarısız.");

            string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG")) { InitialCatalog = sirketAdi }.ConnectionString;
            // ADI is filled with the code itself, so clients get the same KODU/ADI pair shape as
            // the other list endpoints.
            string queryDovizTipleri = @"SELECT KODU ,ADI=KODU
                                  FROM DOVIZLER WHERE KODU='TL'
                                  ORDER BY KODU ASC";

            DataTable tableDovizTipleri = new DataTable();
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                using (SqlCommand cmdDovizTipleri = new SqlCommand(queryDovizTipleri, conn))
                {
                    await conn.OpenAsync();
                    using (SqlDataReader readerDovizTipleri = await cmdDovizTipleri.ExecuteReaderAsync())
                    {
                        tableDovizTipleri.Load(readerDovizTipleri);
                        readerDovizTipleri.Close();
                        conn.Close();
                    }
                }
            }

            var dt = DataTableToList(tableDovizTipleri);
            return Ok(dt);
        }

        /// <summary>
        /// Lists the active cash boxes assigned to the calling user for one payment type and one
        /// currency, ordered by code.
        /// </summary>
        [HttpGet]
        [Route("GetKasalar")]
        public async Task<IActionResult> GetKasalar(string kullaniciAdi, string lisansNumarasi, string sirketAdi, string odemeTipi, string dovizKodu)
        {
            bool isValidUser = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
            if (!isValidUser)
                return Unauthorized("Kullanıcı doğrulaması başarısız.");

            string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG")) { InitialCatalog = sirketAdi }.ConnectionString;
            // All four conditions must hold. A box belonging to another user, or one with AKTIF
            // other than 1, never appears, even if its payment type and currency match.
            string queryKasalar = @"SELECT KODU ,ADI
                             FROM KASAKODLARI
                             WHERE ODEMETIPIKODU = @OdemeTipi AND DOVIZTIPI = @DovizKodu AND PLASIYERKODU = @KullaniciAdi AND AKTIF=1
                             ORDER BY KODU ASC";

            DataTable tableKasalar = new DataTable();
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                using (SqlCommand cmdKasalar = new SqlCommand(queryKasalar, conn))
                {
                    // Parameterization
                    cmdKasalar.Parameters.AddWithValue("@OdemeTipi", odemeTipi);
                    cmdKasalar.Parameters.AddWithValue("@DovizKodu", dovizKodu);
                    cmdKasalar.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);

                    await conn.OpenAsync();
                    using (SqlDataReader readerKasalar = await cmdKasalar.ExecuteReaderAsync())
                    {
                        tableKasalar.Load(readerKasalar);
                        readerKasalar.Close();
                        conn.Close();

                    }
                }
            }

            var dt = DataTableToList(tableKasalar);
            return Ok(dt);
        }

        /// <summary>
        /// Inserts one movement row built from the posted model, then saves a visit record
        /// describing the same transaction. The user code in the body is used both for
        /// authentication and as the row's owner.
        /// </summary>
        [HttpPost]
        [Route("CreateTahsilatMasraf")]
        public async Task<IActionResult> CreateTahsilatMasraf([FromBody] TahsilatMasrafModel model)
        {
            bool isValidUser = await AuthenticateUser(model.KullaniciAdi, model.LisansNumarasi, model.SirketAdi);
            if (!isValidUser)
                return Unauthorized("Kullanıcı doğrulaması başarısız.");

            // Unlike the GET actions, the company database and credentials come from the JSON body
            // rather than the query string.
            string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG")) { InitialCatalog = model.SirketAdi }.ConnectionString;
            // Only the parameters below come from the client. Every other column gets a fixed
            // value: AKTARILDI = 0 so the row stays editable, IPTAL = 0, DOVIZKURU and
            // ALTDOVIZKURU = 1, the insert time for both timestamps, fresh GUIDs for MASTERGUID
            // and DETAYGUID, and a constant KAYITKIMDEN.
            string query = @"INSERT INTO CARIHAREKETLER2 (MUSTERIKODU, TARIH, VADETARIHI, FISNO, EVRAKSERI, EVRAKSIRANO, ACIKLAMA, BORC, ALACAK, PLASIYERKODU, DOVIZTIPI, KASAKODU, EVRAKTIPI, KAYITZAMANI, AKTARILDI, TERMINALID, ENLEM, BOYLAM, TEVKIFATORANI, TEVKIFATTUTARI, EPOSTAGONDERILDIMI, TAKIPNO, GOOGLEADRES, XZRAPORU, ALTDOVIZKURU, KISINO, KISISAYISI, BANKA, SUBE, CEKNO, VADE,ACIKLAMA2,BAKIYE,HAREKETTURU,MIKTAR,DOVIZKURU,DOVIZTUTARI,GUNCELLEMEZAMANI,PORTFOYNO,IPTAL,KARSIMUSTERIKODU,OZELKOD,KARSIREF,KESIDEEDEN,KEFIL,KREDIKARTNO,FATURAEVRAKSERI,FATURAEVRAKSIRA,EPOSTAACIKLAMA,GUNCELLEYEN,BELGENOTU,MASTERGUID,DETAYGUID,MASAKODU,KAYITKIMDEN)
                 VALUES (@MusteriKodu, @Tarih, @VadeTarihi, @FisNo, @EvrakSeri, @EvrakSiraNo, @Aciklama, @Borc, @Alacak, @PlasiyerKodu, @DovizTipi, @KasaKodu, @EvrakTipi, GETDATE(), 0, 0, @Enlem, @Boylam, 0, 0, 0, '', '', '', 1, 0, 0, @Banka, @Sube, @CekNo, ISNULL(@CekVade, @Vade),@Aciklama2,0,@HareketTuru,0,1,@DovizTutari,GETDATE(),0,0,@KarsiMusteriKodu,'',0,'','','','',0,'',@Guncelleyen,'',NEWID(),NEWID(),'','NORVELIA')";

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                using (SqlCommand cmd = new SqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@MusteriKodu", model.MusteriKodu);
                    cmd.Parameters.AddWithValue("@Tarih", model.Tarih);
                    cmd.Parameters.AddWithValue("@VadeTarihi", model.VadeTarihi);
                    cmd.Parameters.AddWithValue("@FisNo", model.FisNo);
                    cmd.Parameters.AddWithValue("@EvrakSeri", model.EvrakSeri);
                    cmd.Parameters.AddWithValue("@EvrakSiraNo", model.EvrakSiraNo);
                    cmd.Parameters.AddWithValue("@Aciklama", model.Aciklama);
                    cmd.Parameters.AddWithValue("@Aciklama2", model.Aciklama2);
                    cmd.Parameters.AddWithValue("@Borc", model.Borc);
                    cmd.Parameters.AddWithValue("@Alacak", model.Alacak);
                    // The owner column is the authenticated user code, not a separate model field.
                    // Update, cancel and delete later match on this value.
                    cmd.Parameters.AddWithValue("@PlasiyerKodu", model.KullaniciAdi);
                    cmd.Parameters.AddWithValue("@DovizTipi", model.DovizTipi);
                    cmd.Parameters.AddWithValue("@KasaKodu", model.KasaKodu);
                    cmd.Parameters.AddWithValue("@EvrakTipi", model.EvrakTipi);
                    cmd.Parameters.AddWithValue("@Enlem", model.Enlem);
                    cmd.Parameters.AddWithValue("@Boylam", model.Boylam);
                    // Only these four optional cheque/bank fields are mapped to DBNull. Every
                    // other model value is passed as is, and ADO.NET rejects a parameter whose
                    // value is a plain null, so those fields must be present.
                    cmd.Parameters.AddWithValue("@Banka", (object)model.Banka ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@Sube", (object)model.Sube ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@CekNo", (object)model.CekNo ?? DBNull.Value);
                    // With a cheque due date, VADE takes that date; without one, ISNULL falls back
                    // to @Vade, which is the same VadeTarihi used for VADETARIHI.
                    cmd.Parameters.AddWithValue("@CekVade", (object)model.CekVade ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@HareketTuru", model.HareketTuru);
                    // The currency amount prefers the debit: Borc 0 and Alacak 250 gives 250,
                    // while Borc 100 and Alacak 250 gives 100.
                    cmd.Parameters.AddWithValue("@DovizTutari", model.Borc > 0 ? model.Borc : model.Alacak);
                    cmd.Parameters.AddWithValue("@KarsiMusteriKodu", model.MusteriKodu);
                    cmd.Parameters.AddWithValue("@Vade", model.VadeTarihi);
                    cmd.Parameters.AddWithValue("@Guncelleyen", model.KullaniciAdi);



                    await conn.OpenAsync();
                    // The insert is committed here on its own connection before the visit is
                    // written, so anything that happens in the visit step does not undo it.
                    await cmd.ExecuteNonQueryAsync();
                    conn.Close();
                }
            }
            // Every time field uses the server's local clock at this moment, and the visit is
            // stored as already completed and transferred, with a fixed one-hour span from start
            // to end.
            ZiyaretModel yeniZiyaret = new ZiyaretModel
            {
                Tarih = DateTime.Now,
                MusteriKodu = model.MusteriKodu,
                PlasiyerKodu = model.KullaniciAdi,
                BaslangicSaati = DateTime.Now,
                BitisSaati = DateTime.Now.AddHours(1),
                KM = 0,
                TamamlandiMi = true,
                YetkiliIsmi = "",
                Aciklama = "Tahsilat Alındı",
                Aktarildi = true,
                EvrakSeri = model.EvrakSeri,
                EvrakSira = model.EvrakSiraNo.ToString(),
                Tipi = model.HareketTuru,
                EvrakTipi = model.EvrakTipi,
                Tutar = model.Alacak > 0 ? model.Alacak : model.Borc,
                Enlem = model.Enlem,
                Boylam = model.Boylam,
                ZiyaretAciklama = "Android Tahsilat Masraf",
                KayitEden = model.KullaniciAdi,
                KayitZamani = DateTime.Now,
                GuncellemeZamani = DateTime.Now,
                Guncelleyen = model.KullaniciAdi
            };



            // Built by hand with only the configuration, so it shares this request's settings but
            // not any services the framework would inject into it.
            var ziyaretController = new ZiyaretController(_configuration);  // ZiyaretController'dan örnek al
            // The credentials are forwarded so KaydetZiyaret can run its own checks. Its return
            // value is not examined, and the success message below is sent whatever it returned.
            await ziyaretController.KaydetZiyaret(yeniZiyaret, model.KullaniciAdi, model.LisansNumarasi, model.SirketAdi); // Ziyaret kaydını oluştur


            return Ok("Tahsilat/Masraf kaydı ve Ziyaret kaydı başarıyla oluşturuldu.");
        }


        /// <summary>
        /// Edits customer, dates, slip number, description, amounts, currency and cash box of one
        /// movement row by ID. Series, sequence number, type and owner stay unchanged.
        /// </summary>
        [HttpPut]
        [Route("UpdateTahsilatMasraf")]
        public async Task<IActionResult> UpdateTahsilatMasraf(int id, [FromBody] TahsilatMasrafModel model)
        {
            bool isValidUser = await AuthenticateUser(model.KullaniciAdi, model.LisansNumarasi, model.SirketAdi);
            if (!isValidUser)
                return Unauthorized("Kullanıcı doğrulaması başarısız.");

            string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG")) { InitialCatalog = model.SirketAdi }.ConnectionString;

            // Önce AKTARILDI flag'ini kontrol et
            string checkQuery = @"SELECT ISNULL(AKTARILDI,0) FROM CARIHAREKETLER2 WHERE ID = @Id";
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                using (SqlCommand checkCmd = new SqlCommand(checkQuery, conn))
                {
                    checkCmd.Parameters.AddWithValue("@Id", id);
                    await conn.OpenAsync();
                    // ISNULL turns a NULL flag into 0 for an existing row. When no row has this
                    // ID, ExecuteScalar yields null and the cast gives a null bool?, not false.
                    var aktarildi = (bool?)await checkCmd.ExecuteScalarAsync();
                    conn.Close();

                    // Only a true flag blocks the edit. A missing row passes this check and is
                    // reported as not found by the UPDATE below.
                    if (aktarildi == true)
                    {
                        return BadRequest("Bu kayıt güncellenemez, çünkü AKTARILDI durumu 1 olarak işaretlenmiş.");
                    }
                }
            }

            // AKTARILDI flag'i 0 ise güncelleme işlemine devam et
            string query = @"UPDATE CARIHAREKETLER2 
                           SET MUSTERIKODU = @MusteriKodu, TARIH = @Tarih, VADETARIHI = @VadeTarihi, FISNO = @FisNo, ACIKLAMA = @Aciklama, BORC = @Borc, ALACAK = @Alacak, DOVIZTIPI = @DovizTipi, KASAKODU = @KasaKodu, GUNCELLEMEZAMANI = GETDATE(), GUNCELLEYEN = @KullaniciAdi
                           WHERE ID = @Id AND PLASIYERKODU = @KullaniciAdi";
            // The check above ignores the owner, but this UPDATE requires it. An ID that belongs
            // to another user passes the flag check when its flag is 0, then changes 0 rows and
            // ends as NotFound.
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                using (SqlCommand cmd = new SqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@Id", id);
                    cmd.Parameters.AddWithValue("@MusteriKodu", model.MusteriKodu);
                    cmd.Parameters.AddWithValue("@Tarih", model.Tarih);
                    cmd.Parameters.AddWithValue("@VadeTarihi", model.VadeTarihi);
                    cmd.Parameters.AddWithValue("@FisNo", model.FisNo);
                    cmd.Parameters.AddWithValue("@Aciklama", model.Aciklama);
                    cmd.Parameters.AddWithValue("@Borc", model.Borc);
                    cmd.Parameters.AddWithValue("@Alacak", model.Alacak);
                    cmd.Parameters.AddWithValue("@DovizTipi", model.DovizTipi);
                    cmd.Parameters.AddWithValue("@KasaKodu", model.KasaKodu);
                    cmd.Parameters.AddWithValue("@KullaniciAdi", model.KullaniciAdi);

                    await conn.OpenAsync();
                    // Returning from inside the using blocks still disposes the command and
                    // connection, so the Close call below is needed only on the success path.
                    if (await cmd.ExecuteNonQueryAsync() == 0) return NotFound("Tahsilat/Masraf kaydı bulunamadı.");
                    conn.Close();
                }
            }

            return Ok("Tahsilat/Masraf kaydı başarıyla güncellendi.");
        }
        /// <summary>
        /// Cancels a movement by setting IPTAL = 1 instead of removing it. It uses the same flag
        /// check and ownership rule as UpdateTahsilatMasraf; only the ID and user code are read
        /// from the body.
        /// </summary>
        [HttpPut]
        [Route("UpdateTahsilatMasrafCancel")]
        public async Task<IActionResult> UpdateTahsilatMasrafCancel(int id, [FromBody] TahsilatMasrafModel model)
        {
            bool isValidUser = await AuthenticateUser(model.KullaniciAdi, model.LisansNumarasi, model.SirketAdi);
            if (!isValidUser)
                return Unauthorized("Kullanıcı doğrulaması başarısız.");

            string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG")) { InitialCatalog = model.SirketAdi }.ConnectionString;

            // Önce AKTARILDI flag'ini kontrol et
            string checkQuery = @"SELECT ISNULL(AKTARILDI,0) FROM CARIHAREKETLER2 WHERE ID = @Id";
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                using (SqlCommand checkCmd = new SqlCommand(checkQuery, conn))
                {
                    checkCmd.Parameters.AddWithValue("@Id", id);
                    await conn.OpenAsync();
                    var aktarildi = (bool?)await checkCmd.ExecuteScalarAsync();
                    conn.Close();

                    if (aktarildi == true)
                    {
                        return BadRequest("Bu kayıt güncellenemez, çünkü AKTARILDI durumu 1 olarak işaretlenmiş.");
                    }
                }
            }

            // AKTARILDI flag'i 0 ise güncelleme işlemine devam et
            string query = @"UPDATE CARIHAREKETLER2 
                           SET IPTAL=1, GUNCELLEMEZAMANI = GETDATE(), GUNCELLEYEN = @KullaniciAdi
                           WHERE ID = @Id AND PLASIYERKODU = @KullaniciAdi";
            // The row stays in the table after cancelling. It still counts in GetSonEvrakSira's
            // maximum and can still be the latest row GetSonEvrakSeri picks.
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                using (SqlCommand cmd = new SqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@Id", id);
                    cmd.Parameters.AddWithValue("@KullaniciAdi", model.KullaniciAdi);

                    await conn.OpenAsync();
                    if (await cmd.ExecuteNonQueryAsync() == 0) return NotFound("Tahsilat/Masraf kaydı bulunamadı.");
                    conn.Close();
                }
            }

            return Ok("Tahsilat/Masraf kaydı başarıyla iptal edildi.");
        }

        /// <summary>
        /// Removes one movement row by ID. All four values come from the query string, and it
        /// follows the same flag-then-owner sequence as the update actions.
        /// </summary>
        [HttpDelete]
        [Route("DeleteTahsilatMasraf")]
        public async Task<IActionResult> DeleteTahsilatMasraf([FromQuery] int id, [FromQuery] string kullaniciAdi, [FromQuery] string lisansNumarasi, [FromQuery] string sirketAdi)
        {
            bool isValidUser = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
            if (!isValidUser)
                return Unauthorized("Kullanıcı doğrulaması başarısız.");

            string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG")) { InitialCatalog = sirketAdi }.ConnectionString;

            // Önce AKTARILDI flag'ini kontrol et
            string checkQuery = @"SELECT ISNULL(AKTARILDI,0) FROM CARIHAREKETLER2 WHERE ID = @Id";
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                using (SqlCommand checkCmd = new SqlCommand(checkQuery, conn))
                {
                    checkCmd.Parameters.AddWithValue("@Id", id);
                    await conn.OpenAsync();
                    var aktarildi = (bool?)await checkCmd.ExecuteScalarAsync();
                    conn.Close();

                    if (aktarildi == true)
                    {
                        return BadRequest("Bu kayıt silinemez, çünkü AKTARILDI durumu 1 olarak işaretlenmiş.");
                    }
                }
            }

            // AKTARILDI flag'i 0 ise silme işlemine devam et
            string query = @"DELETE FROM CARIHAREKETLER2 WHERE ID = @Id AND PLASIYERKODU = @KullaniciAdi";
            // A physical delete. If the removed row held the series' highest sequence number,
            // GetSonEvrakSira then returns the next lower one, and the user's latest series can
            // change.
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                using (SqlCommand cmd = new SqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@Id", id);
                    cmd.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);

                    await conn.OpenAsync();
                    if (await cmd.ExecuteNonQueryAsync() == 0) return NotFound("Tahsilat/Masraf kaydı bulunamadı.");
                    conn.Close();
                }
            }

            return Ok("Tahsilat/Masraf kaydı başarıyla silindi.");
        }

        /// <summary>
        /// Counts one more printing of a document identified by series, sequence number, document
        /// type and normal/return kind. Unlike the other write actions, it does not check AKTARILDI
        /// or the owning user.
        /// </summary>
        [HttpPost("SetEvrakYazdirildi")]
        public async Task<IActionResult> SetEvrakYazdirildi(
                        string kullaniciAdi,
                        string lisansNumarasi,
                        string sirketAdi,
                        string evrakSeri,
                        long evrakSira,
                        string evrakTipi,
                        string normalIade)
        {
            bool isValidUser = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
            if (!isValidUser)
                return Unauthorized("Geçersiz kullanıcı adı veya lisans numarası.");

            string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG")) { InitialCatalog = sirketAdi }.ConnectionString;
            // Every row matching all four keys is incremented, so a document stored as several
            // rows gets each of them raised by one in a single statement.
            string query = @"UPDATE CARIHAREKETLER2 
                             SET YAZDIRMASAYISI = YAZDIRMASAYISI + 1 
                             WHERE EVRAKSERI = @EvrakSeri AND EVRAKSIRANO = @EvrakSira 
                             AND EVRAKTIPI = @EvrakTipi 
                             AND NORMALIADE = @NormalIade";

            using (SqlConnection conn = new SqlConnection(connectionString))
            using (SqlCommand cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.AddWithValue("@EvrakSeri", evrakSeri);
                cmd.Parameters.AddWithValue("@EvrakSira", evrakSira);
                cmd.Parameters.AddWithValue("@EvrakTipi", evrakTipi);
                cmd.Parameters.AddWithValue("@NormalIade", normalIade);

                await conn.OpenAsync();
                int rowsAffected = await cmd.ExecuteNonQueryAsync();

                // Any positive count is success. NotFound covers both a key that matches nothing
                // and an update that changes no rows.
                return rowsAffected > 0 ? Ok("Evrak yazdırma sayısı başarıyla güncellendi.") : NotFound("Evrak bulunamadı veya güncellenemedi.");
            }
        }

        /// <summary>
        /// Fetches every column of the caller's own TAHSILAT/MASRAF rows for one series, sequence
        /// number and customer. The result is an empty list when nothing matches.
        /// </summary>
        [HttpGet]
        [Route("GetTahsilatMasrafBySeriSira")]
        public async Task<IActionResult> GetTahsilatMasrafBySeriSira(
            string kullaniciAdi,
            string lisansNumarasi,
            string sirketAdi,
            string evrakSeri,
            long evrakSiraNo,
            string musteriKodu)
        {
            bool isValidUser = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
            if (!isValidUser)
                return Unauthorized("Kullanıcı doğrulaması başarısız.");

            string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG")) { InitialCatalog = sirketAdi }.ConnectionString;
            // SELECT * means the dictionary keys follow whatever columns CARIHAREKETLER2 has. The
            // owner and customer filters keep one user from reading another user's document under
            // the same series and number.
            string query = "SELECT * FROM CARIHAREKETLER2 WHERE EVRAKSERI = @EvrakSeri AND EVRAKSIRANO = @EvrakSiraNo AND EVRAKTIPI IN ('TAHSILAT','MASRAF') AND PLASIYERKODU=@PlasiyerKodu and MUSTERIKODU=@MusteriKodu";

            DataTable table = new DataTable();
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                using (SqlCommand cmd = new SqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@EvrakSeri", evrakSeri);
                    cmd.Parameters.AddWithValue("@EvrakSiraNo", evrakSiraNo);
                    cmd.Parameters.AddWithValue("@PlasiyerKodu", kullaniciAdi);
                    cmd.Parameters.AddWithValue("@MusteriKodu", musteriKodu);

                    await conn.OpenAsync();
                    using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        table.Load(reader);
                        reader.Close();
                        conn.Close();
                    }
                }
            }

            var dt = DataTableToList(table);
            return Ok(dt);
        }


        /// <summary>
        /// Checks credentials against PLASIYERLER in the named company database. It passes when at
        /// least one active row has this user code and license number.
        /// </summary>
        private async Task<bool> AuthenticateUser(string kullaniciAdi, string lisansNumarasi, string sirketAdi)
        {
            string query = "SELECT COUNT(*) FROM PLASIYERLER WHERE PLASIYERKODU = @KullaniciAdi AND LISANSNUMARASI = @LisansNumarasi AND AKTIF = 1";
            string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG")) { InitialCatalog = sirketAdi }.ConnectionString;

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                using (SqlCommand cmd = new SqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);
                    cmd.Parameters.AddWithValue("@LisansNumarasi", lisansNumarasi);

                    await conn.OpenAsync();
                    // COUNT(*) returns a SQL int, so the unboxing cast to int matches. A count of
                    // 0 means unknown user, wrong license or inactive user alike.
                    int count = (int)await cmd.ExecuteScalarAsync();
                    return count > 0;
                }
            }
        }
        /// <summary>
        /// Converts each row into a dictionary keyed by column name so the result serializes as a
        /// JSON array of objects. An empty table gives an empty list, and column order follows the
        /// query.
        /// </summary>
        private List<Dictionary<string, object>> DataTableToList(DataTable table)
        {
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();

            foreach (DataRow row in table.Rows)
            {
                Dictionary<string, object> dict = new Dictionary<string, object>();
                foreach (DataColumn col in table.Columns)
                {
                    // Values are copied as the DataRow holds them, so SQL NULLs stay as
                    // DBNull.Value rather than becoming null.
                    dict[col.ColumnName] = row[col];
                }
                list.Add(dict);
            }

            return list;
        }
    }
}
