/*
 * Saves one invoice as two rows over the caller's already open SqlConnection: first a header row
 * in FATURAMASTER2, then a matching account-movement row in CARIHAREKETLER2. The caller passes in
 * the discounted subtotal, VAT and grand total, plus a total for each of the five VAT rates. The
 * undiscounted totals, the line-discount sum and the currency amounts are worked out here from the
 * request. Both rows carry the same FisNo, built from EvrakSeri and EvrakSira, and the same
 * MasterGuid, and these two values link them. The second insert runs only if the first one
 * completes without throwing.
 */
using DorraTor.Models;
using Microsoft.AspNetCore.Mvc;
using System.Data.SqlClient;

namespace DorraTor.Controllers
{
    public partial class FaturaController : ControllerBase
    {
         
        /// <summary>
        /// The five evrakKdvNToplami values go into KDV1TOPLAM to KDV5TOPLAM, next to the rates
        /// from request.Kdv1 to Kdv5. The three satir values fill both the plain and the
        /// SH-prefixed totals of the header.
        /// </summary>
        private async Task InsertEvrakFaturaMasterAsync(SqlConnection conn, FaturaKaydetRequest request, double evrakKdv1Toplami, double evrakKdv2Toplami, double evrakKdv3Toplami, double evrakKdv4Toplami, double evrakKdv5Toplami, double satirAraToplam, double satirKdvTutari, double satirGenelToplam)
        {
            // Each column lines up by position with the named placeholder below it, and TIPI takes
            // @AlisSatisTipi. If you add a column here, you must also add its parameter, or SQL
            // Server rejects the statement because the variable is undeclared.
            string sqlMaster = @"
        INSERT INTO FATURAMASTER2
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

            // The connection must already be open, or ExecuteNonQueryAsync throws. The command is
            // disposed when the method returns.
            using var cmd = new SqlCommand(sqlMaster, conn);

            // Parametreleri ekle
            request.FisNo = request.EvrakSeri + request.EvrakSira.ToString();
            // The line above overwrites whatever FisNo the caller sent with series plus sequence.
            // For example, EvrakSeri "A" and EvrakSira 125 give "A125", and the caller's request
            // object keeps this new value.
            cmd.Parameters.AddWithValue("@EvrakSeri", request.EvrakSeri);
            cmd.Parameters.AddWithValue("@EvrakSira", request.EvrakSira);
            // AddWithValue takes the SQL type from the runtime value. A null reference is treated
            // as a parameter that was not supplied, and the insert fails; of the string fields
            // only OzelKod is turned into an empty string first.
            cmd.Parameters.AddWithValue("@MusteriKodu", request.MusteriKodu);
            cmd.Parameters.AddWithValue("@AlisSatisTipi", request.AlisSatisTipi);
            cmd.Parameters.AddWithValue("@FisNo", request.FisNo);
            cmd.Parameters.AddWithValue("@Tarih", request.EvrakTarihi);
            cmd.Parameters.AddWithValue("@OdemeTarihi", request.OdemeTarihi);
            // The customer-level and document-level discount totals are fixed at zero. Only the
            // line discounts below are summed.
            cmd.Parameters.AddWithValue("@MalFazlasiKdv", 0);
            cmd.Parameters.AddWithValue("@MusteriIskontoToplami", 0);
            cmd.Parameters.AddWithValue("@EvrakIskontoToplami", 0);
            // Adds up the five line-discount totals. For example, 10 + 5 + 0 + 0 + 2.5 gives 17.5.
            cmd.Parameters.AddWithValue("@UrunIskontosuToplami", (request.SatirIskontoToplami1 + request.SatirIskontoToplami2 +
                                                                  request.SatirIskontoToplami3 + request.SatirIskontoToplami4 + request.SatirIskontoToplamiM));
            cmd.Parameters.AddWithValue("@AraToplam", satirAraToplam);
            cmd.Parameters.AddWithValue("@KdvTutari", satirKdvTutari);
            cmd.Parameters.AddWithValue("@GenelToplam", satirGenelToplam);
            // The undiscounted totals come straight from the request. With SatirToplami 100 and
            // SatirKdvToplami 18, ISKONTOSUZGENELTOPLAM is 118.
            cmd.Parameters.AddWithValue("@IskontosuzAraToplam", request.SatirToplami);
            cmd.Parameters.AddWithValue("@IskontosuzKdvTutari", request.SatirKdvToplami);
            cmd.Parameters.AddWithValue("@IskontosuzGenelToplam", request.SatirToplami + request.SatirKdvToplami);
            cmd.Parameters.AddWithValue("@Aciklama", request.Aciklama);
            cmd.Parameters.AddWithValue("@DovizTipi", request.DovizTipi);
            cmd.Parameters.AddWithValue("@DovizKuru", request.DovizKuru);
            // Converts the discounted subtotal at the given rate. For example, 300 / 30 gives 10,
            // and a rate of 1 leaves the amount unchanged. A rate of zero gives a result that is
            // not a finite number.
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
            // Branch, invoiced flag, linked document type, waybill and most status fields get
            // fixed empty or zero defaults.
            cmd.Parameters.AddWithValue("@SubeKodu", 0);
            cmd.Parameters.AddWithValue("@FaturalastiMi", 0);
            cmd.Parameters.AddWithValue("@BaglananEvrakTipi", string.Empty);
            // KullaniciAdi is written both as PlasiyerKodu and as KayitEden.
            cmd.Parameters.AddWithValue("@PlasiyerKodu", request.KullaniciAdi);
            cmd.Parameters.AddWithValue("@DepoKodu", request.DepoKodu);
            cmd.Parameters.AddWithValue("@OdemeTipi", request.OdemeTipi);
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
            // The SH-prefixed totals repeat the same discounted subtotal, VAT and grand total.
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
            // DOVIZKODU gets the same value as DOVIZTIPI.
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
            // Both timestamps use the application server's local clock. They are read separately,
            // so they can differ by a tiny amount.
            cmd.Parameters.AddWithValue("@KayitZamani", DateTime.Now);
            cmd.Parameters.AddWithValue("@Guncelleyen", string.Empty);
            cmd.Parameters.AddWithValue("@GuncellemeZamani", DateTime.Now);
            cmd.Parameters.AddWithValue("@OtvToplami", 0);
            // TAKIPNO and MASTERGUID both get request.MasterGuid. The parameters are bound by
            // name, so the order in which they are added here does not matter.
            cmd.Parameters.AddWithValue("@TakipNo", request.MasterGuid);
            cmd.Parameters.AddWithValue("@MasterGuid", request.MasterGuid);
            cmd.Parameters.AddWithValue("@EvrakTipi", request.EvrakTipi);
            // If this insert throws, the exception propagates to the caller and no
            // account-movement row is written.
            await cmd.ExecuteNonQueryAsync();
            // Many columns are filled with literals in the SQL itself. KAYITZAMANI and
            // GUNCELLEMEZAMANI use GETDATE(), which is the database server's clock and not the
            // DateTime.Now used above. DETAYGUID gets a fresh NEWID() on each insert.
            string sqlCari = @"INSERT INTO CARIHAREKETLER2 (MUSTERIKODU, TARIH, VADETARIHI, FISNO, EVRAKSERI, EVRAKSIRANO, ACIKLAMA, BORC, ALACAK, PLASIYERKODU, DOVIZTIPI, KASAKODU, EVRAKTIPI, NORMALIADE,KAYITZAMANI, AKTARILDI, TERMINALID, ENLEM, BOYLAM, TEVKIFATORANI, TEVKIFATTUTARI, EPOSTAGONDERILDIMI, TAKIPNO, GOOGLEADRES, XZRAPORU, ALTDOVIZKURU, KISINO, KISISAYISI, BANKA, SUBE, CEKNO, VADE,ACIKLAMA2,BAKIYE,HAREKETTURU,MIKTAR,DOVIZKURU,DOVIZTUTARI,GUNCELLEMEZAMANI,PORTFOYNO,IPTAL,KARSIMUSTERIKODU,OZELKOD,KARSIREF,KESIDEEDEN,KEFIL,KREDIKARTNO,FATURAEVRAKSERI,FATURAEVRAKSIRA,EPOSTAACIKLAMA,GUNCELLEYEN,BELGENOTU,MASTERGUID,DETAYGUID,MASAKODU,KAYITKIMDEN)
                 VALUES (@MusteriKodu, @Tarih, @VadeTarihi, @FisNo, @EvrakSeri, @EvrakSiraNo, @Aciklama, @Borc, @Alacak, @PlasiyerKodu, @DovizTipi, @KasaKodu, @EvrakTipi,@NormalIade, GETDATE(), 0, 0, @Enlem, @Boylam, 0, 0, 0, '', '', '', 1, 0, 0, @Banka, @Sube, @CekNo, @Vade,'AND',0,@HareketTuru,0,1,@DovizTutari,GETDATE(),0,0,@KarsiMusteriKodu,'',0,'','','','',0,'',@Guncelleyen,'',@MasterGuid,NEWID(),'','NORVELIA')";

            using (var cmdTransMaster = new SqlCommand(sqlCari, conn))
            {
                // This builds the same FisNo again, so both rows carry an identical document
                // number.
                request.FisNo = request.EvrakSeri + request.EvrakSira.ToString();
                cmdTransMaster.Parameters.AddWithValue("@MusteriKodu", request.MusteriKodu);
                cmdTransMaster.Parameters.AddWithValue("@Tarih", request.EvrakTarihi);
                cmdTransMaster.Parameters.AddWithValue("@VadeTarihi", request.OdemeTarihi);
                cmdTransMaster.Parameters.AddWithValue("@FisNo", request.FisNo);
                cmdTransMaster.Parameters.AddWithValue("@EvrakSeri", request.EvrakSeri);
                cmdTransMaster.Parameters.AddWithValue("@EvrakSiraNo", request.EvrakSira);
                // The description field holds the purchase/sale type string itself.
                cmdTransMaster.Parameters.AddWithValue("@Aciklama", request.AlisSatisTipi);
                // The amount is request.SatirToplami, the same value written to
                // ISKONTOSUZARATOPLAM in the header. "SATIS" puts it in BORC and "ALIS" puts it in
                // ALACAK. The comparisons are exact and case-sensitive, so any other value, such
                // as "satis", leaves both at zero.
                cmdTransMaster.Parameters.AddWithValue("@Borc", request.AlisSatisTipi == "SATIS" ? request.SatirToplami : 0);
                cmdTransMaster.Parameters.AddWithValue("@Alacak", request.AlisSatisTipi == "ALIS" ? request.SatirToplami : 0);
                cmdTransMaster.Parameters.AddWithValue("@PlasiyerKodu", request.KullaniciAdi);
                cmdTransMaster.Parameters.AddWithValue("@DovizTipi", request.DovizTipi);
                cmdTransMaster.Parameters.AddWithValue("@KasaKodu", "");
                cmdTransMaster.Parameters.AddWithValue("@EvrakTipi", request.EvrakTipi);
                cmdTransMaster.Parameters.AddWithValue("@NormalIade", request.NormalIade);
                cmdTransMaster.Parameters.AddWithValue("@Enlem", request.Enlem);
                cmdTransMaster.Parameters.AddWithValue("@Boylam", request.Boylam);
                cmdTransMaster.Parameters.AddWithValue("@Banka", "");
                cmdTransMaster.Parameters.AddWithValue("@Sube", "");
                cmdTransMaster.Parameters.AddWithValue("@CekNo", "");
                cmdTransMaster.Parameters.AddWithValue("@CekVade", "");
                // Only "ALIS" gives "A". Every other value, including "SATIS", gives "B".
                cmdTransMaster.Parameters.AddWithValue("@HareketTuru", request.AlisSatisTipi == "ALIS" ? "A" : "B");
                // Multiplies by the rate. For example, SatirToplami 100 at rate 30 gives 3000.
                cmdTransMaster.Parameters.AddWithValue("@DovizTutari", request.SatirToplami * request.DovizKuru);
                // The counter-account code is the customer itself.
                cmdTransMaster.Parameters.AddWithValue("@KarsiMusteriKodu", request.MusteriKodu);
                // OdemeTarihi fills both VADETARIHI and VADE.
                cmdTransMaster.Parameters.AddWithValue("@Vade", request.OdemeTarihi);
                cmdTransMaster.Parameters.AddWithValue("@Guncelleyen", request.KullaniciAdi);
                // This shared MasterGuid is what ties this movement row to the header row inserted
                // above.
                cmdTransMaster.Parameters.AddWithValue("@MasterGuid", request.MasterGuid);
                // The using block disposes this command once the insert completes.
                await cmdTransMaster.ExecuteNonQueryAsync();
            }
        }
    }
}
