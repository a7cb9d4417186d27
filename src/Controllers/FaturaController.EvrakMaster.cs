/*
 * Serves an authenticated GET endpoint that looks up one header row in IRSALIYEMASTER2 and returns
 * it as a FaturaMasterModel. The row is joined with MUSTERI to pick up the customer's UNVAN. The
 * caller is checked with AuthenticateUser first, and the company name then selects the database
 * through GetSirketConnectionString, so both calls must succeed before any query runs. A row is
 * returned only if all six filter values match it. No match gives 404, failed authentication gives
 * 401, and any exception gives 500.
 */
using DorraTor.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using System;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace DorraTor.Controllers
{
    public partial class FaturaController : ControllerBase
    {
        /// <summary>
        /// All nine values come from the query string. The first three identify the caller and
        /// company, and the other six must all match a single document row.
        /// </summary>
        [HttpGet("GetEvrakMaster")]
        public async Task<IActionResult> GetEvrakMaster(string kullaniciAdi, string lisansNumarasi, string sirketAdi, string evrakSeri, long? evrakSira, string musteriKodu, string alisSatisTipi, string evrakTipi, string normalIade)
        {
            // The try covers authentication and the connection-string lookup as well as the query,
            // so a failure in any of them becomes the same 500 response.
            try
            {
                // This must run before the connection is built, because sirketAdi both
                // authenticates the caller and chooses which database is opened.
                bool isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
                if (!isAuthenticated)
                {
                    return Unauthorized("Kullanıcı doğrulaması başarısız.");
                }
                // Each company name resolves to its own connection string, so identical keys can
                // return different rows for different companies.
                string connectionString = GetSirketConnectionString(sirketAdi);

                using (var connection = new SqlConnection(connectionString))
                {
                    await connection.OpenAsync();

                    // The comma join with the MUSTERIKODU condition acts as an inner join. A
                    // document whose customer code has no MUSTERI row is not returned and produces
                    // a 404. Under default ANSI_NULLS, a null parameter never satisfies "=", so a
                    // missing evrakSira also ends in 404.
                    var query = @"SELECT EM.*,M.UNVAN FROM IRSALIYEMASTER2 EM,MUSTERI M
                     WHERE EM.MUSTERIKODU=M.MUSTERIKODU AND EM.EVRAKSERI = @evrakSeri 
                     AND EM.EVRAKSIRA = @evrakSira and EM.MUSTERIKODU=@MusteriKodu and EM.TIPI=@AlisSatisTipi  AND EM.EVRAKTIPI=@EvrakTipi and EM.NORMALIADE=@NormalIade";

                    using var command = new SqlCommand(query, connection);
                    // The string arguments get no DBNull substitution. If one is absent from the
                    // request it reaches the command as null, SqlClient reports that parameter as
                    // not supplied, and the catch turns this into a 500.
                    command.Parameters.AddWithValue("@evrakSeri", evrakSeri);
                    // The cast to object? lets ?? combine the nullable long with DBNull.Value,
                    // which is how SqlClient represents a SQL NULL parameter.
                    command.Parameters.AddWithValue("@evrakSira", (object?)evrakSira ?? DBNull.Value);
                    command.Parameters.AddWithValue("@MusteriKodu", musteriKodu);
                    command.Parameters.AddWithValue("@AlisSatisTipi", alisSatisTipi);
                    command.Parameters.AddWithValue("@EvrakTipi", evrakTipi);
                    command.Parameters.AddWithValue("@NormalIade", normalIade);

                    using var reader = await command.ExecuteReaderAsync();
                    // HasRows is checked before reading so an empty result returns 404 instead of
                    // a 200 with a null body.
                    if (!reader.HasRows)
                    {
                        return NotFound("Belirtilen kritere uygun IrsaliyeMaster kaydı bulunamadı.");
                    }


                    // This stays null only if no row is read, which the HasRows check above
                    // already excludes.
                    FaturaMasterModel faturaMaster = null;
                    // Each row replaces the previous model, so if several rows match all six
                    // filters, only the last one read is returned.
                    while (await reader.ReadAsync())
                    {
                        // Text columns use ToString, which turns a DB NULL into an empty string
                        // rather than null. The "as" casts yield null both for DB NULL and when
                        // the column's runtime type differs from the target. For example, an int
                        // EVRAKSIRA column would map to null, not to a long. Convert.ToInt32 on a
                        // NULL ID throws, and any column name absent from the result set throws
                        // too. Both cases end in the 500 handler.
                        faturaMaster = new FaturaMasterModel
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

                    // The model is sent with status 200 and serialized by the framework's
                    // configured output formatter.
                    return Ok(faturaMaster);
                }
            }
            catch (Exception ex)
            {
                // The exception message is appended to a fixed prefix and returned as the 500
                // body. This covers authentication errors, connection failures, SQL errors and
                // mapping errors alike.
                return StatusCode(500, "Sunucu hatası: " + ex.Message);
            }
        }
    }

}
