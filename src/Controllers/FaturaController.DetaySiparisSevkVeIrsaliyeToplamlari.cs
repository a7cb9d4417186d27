/*
 * Saves one sales-order shipment line as a STOKHAR2 detail row and then recomputes the totals of
 * its IRSALIYEMASTER2 header from every detail row that shares its keys.
 * InsertEvrakDetaySiparisSevkAsync takes line totals the caller has already worked out and writes
 * them along with values taken straight from the request. The two update methods run the same
 * aggregate SQL and differ only in the request type they accept. They must run after all of a
 * document's lines are inserted, because the header totals are read back from STOKHAR2 rather than
 * passed in. Each method takes an open SqlConnection and does not manage a transaction itself.
 */
using DorraTor.Models;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace DorraTor.Controllers
{
    public partial class FaturaController : ControllerBase
    {
        /// <summary>
        /// Writes one detail row and computes none of the line amounts itself: subtotal, VAT, grand
        /// total and ÖTV values arrive as arguments and are stored as given. The row's EVRAKSERI,
        /// EVRAKSIRA, TIPI, MUSTERIKODU, NORMALIADE and EVRAKTIPI are the keys the header update
        /// later groups and filters on. So these values must match the header's values exactly, or
        /// the line is left out of the header totals.
        /// </summary>
        private async Task InsertEvrakDetaySiparisSevkAsync(SqlConnection conn, FaturaKaydetSiparisSevkRequest request, double satirAraToplam, double satirKdvTutari, double satirGenelToplam, double otvTutari, double otvVergi)
        {
            // Several columns reuse one parameter. @Fiyat fills FIYAT, BIRIMFIYAT and
            // DOVIZLIFIYAT, and @StokKodu fills STOKKODU and ANASTOKKODU. @FicheDate fills TARIH
            // and IRSALIYETARIHI, @DovizTipi fills DOVIZTIPI and DOVIZKODU, @KosulKodu fills
            // KOSULKODU and KAMPANYAKODU, and @DetayGuid fills TAKIPNO and DETAYGUID. Columns
            // written as literals get fixed defaults: flags are 0, codes are '' or '0', and
            // KAYITEDEN is 'API'. KAYITZAMANI and GUNCELLEMEZAMANI come from the database server
            // clock through GETDATE().
            string query = @"
   INSERT INTO STOKHAR2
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
    MIKTAR,MIKTAR2,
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
    @Miktar2, -- MIKTAR2    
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
    @TeslimMiktar, -- TESLIMMIKTAR
    '0', -- SUBEKODU
    @OdemeTipi, -- ODEMETIPI
    '0', -- SEVKMUSTERIKODU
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

            // Every placeholder in the INSERT needs a matching parameter, or execution fails.
            // AddWithValue infers each SQL type from the .NET type of the value.
            using (var cmd = new SqlCommand(query, conn))
            {
                // The fiche number is built from the serial and sequence and written back onto the
                // request, so code that reads request.FisNo after this call sees the same value
                // that was stored.
                request.FisNo = request.EvrakSeri + request.EvrakSira;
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
                // MIKTAR2 is always stored as zero for these lines.
                cmd.Parameters.AddWithValue("@Miktar2", 0d);
                // The delivered quantity is set to the full line quantity, so each line is
                // recorded as fully delivered when it is saved.
                cmd.Parameters.AddWithValue("@TeslimMiktar", request.Miktar);
                cmd.Parameters.AddWithValue("@Fiyat", request.Fiyat);
                cmd.Parameters.AddWithValue("@BirimKodu", request.BirimKodu);
                cmd.Parameters.AddWithValue("@Iskonto1", request.Iskonto1);
                cmd.Parameters.AddWithValue("@Iskonto2", request.Iskonto2);
                cmd.Parameters.AddWithValue("@Iskonto3", request.Iskonto3);
                cmd.Parameters.AddWithValue("@Iskonto4", request.Iskonto4);
                cmd.Parameters.AddWithValue("@Iskonto5", request.IskontoM);
                cmd.Parameters.AddWithValue("@DepoKodu", request.DepoKodu);
                // The target warehouse is always the string "0" here.
                cmd.Parameters.AddWithValue("@HedefDepo", "0");
                // The salesperson code is filled from the request's user name.
                cmd.Parameters.AddWithValue("@PlasiyerKodu", request.KullaniciAdi);
                cmd.Parameters.AddWithValue("@SiraNo", request.SiraNo);
                cmd.Parameters.AddWithValue("@KdvOrani", request.SatirKdvOrani);
                cmd.Parameters.AddWithValue("@KdvToplami", satirKdvTutari);
                cmd.Parameters.AddWithValue("@AraToplam", satirAraToplam);
                cmd.Parameters.AddWithValue("@GenelToplam", satirGenelToplam);
                cmd.Parameters.AddWithValue("@Aciklama", request.Aciklama);
                cmd.Parameters.AddWithValue("@DovizTipi", request.DovizTipi);
                cmd.Parameters.AddWithValue("@DovizKuru", request.DovizKuru);
                // DOVIZTUTARI takes the request's line total as given; it is not computed from the
                // exchange rate in this method.
                cmd.Parameters.AddWithValue("@DovizTutari", request.SatirToplami);
                // A null OzelKod is replaced with an empty string rather than sent as null.
                cmd.Parameters.AddWithValue("@OzelKod", request.OzelKod ?? "");

                // Each discount amount is taken as already computed by the caller. The fifth one
                // comes from SatirIskontoToplamiM and lands in ISKONTOMTUTAR.
                cmd.Parameters.AddWithValue("@Iskonto1Tutar", request.SatirIskontoToplami1);
                cmd.Parameters.AddWithValue("@Iskonto2Tutar", request.SatirIskontoToplami2);
                cmd.Parameters.AddWithValue("@Iskonto3Tutar", request.SatirIskontoToplami3);
                cmd.Parameters.AddWithValue("@Iskonto4Tutar", request.SatirIskontoToplami4);
                cmd.Parameters.AddWithValue("@Iskonto5Tutar", request.SatirIskontoToplamiM);
                // The stored discount total is the plain sum of the five amounts. For example, 5 +
                // 3 + 0 + 0 + 2 gives 10.
                cmd.Parameters.AddWithValue("@IskontoToplami", request.SatirIskontoToplami1 +
                    request.SatirIskontoToplami2 +
                    request.SatirIskontoToplami3 +
                    request.SatirIskontoToplami4 +
                    request.SatirIskontoToplamiM);
                // @Otv receives the ÖTV rate argument (otvVergi), and @OtvToplami receives the ÖTV
                // amount (otvTutari).
                cmd.Parameters.AddWithValue("@Otv", otvVergi);
                cmd.Parameters.AddWithValue("@OtvToplami", otvTutari);
                cmd.Parameters.AddWithValue("@MasterGuid", request.MasterGuid);
                cmd.Parameters.AddWithValue("@DetayGuid", request.DetayGuid);
                // ZAMAN is filled from the request's MobiltegZaman value.
                cmd.Parameters.AddWithValue("@MobiltegZaman", request.MobiltegZaman);
                cmd.Parameters.AddWithValue("@EvrakTipi", request.EvrakTipi);
                cmd.Parameters.AddWithValue("@AlisSatisTipi", request.AlisSatisTipi);
                cmd.Parameters.AddWithValue("@GirisCikisTipi", request.GirisCikisTipi);
                cmd.Parameters.AddWithValue("@NormalIade", request.NormalIade);
                cmd.Parameters.AddWithValue("@KosulKodu", request.KosulKodu);
                // This inserts exactly one row per call; the affected-row count is not checked.
                // Any SQL error comes out as an exception from the awaited call.
                await cmd.ExecuteNonQueryAsync();
            }
        }
        /// <summary>
        /// Same recalculation as UpdateEvrakMasterSiparisSevkAsync, but taking a
        /// FaturaKaydetRequest; only EvrakSeri, EvrakSira, MusteriKodu, AlisSatisTipi and EvrakTipi
        /// are read from it.
        /// </summary>
        private async Task UpdateEvrakMasterAsync(SqlConnection conn, FaturaKaydetRequest request)
        {
            // The derived table sums every STOKHAR2 row of the given EVRAKTIPI, grouped per
            // serial, sequence, TIPI, customer and NORMALIADE. The outer WHERE then narrows the
            // update to one document. Because of the INNER JOIN, a header with no matching detail
            // rows is not touched and keeps its old totals. NORMALIADE is matched but not
            // filtered, so headers differing only by it each get their own group's sums. The
            // undiscounted figures use quantity times price. For example, MIKTAR 2, FIYAT 50 and
            // KDVORANI 20 give 100, 20 and 120. Each KDVn bucket adds a line's VAT only when its
            // rate equals that column of KDVORANLARI, so a rate matching none of the five falls
            // into no bucket.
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
FROM IRSALIYEMASTER2 TM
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
    FROM STOKHAR2 D WHERE D.EVRAKTIPI = @EvrakTipi
    GROUP BY D.EVRAKSERI, D.EVRAKSIRA, D.TIPI, D.MUSTERIKODU, D.NORMALIADE
) AS DSUM ON 
    TM.EVRAKSERI = DSUM.EVRAKSERI AND 
    TM.EVRAKSIRA = DSUM.EVRAKSIRA AND 
    TM.TIPI = DSUM.TIPI AND 
    TM.MUSTERIKODU = DSUM.MUSTERIKODU AND 
    TM.NORMALIADE = DSUM.NORMALIADE
WHERE TM.EVRAKSERI = @DocumentSerial AND TM.EVRAKSIRA = @DocumentNumber AND TM.EVRAKTIPI = @EvrakTipi AND TM.TIPI = @AlisSatisTipi AND TM.MUSTERIKODU=@MusteriKodu";

            // Binding @EvrakTipi once serves both the inner filter on detail rows and the outer
            // filter on the header.
            using (var cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.AddWithValue("@DocumentSerial", request.EvrakSeri);
                cmd.Parameters.AddWithValue("@DocumentNumber", request.EvrakSira);
                cmd.Parameters.AddWithValue("@MusteriKodu", request.MusteriKodu);
                cmd.Parameters.AddWithValue("@AlisSatisTipi", request.AlisSatisTipi);
                cmd.Parameters.AddWithValue("@EvrakTipi", request.EvrakTipi);
                // The number of updated rows is not checked, so a document with no header or no
                // lines finishes without error.
                await cmd.ExecuteNonQueryAsync();
            }
        }
        /// <summary>
        /// Runs the identical header recalculation for the sales-order shipment flow. Call it after
        /// InsertEvrakDetaySiparisSevkAsync has written every line, so KALEMADEDI and the sums
        /// include them. KALEMADEDI counts detail rows with a non-null ID.
        /// </summary>
        private async Task UpdateEvrakMasterSiparisSevkAsync(SqlConnection conn, FaturaKaydetSiparisSevkRequest request)
        {
            // SHGENELTOPLAM is recomputed as subtotal plus VAT minus the five discount amounts,
            // while GENELTOPLAM is the sum of the stored line grand totals. The two can differ if
            // the caller's line totals were computed another way. URUNISKONTOSUTOPLAMI and
            // EVRAKISKONTOTOPLAMI use the same sum of all five discounts, and
            // MUSTERIISKONTOTOPLAMI counts only ISKONTOMTUTAR. Each (SELECT KDVn FROM KDVORANLARI)
            // is a scalar subquery, so SQL Server raises an error if that table holds more than
            // one row.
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
FROM IRSALIYEMASTER2 TM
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
    FROM STOKHAR2 D WHERE D.EVRAKTIPI = @EvrakTipi
    GROUP BY D.EVRAKSERI, D.EVRAKSIRA, D.TIPI, D.MUSTERIKODU, D.NORMALIADE
) AS DSUM ON 
    TM.EVRAKSERI = DSUM.EVRAKSERI AND 
    TM.EVRAKSIRA = DSUM.EVRAKSIRA AND 
    TM.TIPI = DSUM.TIPI AND 
    TM.MUSTERIKODU = DSUM.MUSTERIKODU AND 
    TM.NORMALIADE = DSUM.NORMALIADE
WHERE TM.EVRAKSERI = @DocumentSerial AND TM.EVRAKSIRA = @DocumentNumber AND TM.EVRAKTIPI = @EvrakTipi AND TM.TIPI = @AlisSatisTipi AND TM.MUSTERIKODU=@MusteriKodu";

            // The parameters match the key values the insert method wrote, so the same request
            // that saved the lines selects their header here.
            using (var cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.AddWithValue("@DocumentSerial", request.EvrakSeri);
                cmd.Parameters.AddWithValue("@DocumentNumber", request.EvrakSira);
                cmd.Parameters.AddWithValue("@MusteriKodu", request.MusteriKodu);
                cmd.Parameters.AddWithValue("@AlisSatisTipi", request.AlisSatisTipi);
                cmd.Parameters.AddWithValue("@EvrakTipi", request.EvrakTipi);
                await cmd.ExecuteNonQueryAsync();
            }
        }
    }

}
