/*
 * Inserts one row into the ZIYARET table of the database named by sirketAdi, but only after
 * checking that kullaniciAdi and lisansNumarasi match an active PLASIYERLER row in that same
 * database. Both steps build their connection string from the MOBILTEG configuration entry with
 * the catalog replaced by sirketAdi, so the company name picks the database on one server.
 * KaydetZiyaret authenticates first, then binds every model field as a parameter and runs the
 * insert. It reports the outcome as an IActionResult: 401 when authentication fails, 500 with the
 * exception text on any error, and 200 otherwise.
 */
using DorraTor.Models;
using Microsoft.AspNetCore.Mvc;
using System.Data.SqlClient;
using System.Transactions;

namespace DorraTor.Controllers
{
    /// <summary>
    /// ControllerBase supplies Ok, Unauthorized and StatusCode, which turn the outcome into an
    /// IActionResult without a view.
    /// </summary>
    public class ZiyaretController : ControllerBase
    {
        /// <summary>
        /// Holds the configuration that supplies the MOBILTEG connection string, which both methods
        /// reuse with their own catalog.
        /// </summary>
        private readonly IConfiguration _configuration;

        public ZiyaretController(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// NonAction keeps MVC from routing requests here, so this method is reached only by a
        /// direct call from code that already has a ZiyaretModel and the three credentials.
        /// </summary>
        [NonAction]
        public async Task<IActionResult> KaydetZiyaret(ZiyaretModel ziyaret, string kullaniciAdi, string lisansNumarasi, string sirketAdi)
        {
            try
            {
                // the visit is its own write, outside the transaction of the job that records it
                using var ayri = new TransactionScope(TransactionScopeOption.Suppress, TransactionScopeAsyncFlowOption.Enabled);
                // Authentication runs before any insert, so a rejected caller never writes to
                // ZIYARET; a failure inside this query is caught below and becomes a 500, not a
                // 401.
                bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
                if (!isAuthenticated)
                {
                    return Unauthorized("Kullanıcı doğrulaması başarısız.");
                }

                // Only the catalog changes: for example, a MOBILTEG string with Database=A and
                // sirketAdi "B" connects to catalog B with the same server and login.
                string connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG")) { InitialCatalog = sirketAdi }.ConnectionString;
                string insertQuery = @"INSERT INTO ZIYARET (TARIH, MUSTERIKODU, PLASIYERKODU, BASLANGICSAATI, BITISSAATI, KM, TAMAMLANDIMI, YETKILIISMI, ACIKLAMA, AKTARILDI,
                    EVRAKSERI, EVRAKSIRA, TIPI, EVRAKTIPI, TUTAR, ENLEM, BOYLAM, ZIYARETACIKLAMA, KAYITEDEN, KAYITZAMANI, GUNCELLEYEN, GUNCELLEMEZAMANI)
                    VALUES (@Tarih, @MusteriKodu, @PlasiyerKodu, @BaslangicSaati, @BitisSaati, @KM, @TamamlandiMi, @YetkiliIsmi, @Aciklama, @Aktarildi,
                    @EvrakSeri, @EvrakSira, @Tipi, @EvrakTipi, @Tutar, @Enlem, @Boylam, @ZiyaretAciklama, @KayitEden, @KayitZamani, @Guncelleyen, @GuncellemeZamani)";

                // The connection is opened while the Suppress scope is current, so it does not
                // enlist in any ambient transaction and the insert commits or fails by itself.
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync();
                    using (SqlCommand cmd = new SqlCommand(insertQuery, conn))
                    {
                        // A null value is replaced by DBNull.Value because SqlClient treats a
                        // parameter whose Value is null as not supplied; the cast to object? lets
                        // ?? combine the model value with DBNull.
                        cmd.Parameters.AddWithValue("@Tarih", (object?)ziyaret.Tarih ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@MusteriKodu", (object?)ziyaret.MusteriKodu ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@PlasiyerKodu", (object?)ziyaret.PlasiyerKodu ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@BaslangicSaati", (object?)ziyaret.BaslangicSaati ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@BitisSaati", (object?)ziyaret.BitisSaati ?? DBNull.Value);
                        // Unlike the other fields, a missing KM is stored as 0 rather than NULL,
                        // and the cast makes the parameter a float.
                        cmd.Parameters.AddWithValue("@KM", (double)(ziyaret.KM ?? 0));
                        cmd.Parameters.AddWithValue("@TamamlandiMi", (object?)ziyaret.TamamlandiMi ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@YetkiliIsmi", (object?)ziyaret.YetkiliIsmi ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@Aciklama", (object?)ziyaret.Aciklama ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@Aktarildi", (object?)ziyaret.Aktarildi ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@EvrakSeri", (object?)ziyaret.EvrakSeri ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@EvrakSira", (object?)ziyaret.EvrakSira ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@Tipi", (object?)ziyaret.Tipi ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@EvrakTipi", (object?)ziyaret.EvrakTipi ?? DBNull.Value);
                        // A missing Tutar is likewise stored as 0 rather than NULL.
                        cmd.Parameters.AddWithValue("@Tutar", ziyaret.Tutar ?? 0);
                        cmd.Parameters.AddWithValue("@Enlem", (object?)ziyaret.Enlem ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@Boylam", (object?)ziyaret.Boylam ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@ZiyaretAciklama", (object?)ziyaret.ZiyaretAciklama ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@KayitEden", (object?)ziyaret.KayitEden ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@KayitZamani", (object?)ziyaret.KayitZamani ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@Guncelleyen", (object?)ziyaret.Guncelleyen ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@GuncellemeZamani", (object?)ziyaret.GuncellemeZamani ?? DBNull.Value);

                        // The affected-row count is not checked; success means only that no
                        // exception was thrown.
                        await cmd.ExecuteNonQueryAsync();
                    }
                }

                return Ok("Ziyaret kaydedildi.");
            }
            catch (Exception ex)
            {
                // Every exception, from the connection, the authentication query or the insert,
                // ends here and its message is returned to the caller in the 500 body.
                return StatusCode(500, "Ziyaret kaydedilemedi: " + ex.Message);
            }
        }

        /// <summary>
        /// Counts active PLASIYERLER rows whose PLASIYERKODU equals kullaniciAdi and whose
        /// LISANSNUMARASI equals lisansNumarasi in the company's database; one or more matching
        /// rows gives true, none gives false.
        /// </summary>
        private async Task<bool> AuthenticateUser(string kullaniciAdi, string lisansNumarasi, string sirketAdi)
        {
            const string query = "SELECT COUNT(*) FROM PLASIYERLER WHERE PLASIYERKODU = @KullaniciAdi AND LISANSNUMARASI = @LisansNumarasi AND AKTIF = 1";
            var connectionString = new SqlConnectionStringBuilder(_configuration.GetConnectionString("MOBILTEG")) { InitialCatalog = sirketAdi }.ConnectionString;

            using (var conn = new SqlConnection(connectionString))
            {
                using (var cmd = new SqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);
                    cmd.Parameters.AddWithValue("@LisansNumarasi", lisansNumarasi);
                    await conn.OpenAsync();
                    // COUNT(*) comes back as an int, which makes the cast valid; a count of 2 from
                    // duplicate rows still authenticates.
                    int count = (int)await cmd.ExecuteScalarAsync();
                    return count > 0;
                }
            }
        }
    }
}
