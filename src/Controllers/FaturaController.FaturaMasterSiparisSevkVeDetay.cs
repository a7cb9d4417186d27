/*
 * Saves a purchase or sales document as raw ADO.NET INSERT statements.
 * InsertEvrakFaturaMasterSiparisSevkAsync writes one header row to FATURAMASTER2 and one
 * customer-account movement to CARIHAREKETLER2. InsertEvrakDetayAsync writes one STOKHAR2 row each
 * time it is called. Totals, the per-rate VAT amounts and the otv figures arrive already computed;
 * these methods only map them and request fields onto columns. The rows are linked by
 * request.MasterGuid, stored as MASTERGUID in all three tables, and by FisNo, which both methods
 * rebuild and write back onto the request. Neither method calls the other, so the caller owns the
 * open SqlConnection, the order of the inserts and any loop over lines.
 */
using DorraTor.Models;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Data.SqlClient;
using System.Threading.Tasks;
using System.Text.Json;

namespace DorraTor.Controllers
{
    public partial class FaturaController : ControllerBase
    {
              
        /// <summary>
        /// Runs two separate commands on the same connection: first the header, then the account
        /// movement. Nothing in this method rolls back the header if the second INSERT throws.
        /// evrakKdv1Toplami..evrakKdv5Toplami fill KDV1TOPLAM..KDV5TOPLAM next to the rates
        /// request.Kdv1..Kdv5. The three satir* totals feed both the regular total columns and the
        /// SH* total columns.
        /// </summary>
        private async Task InsertEvrakFaturaMasterSiparisSevkAsync(SqlConnection conn, FaturaKaydetSiparisSevkRequest request, double evrakKdv1Toplami, double evrakKdv2Toplami, double evrakKdv3Toplami, double evrakKdv4Toplami, double evrakKdv5Toplami, double satirAraToplam, double satirKdvTutari, double satirGenelToplam)
        {
            // Sipariş için FATURAMASTER2'ye kayıt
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

            // The command has no SqlTransaction set, so conn must already be open. It also must
            // not hold an uncommitted SqlTransaction, because SqlClient refuses to run a command
            // on such a connection unless that transaction is attached.
            using (var cmd = new SqlCommand(sqlMaster, conn))
            {
                // FisNo is a plain concatenation with no separator, and it is written back onto
                // the request so the caller sees it afterwards. For example, EvrakSeri "A" and
                // EvrakSira 15 give "A15".
                request.FisNo = request.EvrakSeri + request.EvrakSira.ToString();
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
                // The product-discount total is the sum of the five per-slot line discount totals,
                // e.g. 10 + 5 + 0 + 0 + 2 = 17. InsertEvrakDetayAsync adds up ISKONTOTOPLAMI with
                // the same formula.
                cmd.Parameters.AddWithValue("@UrunIskontosuToplami", request.SatirIskontoToplami1 + request.SatirIskontoToplami2 + request.SatirIskontoToplami3 + request.SatirIskontoToplami4 + request.SatirIskontoToplamiM);
                cmd.Parameters.AddWithValue("@AraToplam", satirAraToplam);
                cmd.Parameters.AddWithValue("@KdvTutari", satirKdvTutari);
                cmd.Parameters.AddWithValue("@GenelToplam", satirGenelToplam);
                // The undiscounted figures come straight from the request, not from the computed
                // arguments. IskontosuzGenelToplam is their sum, e.g. SatirToplami 100 plus
                // SatirKdvToplami 18 gives 118.
                cmd.Parameters.AddWithValue("@IskontosuzAraToplam", request.SatirToplami);
                cmd.Parameters.AddWithValue("@IskontosuzKdvTutari", request.SatirKdvToplami);
                cmd.Parameters.AddWithValue("@IskontosuzGenelToplam", request.SatirToplami + request.SatirKdvToplami);
                cmd.Parameters.AddWithValue("@Aciklama", request.Aciklama);
                cmd.Parameters.AddWithValue("@DovizTipi", request.DovizTipi);
                cmd.Parameters.AddWithValue("@DovizKuru", request.DovizKuru);
                // The foreign-currency amount divides the discounted subtotal by the rate, e.g.
                // 3000 / 30 = 100. A DovizKuru of 0 does not throw in this double division; it
                // yields infinity, or NaN when the subtotal is also 0.
                cmd.Parameters.AddWithValue("@DovizTutari", satirAraToplam / request.DovizKuru);
                cmd.Parameters.AddWithValue("@Aktarildi", 0);
                cmd.Parameters.AddWithValue("@Iptal", 0);
                // Rates come from the request, while each matching total comes from the caller's
                // evrakKdvNToplami argument. The pairs stay aligned by slot number 1 to 5.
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
                // The user name fills both PLASIYERKODU and KAYITEDEN. In the header GUNCELLEYEN
                // stays empty.
                cmd.Parameters.AddWithValue("@PlasiyerKodu", request.KullaniciAdi);
                cmd.Parameters.AddWithValue("@DepoKodu", request.DepoKodu);
                cmd.Parameters.AddWithValue("@OdemeTipi", request.OdemeTipi);
                // A null OzelKod is stored as an empty string rather than passed as a null
                // parameter value.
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
                // The SH* columns repeat the same three totals written to ARATOPLAM, KDVTUTARI and
                // GENELTOPLAM.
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
                // Both audit timestamps use the application server's local clock. The
                // CARIHAREKETLER2 insert below instead stamps KAYITZAMANI and GUNCELLEMEZAMANI
                // with the database's GETDATE().
                cmd.Parameters.AddWithValue("@KayitZamani", DateTime.Now);
                cmd.Parameters.AddWithValue("@Guncelleyen", string.Empty);
                cmd.Parameters.AddWithValue("@GuncellemeZamani", DateTime.Now);
                cmd.Parameters.AddWithValue("@OtvToplami", 0);
                // TAKIPNO and MASTERGUID both receive MasterGuid. That same value becomes
                // MASTERGUID on the account movement and on every STOKHAR2 line.
                cmd.Parameters.AddWithValue("@TakipNo", request.MasterGuid);
                cmd.Parameters.AddWithValue("@MasterGuid", request.MasterGuid);
                // Parameters are bound by name, so the order of these calls does not need to match
                // the column list.
                cmd.Parameters.AddWithValue("@EvrakTipi", request.EvrakTipi);
                await cmd.ExecuteNonQueryAsync();
            }

            // Sipariş için CARIHAREKETLER2'ye kayıt
            string sqlCari = @"INSERT INTO CARIHAREKETLER2 (MUSTERIKODU, TARIH, VADETARIHI, FISNO, EVRAKSERI, EVRAKSIRANO, ACIKLAMA, BORC, ALACAK, PLASIYERKODU, DOVIZTIPI, KASAKODU, EVRAKTIPI, NORMALIADE,KAYITZAMANI, AKTARILDI, TERMINALID, ENLEM, BOYLAM, TEVKIFATORANI, TEVKIFATTUTARI, EPOSTAGONDERILDIMI, TAKIPNO, GOOGLEADRES, XZRAPORU, ALTDOVIZKURU, KISINO, KISISAYISI, BANKA, SUBE, CEKNO, VADE,ACIKLAMA2,BAKIYE,HAREKETTURU,MIKTAR,DOVIZKURU,DOVIZTUTARI,GUNCELLEMEZAMANI,PORTFOYNO,IPTAL,KARSIMUSTERIKODU,OZELKOD,KARSIREF,KESIDEEDEN,KEFIL,KREDIKARTNO,FATURAEVRAKSERI,FATURAEVRAKSIRA,EPOSTAACIKLAMA,GUNCELLEYEN,BELGENOTU,MASTERGUID,DETAYGUID,MASAKODU,KAYITKIMDEN)
                 VALUES (@MusteriKodu, @Tarih, @VadeTarihi, @FisNo, @EvrakSeri, @EvrakSiraNo, @Aciklama, @Borc, @Alacak, @PlasiyerKodu, @DovizTipi, @KasaKodu, @EvrakTipi,@NormalIade, GETDATE(), 0, 0, @Enlem, @Boylam, 0, 0, 0, '', '', '', 1, 0, 0, @Banka, @Sube, @CekNo, @Vade,'AND',0,@HareketTuru,0,1,@DovizTutari,GETDATE(),0,0,@KarsiMusteriKodu,'',0,'','','','',0,'',@Guncelleyen,'',@MasterGuid,NEWID(),'','MOBILTEG')";

            // Most columns of the movement row are SQL literals, and only the parameters bound
            // below vary. DETAYGUID gets a fresh NEWID() on every insert, KAYITKIMDEN is a fixed
            // literal, and MASTERGUID ties the row to the header inserted above.
            using (var cmd = new SqlCommand(sqlCari, conn))
            {
                // This recomputes the same FisNo from the same fields, so the movement's FISNO
                // equals the header's.
                request.FisNo = request.EvrakSeri + request.EvrakSira.ToString();
                cmd.Parameters.AddWithValue("@MusteriKodu", request.MusteriKodu);
                cmd.Parameters.AddWithValue("@Tarih", request.EvrakTarihi);
                cmd.Parameters.AddWithValue("@VadeTarihi", request.OdemeTarihi);
                cmd.Parameters.AddWithValue("@FisNo", request.FisNo);
                cmd.Parameters.AddWithValue("@EvrakSeri", request.EvrakSeri);
                cmd.Parameters.AddWithValue("@EvrakSiraNo", request.EvrakSira);
                // ACIKLAMA receives the AlisSatisTipi text itself.
                cmd.Parameters.AddWithValue("@Aciklama", request.AlisSatisTipi);
                // The debit/credit split uses an exact, case-sensitive string match. "SATIS" puts
                // SatirToplami in BORC, "ALIS" puts it in ALACAK, and any other value (such as
                // "satis" or null) leaves both at 0. The amount is SatirToplami, the undiscounted
                // figure stored in the header's ISKONTOSUZARATOPLAM, not satirGenelToplam.
                cmd.Parameters.AddWithValue("@Borc", request.AlisSatisTipi == "SATIS" ? request.SatirToplami : 0);
                cmd.Parameters.AddWithValue("@Alacak", request.AlisSatisTipi == "ALIS" ? request.SatirToplami : 0);
                cmd.Parameters.AddWithValue("@PlasiyerKodu", request.KullaniciAdi);
                cmd.Parameters.AddWithValue("@DovizTipi", request.DovizTipi);
                cmd.Parameters.AddWithValue("@KasaKodu", "");
                cmd.Parameters.AddWithValue("@EvrakTipi", request.EvrakTipi);
                cmd.Parameters.AddWithValue("@NormalIade", request.NormalIade);
                cmd.Parameters.AddWithValue("@Enlem", request.Enlem);
                cmd.Parameters.AddWithValue("@Boylam", request.Boylam);
                cmd.Parameters.AddWithValue("@Banka", "");
                cmd.Parameters.AddWithValue("@Sube", "");
                cmd.Parameters.AddWithValue("@CekNo", "");
                cmd.Parameters.AddWithValue("@CekVade", "");
                // Only "ALIS" maps to "A". "SATIS" and every unmatched value map to "B", so a row
                // with 0 in both BORC and ALACAK still gets "B".
                cmd.Parameters.AddWithValue("@HareketTuru", request.AlisSatisTipi == "ALIS" ? "A" : "B");
                // This multiplies by the rate, the opposite direction from the header's
                // DovizTutari. For example, 100 * 30 = 3000.
                cmd.Parameters.AddWithValue("@DovizTutari", request.SatirToplami * request.DovizKuru);
                // The counter-party code is the customer itself.
                cmd.Parameters.AddWithValue("@KarsiMusteriKodu", request.MusteriKodu);
                // VADETARIHI and VADE both take OdemeTarihi.
                cmd.Parameters.AddWithValue("@Vade", request.OdemeTarihi);
                // Unlike the header, GUNCELLEYEN is filled here with the user name.
                cmd.Parameters.AddWithValue("@Guncelleyen", request.KullaniciAdi);
                cmd.Parameters.AddWithValue("@MasterGuid", request.MasterGuid);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Inserts one STOKHAR2 row per call, reading the line's StokKodu, Miktar, Fiyat, SiraNo
        /// and DetayGuid from a FaturaKaydetRequest, which is a different type from the header's
        /// request. The three satir* arguments are stored as this row's ARATOPLAM, KDVTOPLAMI and
        /// GENELTOPLAM. Watch the argument order: otvTutari comes before otvVergi in the signature,
        /// but they feed OTVTOPLAMI and OTV respectively.
        /// </summary>
        private async Task InsertEvrakDetayAsync(SqlConnection conn, FaturaKaydetRequest request, double satirAraToplam, double satirKdvTutari, double satirGenelToplam, double otvTutari, double otvVergi)
        {

            // Several parameters fill more than one column. @Fiyat fills FIYAT, BIRIMFIYAT and
            // DOVIZLIFIYAT. @StokKodu fills STOKKODU and ANASTOKKODU. @KosulKodu fills KOSULKODU
            // and KAMPANYAKODU. @DetayGuid fills TAKIPNO and DETAYGUID. @FicheDate fills TARIH and
            // IRSALIYETARIHI. @DovizTipi fills DOVIZTIPI and DOVIZKODU. KAYITEDEN is the literal
            // 'API', not the user name used by the header.
            string sql = @"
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
            // Like the header commands, this one has no SqlTransaction and needs an open
            // connection. Each call executes exactly one INSERT.
            using (var cmd = new SqlCommand(sql, conn))
            {
                // The same concatenation as the header, so a line belongs to a header by sharing
                // FISNO as well as MASTERGUID. For example, "A" with 15 gives "A15" on both rows.
                request.FisNo = request.EvrakSeri + request.EvrakSira.ToString();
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
                // 0d makes the parameter a double, and MIKTAR2 is always 0. TESLIMMIKTAR copies
                // Miktar, so the delivered quantity always equals the ordered quantity.
                cmd.Parameters.AddWithValue("@Miktar2", 0d);
                cmd.Parameters.AddWithValue("@TeslimMiktar", request.Miktar);
                cmd.Parameters.AddWithValue("@Fiyat", request.Fiyat);
                cmd.Parameters.AddWithValue("@BirimKodu", request.BirimKodu);
                cmd.Parameters.AddWithValue("@Iskonto1", request.Iskonto1);
                cmd.Parameters.AddWithValue("@Iskonto2", request.Iskonto2);
                cmd.Parameters.AddWithValue("@Iskonto3", request.Iskonto3);
                cmd.Parameters.AddWithValue("@Iskonto4", request.Iskonto4);
                // IskontoM is bound under the name @Iskonto5 and lands in ISKONTOM. Its amount
                // follows the same pattern through @Iskonto5Tutar.
                cmd.Parameters.AddWithValue("@Iskonto5", request.IskontoM);
                cmd.Parameters.AddWithValue("@DepoKodu", request.DepoKodu);
                // HEDEFDEPO is bound as the string "0", like the SUBEKODU and SEVKMUSTERIKODU
                // literals in the SQL.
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
                // The line's DOVIZTUTARI is SatirToplami unchanged, with no rate applied, unlike
                // both amounts in the header method.
                cmd.Parameters.AddWithValue("@DovizTutari", request.SatirToplami);
                cmd.Parameters.AddWithValue("@OzelKod", request.OzelKod ?? "");
                cmd.Parameters.AddWithValue("@Iskonto1Tutar", request.SatirIskontoToplami1);
                cmd.Parameters.AddWithValue("@Iskonto2Tutar", request.SatirIskontoToplami2);
                cmd.Parameters.AddWithValue("@Iskonto3Tutar", request.SatirIskontoToplami3);
                cmd.Parameters.AddWithValue("@Iskonto4Tutar", request.SatirIskontoToplami4);
                cmd.Parameters.AddWithValue("@Iskonto5Tutar", request.SatirIskontoToplamiM);
                // The discount total is the sum of the five slot amounts bound just above, so
                // ISKONTOTOPLAMI always equals ISKONTO1TUTAR through ISKONTOMTUTAR added together.
                cmd.Parameters.AddWithValue("@IskontoToplami", request.SatirIskontoToplami1 + request.SatirIskontoToplami2 + request.SatirIskontoToplami3 + request.SatirIskontoToplami4 + request.SatirIskontoToplamiM);
                cmd.Parameters.AddWithValue("@Otv", otvVergi);
                cmd.Parameters.AddWithValue("@OtvToplami", otvTutari);
                cmd.Parameters.AddWithValue("@MasterGuid", request.MasterGuid);
                // DetayGuid identifies this line only. It is written to both TAKIPNO and
                // DETAYGUID, while MasterGuid links the line to its header.
                cmd.Parameters.AddWithValue("@DetayGuid", request.DetayGuid);
                cmd.Parameters.AddWithValue("@MobiltegZaman", request.MobiltegZaman);
                cmd.Parameters.AddWithValue("@EvrakTipi", request.EvrakTipi);
                // TIPI takes AlisSatisTipi, while GIRISCIKISTIPI is read separately from the
                // request rather than derived from it.
                cmd.Parameters.AddWithValue("@AlisSatisTipi", request.AlisSatisTipi);
                cmd.Parameters.AddWithValue("@GirisCikisTipi", request.GirisCikisTipi);
                cmd.Parameters.AddWithValue("@NormalIade", request.NormalIade);
                cmd.Parameters.AddWithValue("@KosulKodu", request.KosulKodu);
                await cmd.ExecuteNonQueryAsync();
            }
        }

    }
}
