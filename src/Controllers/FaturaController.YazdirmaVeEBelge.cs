/*
 * Invoice and dispatch-document endpoints for printing counts, e-document number counters and
 * saving proforma lines, plus a helper that recomputes an invoice master's totals from its line
 * rows. Each public endpoint first checks the caller with AuthenticateUser, then builds a
 * per-company connection string with GetSirketConnectionString and runs one parameterised command
 * on its own connection. The totals helper instead runs on a connection the caller supplies.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using DorraTor.Models;

namespace DorraTor.Controllers
{
    public partial class FaturaController : ControllerBase
    {
        /// <summary>
        /// Takes the configured MOBILTEG connection string and swaps the text MOBILTEG for the
        /// company name in every string-valued key. For example, a database name of MOBILTEG
        /// becomes the given sirketAdi. The match is case-sensitive, so keys holding other
        /// spellings are left as they are.
        /// </summary>
        private string GetSirketConnectionString(string sirketAdi)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = _configuration.GetConnectionString("MOBILTEG") };
            // The keys are copied to a list first, because assigning to builder[key] while
            // enumerating builder.Keys directly would change the collection being walked.
            foreach (string key in builder.Keys.Cast<string>().ToList())
            {
                // Values that are not strings fail the pattern match and are skipped.
                if (builder[key] is string value && value.Contains("MOBILTEG"))
                {
                    builder[key] = value.Replace("MOBILTEG", sirketAdi);
                }
            }
            return builder.ConnectionString;
        }

        /// <summary>
        /// Rewrites the summary totals of one FATURAMASTER2 row from the sums of its STOKHAR2
        /// lines. It runs on the caller's connection and does not open it, so the connection must
        /// already be open.
        /// </summary>
        private async Task UpdateEvrakFaturaMasterByEvrakDetayaGoreAsync(SqlConnection conn, FaturaDetayModel faturaDetay)
        {
            // The inner query sums lines per series, number, type, customer and return flag, and
            // the INNER JOIN leaves a master row with no lines untouched. Undiscounted totals are
            // rebuilt from quantity times price, so a line with MIKTAR 2, FIYAT 50 and KDVORANI 20
            // gives 100 net, 20 VAT and 120 gross. Each line's VAT goes into the KDV1 to KDV5
            // bucket whose rate equals its own. A line at a rate not in KDVORANLARI adds to
            // KDVTUTARI but to none of the buckets, and the scalar subqueries require KDVORANLARI
            // to hold a single row.
            string updateQuery = @"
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
FROM FATURAMASTER2 TM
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
    FROM STOKHAR2 D WHERE D.EVRAKTIPI = @EvrakTipi
    GROUP BY D.EVRAKSERI, D.EVRAKSIRA, D.TIPI, D.MUSTERIKODU, D.NORMALIADE
) AS DSUM ON 
    TM.EVRAKSERI = DSUM.EVRAKSERI AND 
    TM.EVRAKSIRA = DSUM.EVRAKSIRA AND 
    TM.TIPI = DSUM.TIPI AND 
    TM.MUSTERIKODU = DSUM.MUSTERIKODU AND 
    TM.NORMALIADE = DSUM.NORMALIADE
WHERE TM.EVRAKSERI = @DocumentSerial AND TM.EVRAKSIRA = @DocumentNumber AND TM.EVRAKTIPI = @EvrakTipi AND TM.TIPI = @AlisSatisTipi AND TM.MUSTERIKODU=@MusteriKodu";

            using (SqlCommand cmd = new SqlCommand(updateQuery, conn))
            {
                // The customer code and AlisSatisTipi narrow the outer WHERE to one master. The
                // same EvrakTipi value filters both the lines and the master.
                cmd.Parameters.AddWithValue("@DocumentSerial", faturaDetay.EvrakSeri);
                cmd.Parameters.AddWithValue("@DocumentNumber", faturaDetay.EvrakSira);
                cmd.Parameters.AddWithValue("@MusteriKodu", faturaDetay.MusteriKodu);
                cmd.Parameters.AddWithValue("@AlisSatisTipi", faturaDetay.Tipi);
                cmd.Parameters.AddWithValue("@EvrakTipi", faturaDetay.EvrakTipi);
               
                await cmd.ExecuteNonQueryAsync();
            }
        }
        /// <summary>
        /// Adds one to the print count of a document in three tables at once: dispatch master,
        /// stock lines and invoice master. The rows are identified by series, number,
        /// purchase/sales type, document type and normal/return flag.
        /// </summary>
        [HttpPost("SetEvrakYazdirildi")]
        public async Task<IActionResult> SetEvrakYazdirildi(string kullaniciAdi, string lisansNumarasi, string sirketAdi, string evrakSeri, long evrakSira, string alisSatisTipi, string evrakTipi, string normalIade)
        {

            bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
            if (!isAuthenticated)
            {
                // An authentication failure returns 401 before any connection is opened.
                return Unauthorized("Geçersiz kullanıcı adı veya lisans numarası.");
            }

            string connectionString = GetSirketConnectionString(sirketAdi);

            // The three UPDATE statements run as one batch with the same parameters, so a document
            // that exists only as a dispatch or only as an invoice still gets its matching rows
            // incremented.
            string updateQuery = @"UPDATE IRSALIYEMASTER2 
                             SET YAZDIRMASAYISI = YAZDIRMASAYISI + 1 
                             WHERE EVRAKSERI = @EvrakSeri AND EVRAKSIRA = @EvrakSira 
                             AND TIPI = @AlisSatisTipi AND EVRAKTIPI = @EvrakTipi 
                             AND NORMALIADE = @NormalIade ; UPDATE STOKHAR2 
                             SET YAZDIRMASAYISI = YAZDIRMASAYISI + 1 
                             WHERE EVRAKSERI = @EvrakSeri AND EVRAKSIRA = @EvrakSira 
                             AND TIPI = @AlisSatisTipi AND EVRAKTIPI = @EvrakTipi 
                             AND NORMALIADE = @NormalIade ; UPDATE FATURAMASTER2 
                             SET YAZDIRMASAYISI = YAZDIRMASAYISI + 1 
                             WHERE EVRAKSERI = @EvrakSeri AND EVRAKSIRA = @EvrakSira 
                             AND TIPI = @AlisSatisTipi AND EVRAKTIPI = @EvrakTipi 
                             AND NORMALIADE = @NormalIade";

            using (var conn = new SqlConnection(connectionString))
            {
                using (var cmd = new SqlCommand(updateQuery, conn))
                {
                    cmd.Parameters.AddWithValue("@EvrakSeri", evrakSeri);
                    cmd.Parameters.AddWithValue("@EvrakSira", evrakSira);
                    cmd.Parameters.AddWithValue("@AlisSatisTipi", alisSatisTipi);
                    cmd.Parameters.AddWithValue("@EvrakTipi", evrakTipi);
                    cmd.Parameters.AddWithValue("@NormalIade", normalIade);

                    await conn.OpenAsync();
                    // For a batch, the count is the sum of rows changed by all three statements.
                    // For example, one dispatch master, three stock lines and one invoice master
                    // give 5. Any match at all yields Ok, and NotFound is returned only when none
                    // of the tables had the document.
                    int result = await cmd.ExecuteNonQueryAsync();

                    return result > 0 ? Ok("Evrak yazdırma sayısı başarıyla güncellendi.") : NotFound("Evrak bulunamadı veya güncellenemedi.");
                }
            }
        }

        /// <summary>
        /// Stores evrakSira as the current number in the FISNO counter row for the given series,
        /// document type, purchase/sales type, return flag and e-document type. Only rows with
        /// OZELKOD 'R' are touched.
        /// </summary>
        [HttpPost("SetEBelgeFisNo")]
        public async Task<IActionResult> SetEBelgeFisNo(string kullaniciAdi, string lisansNumarasi, string sirketAdi, string evrakSeri, long evrakSira, string alisSatisTipi, string evrakTipi, string normalIade, string belgeTuru)
        {

            bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
            if (!isAuthenticated)
            {
                return Unauthorized("Geçersiz kullanıcı adı veya lisans numarası.");
            }

            string connectionString = GetSirketConnectionString(sirketAdi);

            // The counter is set to the supplied number rather than incremented, so the caller
            // decides the value.
            string updateQuery = @"UPDATE FISNO SET EVRAKSIRA=@EvrakSira WHERE EVRAKSERI = @EvrakSeri AND EVRAKTIPI=@EvrakTipi AND TIPI = @AlisSatisTipi AND NORMALIADE=@NormalIade AND BELGETURU=@BelgeTuru AND OZELKOD='R'";

            using (var conn = new SqlConnection(connectionString))
            {
                using (var cmd = new SqlCommand(updateQuery, conn))
                {
                    cmd.Parameters.AddWithValue("@EvrakSeri", evrakSeri);
                    cmd.Parameters.AddWithValue("@EvrakSira", evrakSira);
                    cmd.Parameters.AddWithValue("@AlisSatisTipi", alisSatisTipi);
                    cmd.Parameters.AddWithValue("@EvrakTipi", evrakTipi);
                    cmd.Parameters.AddWithValue("@NormalIade", normalIade);
                    cmd.Parameters.AddWithValue("@BelgeTuru", belgeTuru);

                    await conn.OpenAsync();
                    int result = await cmd.ExecuteNonQueryAsync();

                    // Zero affected rows, meaning no matching counter row, is reported as
                    // NotFound.
                    return result > 0 ? Ok("E Belge Fisno başarıyla güncellendi.") : NotFound("Evrak bulunamadı veya güncellenemedi.");
                }
            }
        }

        /// <summary>
        /// Steps the FISNO counter back by one, but only when its current value equals the number
        /// being removed. For example, a counter at 57 with evrakSira 57 becomes 56. With evrakSira
        /// 55 nothing matches and NotFound is returned, so only the latest number can be released.
        /// </summary>
        [HttpPost("SetEBelgeFisNoIsDeleted")]
        public async Task<IActionResult> SetEBelgeFisNoIsDeleted(string kullaniciAdi, string lisansNumarasi, string sirketAdi, string evrakSeri, long evrakSira, string alisSatisTipi, string evrakTipi, string normalIade, string belgeTuru)
        {

            bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
            if (!isAuthenticated)
            {
                return Unauthorized("Geçersiz kullanıcı adı veya lisans numarası.");
            }

            string connectionString = GetSirketConnectionString(sirketAdi);

            // The EVRAKSIRA = @EvrakSira condition is what limits the rollback to the most recent
            // number.
            string updateQuery = @"UPDATE FISNO SET EVRAKSIRA=@EvrakSira-1 WHERE EVRAKSERI = @EvrakSeri AND EVRAKSIRA = @EvrakSira AND EVRAKTIPI=@EvrakTipi AND TIPI = @AlisSatisTipi AND NORMALIADE=@NormalIade AND BELGETURU=@BelgeTuru AND OZELKOD='R'";

            using (var conn = new SqlConnection(connectionString))
            {
                using (var cmd = new SqlCommand(updateQuery, conn))
                {
                    cmd.Parameters.AddWithValue("@EvrakSeri", evrakSeri);
                    cmd.Parameters.AddWithValue("@EvrakSira", evrakSira);
                    cmd.Parameters.AddWithValue("@AlisSatisTipi", alisSatisTipi);
                    cmd.Parameters.AddWithValue("@EvrakTipi", evrakTipi);
                    cmd.Parameters.AddWithValue("@NormalIade", normalIade);
                    cmd.Parameters.AddWithValue("@BelgeTuru", belgeTuru);

                    await conn.OpenAsync();
                    int result = await cmd.ExecuteNonQueryAsync();

                    return result > 0 ? Ok("E Belge Fisno başarıyla güncellendi.") : NotFound("Evrak bulunamadı veya güncellenemedi.");
                }
            }
        }

        /// <summary>
        /// Sends one document line to the sp_mbt_SaveProformaAndroid stored procedure with its
        /// header values repeated, so every line of a document is a separate call.
        /// </summary>
        [HttpPost("EvrakKaydetSp")]
        public async Task<IActionResult> EvrakKaydetSp(string kullaniciAdi, string lisansNumarasi, string sirketAdi, string EvrakSeri, long EvrakSira, DateTime Tarih, DateTime TeslimTarihi, string Tipi, string Cinsi, int Sirano, string MusteriKodu, string StokKodu, double Fiyat, double Miktar, string BirimKodu, double AraToplam, double Iskonto1, double Iskonto2, double Iskonto3, double Iskonto4, double KdvOrani, double KdvToplami, string Aciklama, string Aciklama2, int DepoKodu, string DovizTipi, string OzelKod, int AdresNo, double Enlem, double Boylam)
        {

            // The authentication call sits outside the try block, so an exception it throws is not
            // turned into a BadRequest.
            bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
            if (!isAuthenticated)
            {
                return Unauthorized("Kullanıcı doğrulaması başarısız.");
            }

            try
            {
                using (SqlConnection conn = new SqlConnection(GetSirketConnectionString(sirketAdi)))
                {
                    await conn.OpenAsync();
                    using (SqlCommand cmd = new SqlCommand("sp_mbt_SaveProformaAndroid", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        // Empty or null optional strings are sent as DBNull, so the procedure
                        // receives NULL instead of an empty string. The same applies to the type,
                        // kind, descriptions, currency and special code below.
                        cmd.Parameters.AddWithValue("@DocumentSerial", !string.IsNullOrEmpty(EvrakSeri) ? EvrakSeri : (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@DocumentNumber", EvrakSira);
                        // Tarih is sent as both @FicheDate and @DocumentDate.
                        cmd.Parameters.AddWithValue("@FicheDate", Tarih);
                        cmd.Parameters.AddWithValue("@DeliveryDate", TeslimTarihi);
                        cmd.Parameters.AddWithValue("@FicheType", !string.IsNullOrEmpty(Tipi) ? Tipi : (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@sip_cins", !string.IsNullOrEmpty(Cinsi) ? Cinsi : (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@FicheLineNumber", Sirano);
                        cmd.Parameters.AddWithValue("@DocumentDate", Tarih);
                        // The authenticated user name doubles as the salesman code.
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
                        // Only four line discounts are accepted, so the fifth and sixth discount
                        // parameters are always zero.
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

                        // Success depends only on the procedure not throwing, because its
                        // affected-row count is ignored.
                        await cmd.ExecuteNonQueryAsync();
                    }
                }

                return Ok("Irsaliye başarıyla kaydedildi.");
            }
            catch (Exception ex)
            {
                // Any failure while connecting or running the procedure comes back as 400 with the
                // exception message appended.
                return BadRequest("Irsaliye kaydedilemedi: " + ex.Message);
            }
        }
    }
}
