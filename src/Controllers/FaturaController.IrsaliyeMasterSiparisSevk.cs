/*
 * Writes the header row of a shipped-order document into IRSALIYEMASTER2, then logs a matching
 * customer visit. The caller supplies the five per-rate VAT totals and the line subtotal, VAT and
 * grand total. The method mixes these with values from the request and many fixed defaults. As a
 * side effect it also sets request.FisNo. The visit is saved through a ZiyaretController only
 * after the insert succeeds. Both steps use the connection and configuration the caller provides,
 * and this method starts no transaction of its own.
 */
using System;
using System.Data.SqlClient;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using DorraTor.Models;
using DorraTor.Helpers;

namespace DorraTor.Controllers
{
    public partial class FaturaController : ControllerBase
    {
        /// <summary>
        /// Expects conn to be open already, because ExecuteNonQueryAsync does not open it, and it
        /// never closes or disposes it. The evrakKdvNToplami values are the per-rate VAT sums.
        /// satirAraToplam, satirKdvTutari and satirGenelToplam are the discounted subtotal, VAT and
        /// grand total, and each is stored twice.
        /// </summary>
        private async Task InsertEvrakMasterSiparisSevkAsync(SqlConnection conn, FaturaKaydetSiparisSevkRequest request, double evrakKdv1Toplami, double evrakKdv2Toplami, double evrakKdv3Toplami, double evrakKdv4Toplami, double evrakKdv5Toplami, double satirAraToplam, double satirKdvTutari, double satirGenelToplam)
        {
            // Columns and VALUES placeholders match by position, so adding a column needs an entry
            // in both lists and a parameter below. TIPI takes @AlisSatisTipi, and TAKIPNO and
            // MASTERGUID both take the master GUID.
            string insertEvrakQueryMaster = @"
        INSERT INTO IRSALIYEMASTER2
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

            using (SqlCommand cmd = new SqlCommand(insertEvrakQueryMaster, conn))
            {
                // Joins series and sequence into the receipt number, so series "A" and sequence
                // 125 give "A125". The result is written back onto request, so the caller sees the
                // same number after the call.
                request.FisNo = request.EvrakSeri + request.EvrakSira;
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
                // The product discount total is the sum of the four numbered line-discount totals
                // plus SatirIskontoToplamiM. Customer and document discount totals are stored as 0
                // instead.
                cmd.Parameters.AddWithValue("@UrunIskontosuToplami", request.SatirIskontoToplami1 + request.SatirIskontoToplami2 + request.SatirIskontoToplami3 + request.SatirIskontoToplami4 + request.SatirIskontoToplamiM);
                cmd.Parameters.AddWithValue("@AraToplam", satirAraToplam);
                cmd.Parameters.AddWithValue("@KdvTutari", satirKdvTutari);
                cmd.Parameters.AddWithValue("@GenelToplam", satirGenelToplam);
                // The undiscounted totals come straight from the request line sums. The
                // undiscounted grand total is their sum, for example 1000 + 180 = 1180.
                cmd.Parameters.AddWithValue("@IskontosuzAraToplam", request.SatirToplami);
                cmd.Parameters.AddWithValue("@IskontosuzKdvTutari", request.SatirKdvToplami);
                cmd.Parameters.AddWithValue("@IskontosuzGenelToplam", request.SatirToplami + request.SatirKdvToplami);
                cmd.Parameters.AddWithValue("@Aciklama", request.Aciklama);
                cmd.Parameters.AddWithValue("@DovizTipi", request.DovizTipi);
                cmd.Parameters.AddWithValue("@DovizKuru", request.DovizKuru);
                // The foreign-currency amount is the discounted subtotal divided by the rate, so
                // 3000 at a rate of 30 gives 100. Because satirAraToplam is a double, a zero rate
                // gives infinity or NaN rather than an exception.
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
                // The salesperson code and the creating user (KayitEden) are both the requesting
                // user's name.
                cmd.Parameters.AddWithValue("@PlasiyerKodu", request.KullaniciAdi);
                cmd.Parameters.AddWithValue("@DepoKodu", request.DepoKodu);
                cmd.Parameters.AddWithValue("@OdemeTipi", request.OdemeTipi);
                // OzelKod is the only request value here with a null fallback, so a missing
                // special code is stored as an empty string.
                cmd.Parameters.AddWithValue("@OzelKod", request.OzelKod ?? string.Empty);
                cmd.Parameters.AddWithValue("@Iskonto1", request.EvrakAltiIskontoOrani1);
                cmd.Parameters.AddWithValue("@Iskonto1Toplami", request.EvrakAltiIskontoToplami1);
                cmd.Parameters.AddWithValue("@Iskonto2", request.EvrakAltiIskontoOrani2);
                cmd.Parameters.AddWithValue("@Iskonto2Toplami", request.EvrakAltiIskontoToplami2);
                cmd.Parameters.AddWithValue("@Iskonto3", request.EvrakAltiIskontoOrani3);
                cmd.Parameters.AddWithValue("@Iskonto3Toplami", request.EvrakAltiIskontoToplami3);
                // AdresSiraNo fills the ADRESNO column. Shipping customer and waybill series and
                // number are left empty or zero.
                cmd.Parameters.AddWithValue("@AdresNo", request.AdresSiraNo);
                cmd.Parameters.AddWithValue("@SevkMusteriKodu", string.Empty);
                cmd.Parameters.AddWithValue("@IrsaliyeSeri", string.Empty);
                cmd.Parameters.AddWithValue("@IrsaliyeNo", 0);
                // The SH totals repeat the discounted subtotal, VAT and grand total passed in by
                // the caller.
                cmd.Parameters.AddWithValue("@SHAraToplam", satirAraToplam);
                cmd.Parameters.AddWithValue("@SHKdvTutari", satirKdvTutari);
                cmd.Parameters.AddWithValue("@SHGenelToplam", satirGenelToplam);
                // ZAMAN takes the client-supplied MobiltegZaman, while KayitZamani further down
                // uses server time.
                cmd.Parameters.AddWithValue("@Zaman", request.MobiltegZaman);
                cmd.Parameters.AddWithValue("@NormalIade", request.NormalIade);
                cmd.Parameters.AddWithValue("@KalemAdedi", request.KalemAdedi);
                cmd.Parameters.AddWithValue("@TeslimTarihi", request.Teslimtarihi);
                cmd.Parameters.AddWithValue("@KdvDahilMi", 0);
                cmd.Parameters.AddWithValue("@ProjeKodu", string.Empty);
                cmd.Parameters.AddWithValue("@YetkiKodu", string.Empty);
                // DOVIZKODU receives the same value as DOVIZTIPI.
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
                // Creation and update times each read DateTime.Now separately in server local
                // time, so they can differ by a few ticks.
                cmd.Parameters.AddWithValue("@KayitZamani", DateTime.Now);
                cmd.Parameters.AddWithValue("@Guncelleyen", string.Empty);
                cmd.Parameters.AddWithValue("@GuncellemeZamani", DateTime.Now);
                cmd.Parameters.AddWithValue("@OtvToplami", 0);
                // The tracking number reuses the master GUID, so both columns hold the same value.
                cmd.Parameters.AddWithValue("@TakipNo", request.MasterGuid);
                cmd.Parameters.AddWithValue("@MasterGuid", request.MasterGuid);
                // Added last even though EVRAKTIPI sits mid-list. SqlClient binds parameters by
                // name, so the order of the Add calls does not matter.
                cmd.Parameters.AddWithValue("@EvrakTipi", request.EvrakTipi);

                // If the insert throws, the exception ends the method here and no visit is
                // recorded.
                await cmd.ExecuteNonQueryAsync();
            }

            // Builds a visit that is already complete and marked transferred. It starts now and
            // ends one hour later. Its amount is the undiscounted SatirToplami, not the discounted
            // subtotal, and the sequence is converted to text.
            var ziyaretRequest = new ZiyaretModel
            {
                Tarih = DateTime.Now,
                MusteriKodu = request.MusteriKodu,
                PlasiyerKodu = request.KullaniciAdi,
                BaslangicSaati = DateTime.Now,
                BitisSaati = DateTime.Now.AddHours(1),
                KM = 0,
                TamamlandiMi = true,
                YetkiliIsmi = "",
                Aciklama = "Fatura Başladı",
                Aktarildi = true,
                EvrakSeri = request.EvrakSeri,
                EvrakSira = request.EvrakSira.ToString(),
                Tipi = request.AlisSatisTipi,
                EvrakTipi = request.EvrakTipi,
                Tutar = request.SatirToplami,
                Enlem = request.Enlem,
                Boylam = request.Boylam,
                ZiyaretAciklama = "Android Fatura",
                KayitEden = request.KullaniciAdi,
                KayitZamani = DateTime.Now,
                GuncellemeZamani = DateTime.Now,
                Guncelleyen = request.KullaniciAdi
            };

            // The visit controller is created directly for this call and given this controller's
            // _configuration.
            var ziyaretController = new ZiyaretController(_configuration);
            // The visit save is awaited, so its failure reaches the caller. By then the header row
            // is already inserted, and this method does not undo it.
            await ziyaretController.KaydetZiyaret(ziyaretRequest, request.KullaniciAdi, request.LisansNumarasi, request.SirketAdi);
        }
    }
}
