/*
 * Data-access helpers for the invoice controller, each running one parameterized SQL statement on
 * a connection the caller passes in and must already have opened; none of them opens, closes or
 * disposes it. Lookup helpers read exchange rates, stock-line keys and GUIDs, next line numbers,
 * line counts, customer payment terms, special consumption tax rates and the VAT rate table,
 * returning 1, 0, an empty string or zeroed values when nothing is found. Write helpers link an
 * invoice to an order, add delivered quantity to an order line and insert the invoice master row.
 * The master insert also writes a visit record through ZiyaretController once the row is stored.
 */
using DorraTor.Models;
using Microsoft.AspNetCore.Mvc;
using System.Data;
using System;
using System.Data.SqlClient;

namespace DorraTor.Controllers
{
    public partial class FaturaController : ControllerBase
    {
        /// <summary>
        /// Inserts one EVRAKBAGLAMA row tying the invoice, identified by request.EvrakSeri and
        /// EvrakSira, to the order given in request.SiparisDetay. request.SiparisDetay must be
        /// non-null, because its serial, number and type are read directly.
        /// </summary>
        private async Task InsertEvrakBaglama(SqlConnection conn, FaturaKaydetSiparisSevkRequest request)
        {
            string insertQuery = @"INSERT INTO EVRAKBAGLAMA
           (EVRAKSERI
           ,EVRAKSIRA
           ,BAGLIEVRAKSERI
           ,BAGLIEVRAKSIRA
           ,EVRAKTIPI
           ,BAGLIMUSTERIKODU
           ,BAGLANANEVRAKTIPI
           ,NORMALIADE
           ,ODENENTUTAR
           ,KAYITEDEN
           ,KAYITZAMANI
           ,GUNCELLEYEN
           ,GUNCELLEMEZAMANI)
     VALUES
           (@EVRAKSERI
           ,@EVRAKSIRA
           ,@BAGLIEVRAKSERI 
           ,@BAGLIEVRAKSIRA 
           ,@EVRAKTIPI 
           ,@BAGLIMUSTERIKODU 
           ,@BAGLANANEVRAKTIPI 
           ,@NORMALIADE 
           ,@ODENENTUTAR 
           ,@KAYITEDEN 
           ,@KAYITZAMANI
           ,@GUNCELLEYEN 
           ,@GUNCELLEMEZAMANI)";


            using (SqlCommand cmd = new SqlCommand(insertQuery, conn))
            {
                // The first pair is the invoice itself and the second pair is the linked order
                // document; reversing them would point the link the wrong way.
                cmd.Parameters.AddWithValue("@EVRAKSERI", request.EvrakSeri);
                cmd.Parameters.AddWithValue("@EVRAKSIRA", request.EvrakSira);
                cmd.Parameters.AddWithValue("@BAGLIEVRAKSERI", request.SiparisDetay.EvrakSeri);
                cmd.Parameters.AddWithValue("@BAGLIEVRAKSIRA", request.SiparisDetay.EvrakSira);

                cmd.Parameters.AddWithValue("@EVRAKTIPI", request.EvrakTipi);
                cmd.Parameters.AddWithValue("@BAGLIMUSTERIKODU", request.MusteriKodu);

                cmd.Parameters.AddWithValue("@BAGLANANEVRAKTIPI", request.SiparisDetay.EvrakTipi);
                cmd.Parameters.AddWithValue("@NORMALIADE", request.NormalIade);
                // A new link starts with nothing paid against it, so the paid amount is written as
                // a literal 0.0.
                cmd.Parameters.AddWithValue("@ODENENTUTAR", 0.0);

                // The creating user is also recorded as the last updater, so a fresh link shows
                // the same user in both columns.
                cmd.Parameters.AddWithValue("@KAYITEDEN", request.KullaniciAdi);
                // DateTime.Now is read separately for the creation and update times, so the two
                // values can differ by a few ticks.
                cmd.Parameters.AddWithValue("@KAYITZAMANI", DateTime.Now);
                cmd.Parameters.AddWithValue("@GUNCELLEYEN", request.KullaniciAdi);
                cmd.Parameters.AddWithValue("@GUNCELLEMEZAMANI", DateTime.Now);

                await cmd.ExecuteNonQueryAsync();
            }
        }


        /// <summary>
        /// Adds request.Miktar to the delivered quantity of the order line whose ID is
        /// request.SiparisDetay.ID.
        /// </summary>
        private async Task UpdateSiparisDetayAsync(SqlConnection conn, FaturaKaydetSiparisSevkRequest request)
        {
            // The addition is done inside SQL against the stored value, so it builds on whatever
            // is in the row at run time: a TESLIMMIKTAR of 5 with a Miktar of 3 becomes 8. If no
            // row has that ID the statement changes nothing and raises no error.
            string updateQuery = @"UPDATE SIPARISDETAY SET TESLIMMIKTAR=(TESLIMMIKTAR + @TeslimMiktar) WHERE ID=@SiparisID";

            using (SqlCommand cmd = new SqlCommand(updateQuery, conn))
            {
                cmd.Parameters.AddWithValue("@SiparisID", request.SiparisDetay.ID);
                cmd.Parameters.AddWithValue("@TeslimMiktar", request.Miktar);

                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Runs the same increment of TESLIMMIKTAR by request.Miktar on the order line
        /// request.SiparisDetay.ID, for the order-shipment path; a stored 10 with a Miktar of 4
        /// becomes 14.
        /// </summary>
        private async Task UpdateSiparisDetaySiparisSevkAsync(SqlConnection conn, FaturaKaydetSiparisSevkRequest request)
        {
            string updateQuery = @"UPDATE SIPARISDETAY SET TESLIMMIKTAR=(TESLIMMIKTAR + @TeslimMiktar) WHERE ID=@SiparisID";

            using (SqlCommand cmd = new SqlCommand(updateQuery, conn))
            {
                cmd.Parameters.AddWithValue("@SiparisID", request.SiparisDetay.ID);
                cmd.Parameters.AddWithValue("@TeslimMiktar", request.Miktar);

                await cmd.ExecuteNonQueryAsync();
            }
        }



        /// <summary>
        /// Returns the selling rate (DOVIZSATIS) for the currency code from its most recent
        /// DOVIZKURLARI row dated no later than the database server's current time.
        /// </summary>
        private async Task<double> GetDovizKuru(SqlConnection conn, string musteriKodu, string currencyCode)
        {
            // Starting at 1 means that when no row matches, amounts later divided by this rate
            // stay unchanged.
            double dovizKuru = 1;
            string query = @"
SELECT TOP 1 DOVIZSATIS 
FROM DOVIZKURLARI
WHERE DOVIZKODU = @CurrencyCode AND TARIH <= GETDATE()
ORDER BY TARIH DESC";
            using (SqlCommand cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.AddWithValue("@CurrencyCode", currencyCode);
                object? result = await cmd.ExecuteScalarAsync();
                if (result != null)
                {
                    dovizKuru = Convert.ToDouble(result);
                }

            }

            return dovizKuru;
        }

        /// <summary>
        /// Returns the highest STOKHAR2 ID for a document serial and number, as text, or an empty
        /// string when the document has no stock lines.
        /// </summary>
        private async Task<string> GetKeyFieldValue(SqlConnection conn, string documentSerial, long documentNumber)
        {
            string keyFieldValue = "";

            // The ID is cast to NVARCHAR(20) in SQL, and ORDER BY ID DESC with TOP 1 makes the
            // newest line win when several exist.
            string query = @"
SELECT TOP 1 CAST(ID AS NVARCHAR(20)) AS KeyFieldValue
FROM STOKHAR2
WHERE EVRAKSERI = @DocumentSerial AND EVRAKSIRA = @DocumentNumber
ORDER BY ID DESC";

            using (SqlCommand cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.AddWithValue("@DocumentSerial", documentSerial);
                cmd.Parameters.AddWithValue("@DocumentNumber", documentNumber);
                object? result = await cmd.ExecuteScalarAsync();
                if (result != null)
                {
                    keyFieldValue = result.ToString();
                }

            }
            return keyFieldValue;
        }

        /// <summary>
        /// Returns the MASTERGUID of the newest STOKHAR2 line matching the document serial, number,
        /// buy/sell type, in/out type and document type, or an empty string if no line matches.
        /// </summary>
        private async Task<string> GetMasterGuidValue(SqlConnection conn, string documentSerial, long documentNumber, string alisSatisTipi, string girisCikisTipi, string evrakTipi)
        {
            string masterGuid = "";

            string query = @"
SELECT TOP 1 MASTERGUID
FROM STOKHAR2
WHERE EVRAKSERI = @DocumentSerial AND EVRAKSIRA = @DocumentNumber AND TIPI=@AlisSatisTipi and GIRISCIKISTIPI=@GirisCikisTipi AND EVRAKTIPI=@EvrakTipi
ORDER BY ID DESC";

            using (SqlCommand cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.AddWithValue("@DocumentSerial", documentSerial);
                cmd.Parameters.AddWithValue("@DocumentNumber", documentNumber);
                cmd.Parameters.AddWithValue("@AlisSatisTipi", alisSatisTipi);
                cmd.Parameters.AddWithValue("@GirisCikisTipi", girisCikisTipi);
                cmd.Parameters.AddWithValue("@EvrakTipi", evrakTipi);

                object? result = await cmd.ExecuteScalarAsync();
                // ExecuteScalarAsync gives null only when no row comes back; a row whose
                // MASTERGUID is NULL yields DBNull, whose text form is an empty string.
                if (result != null)
                {
                    masterGuid = result.ToString();
                }
            }
            return masterGuid;
        }

        /// <summary>
        /// Works out the line number for the next stock line of a document by taking the highest
        /// existing SIRANO under the same five filters and adding one.
        /// </summary>
        private async Task<int> GetNewLineNumber(SqlConnection conn, string documentSerial, long documentNumber, string alisSatisTipi, string girisCikisTipi, string evrakTipi)
        {
            int siraNo = 0;

            string query = @"
SELECT ISNULL(MAX(SIRANO), 0) + 1 AS SIRANO
FROM STOKHAR2
WHERE EVRAKSERI = @DocumentSerial AND EVRAKSIRA = @DocumentNumber AND TIPI=@AlisSatisTipi and GIRISCIKISTIPI=@GirisCikisTipi AND EVRAKTIPI=@EvrakTipi";

            using (SqlCommand cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.AddWithValue("@DocumentSerial", documentSerial);
                cmd.Parameters.AddWithValue("@DocumentNumber", documentNumber);
                cmd.Parameters.AddWithValue("@AlisSatisTipi", alisSatisTipi);
                cmd.Parameters.AddWithValue("@GirisCikisTipi", girisCikisTipi);
                cmd.Parameters.AddWithValue("@EvrakTipi", evrakTipi);
                object? result = await cmd.ExecuteScalarAsync();
                if (result != null)
                {
                    // The value is parsed from its text form, so SIRANO values that exceed int
                    // range would make int.Parse throw.
                    siraNo = int.Parse(result.ToString());
                }

            }
            return siraNo;
        }
        /// <summary>
        /// Counts the STOKHAR2 lines of a document under the same five filters used for line
        /// numbering, returning 0 for a document with no lines.
        /// </summary>
        private async Task<int> GetKalemAdedi(SqlConnection conn, string documentSerial, long documentNumber, string alisSatisTipi, string girisCikisTipi, string evrakTipi)
        {
            int kalemAdedi = 0;

            string query = @"
SELECT count(*) AS KALEMADEDI
FROM STOKHAR2
WHERE EVRAKSERI = @DocumentSerial AND EVRAKSIRA = @DocumentNumber AND TIPI=@AlisSatisTipi and GIRISCIKISTIPI=@GirisCikisTipi AND EVRAKTIPI=@EvrakTipi";

            using (SqlCommand cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.AddWithValue("@DocumentSerial", documentSerial);
                cmd.Parameters.AddWithValue("@DocumentNumber", documentNumber);
                cmd.Parameters.AddWithValue("@AlisSatisTipi", alisSatisTipi);
                cmd.Parameters.AddWithValue("@GirisCikisTipi", girisCikisTipi);
                cmd.Parameters.AddWithValue("@EvrakTipi", evrakTipi);
                object? result = await cmd.ExecuteScalarAsync();
                if (result != null)
                {
                    kalemAdedi = int.Parse(result.ToString());
                }

            }
            return kalemAdedi;
        }

        /// <summary>
        /// Returns true when IRSALIYEMASTER2 has no master row yet for the document serial, number,
        /// buy/sell type and document type, meaning the caller still has to create the master
        /// record.
        /// </summary>
        private async Task<bool> CheckIfNewDocument(SqlConnection conn, string documentSerial, long documentNumber, string alisSatisTipi, string girisCikisTipi, string evrakTipi)
        {
            string query = @"
SELECT COUNT(*) 
FROM IRSALIYEMASTER2 
WHERE EVRAKSERI = @DocumentSerial AND EVRAKSIRA = @DocumentNumber AND TIPI=@AlisSatisTipi AND EVRAKTIPI=@EvrakTipi";

            using (SqlCommand cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.AddWithValue("@DocumentSerial", documentSerial);
                cmd.Parameters.AddWithValue("@DocumentNumber", documentNumber);
                cmd.Parameters.AddWithValue("@AlisSatisTipi", alisSatisTipi);
                cmd.Parameters.AddWithValue("@GirisCikisTipi", girisCikisTipi);
                cmd.Parameters.AddWithValue("@EvrakTipi", evrakTipi);
                // COUNT(*) comes back from SQL Server as int, which is what allows the direct
                // cast; a count of 0 means the document is new.
                int count = (int)(await cmd.ExecuteScalarAsync());

                return count == 0;
            }
        }

        /// <summary>
        /// Returns the customer's average payment term (ORTALAMAVADE), falling back to 0 when the
        /// customer is not found or the stored value does not parse as an int.
        /// </summary>
        private async Task<int> GetOrtalamaVade(SqlConnection conn, string musteriKodu)
        {
            string query = @"
SELECT ORTALAMAVADE 
FROM MUSTERI 
WHERE MUSTERIKODU = @MusteriKodu";

            using (SqlCommand cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.AddWithValue("@MusteriKodu", musteriKodu);
                object? result = await cmd.ExecuteScalarAsync();

                // A NULL column arrives as DBNull whose text is empty, and a value with a
                // fractional part such as 12.5 does not parse as int, so both of these cases fall
                // through to 0.
                if (result != null && int.TryParse(result.ToString(), out int ortalamaVade))
                {
                    return ortalamaVade;
                }


            }

            return 0;
        }

        /// <summary>
        /// Looks up the stock item's special consumption tax rate and returns it together with the
        /// tax amount computed from the value passed in as miktar.
        /// </summary>
        private async Task<(double OtvOrani, double OtvTutari)> GetOtvTutari(SqlConnection conn, string stokKodu, double miktar)
        {
            // ISNULL maps a NULL rate to 0, so an item with no rate set takes the same zero path
            // as an item that is not found.
            string query = @"
SELECT ISNULL(OTVORANI, 0) 
FROM STOK 
WHERE STOKKODU = @StokKodu";

            using (SqlCommand cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.AddWithValue("@StokKodu", stokKodu);
                object? result = await cmd.ExecuteScalarAsync();
                // Only a rate above zero produces a tax; a missing item, an unparsable value or a
                // rate of 0 or below returns (0, 0).
                if (result != null && double.TryParse(result.ToString(), out double otvOrani) && otvOrani > 0)
                {
                    // The rate is a percentage of the passed value: a miktar of 200 with a rate of
                    // 10 gives 200 * 10 / 100 = 20.
                    double otvTutari = (miktar * otvOrani / 100);

                    return (otvOrani, otvTutari);
                }

            }

            return (0, 0);
        }
        /// <summary>
        /// Reads the five VAT rates from the first row of KDVORANLARI into a KdvOranlariModel,
        /// leaving all five at 0 when the table is empty.
        /// </summary>
        private async Task<KdvOranlariModel> GetKdvOranlari(SqlConnection conn)
        {
            KdvOranlariModel result = new KdvOranlariModel();

            string query = @"SELECT KDV1, KDV2, KDV3, KDV4, KDV5 FROM KDVORANLARI";

            using (SqlCommand cmd = new SqlCommand(query, conn))
            {
                using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                {
                    // Only one row is read; any further rows in KDVORANLARI are ignored.
                    if (await reader.ReadAsync())
                    {
                        // GetDouble expects the column to be a SQL float; a NULL value is stored
                        // as 0 instead of being read.
                        result.Kdv1 = reader.IsDBNull(reader.GetOrdinal("KDV1")) ? 0 : reader.GetDouble(reader.GetOrdinal("KDV1"));
                        result.Kdv2 = reader.IsDBNull(reader.GetOrdinal("KDV2")) ? 0 : reader.GetDouble(reader.GetOrdinal("KDV2"));
                        result.Kdv3 = reader.IsDBNull(reader.GetOrdinal("KDV3")) ? 0 : reader.GetDouble(reader.GetOrdinal("KDV3"));
                        result.Kdv4 = reader.IsDBNull(reader.GetOrdinal("KDV4")) ? 0 : reader.GetDouble(reader.GetOrdinal("KDV4"));
                        result.Kdv5 = reader.IsDBNull(reader.GetOrdinal("KDV5")) ? 0 : reader.GetDouble(reader.GetOrdinal("KDV5"));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Inserts the invoice master row into IRSALIYEMASTER2 using the document-wide VAT totals
        /// and the line subtotal, VAT and grand total worked out by the caller, then saves a
        /// matching visit record.
        /// </summary>
        private async Task InsertEvrakMasterAsync(SqlConnection conn, FaturaKaydetRequest request,
            double evrakKdv1Toplami, double evrakKdv2Toplami, double evrakKdv3Toplami, double evrakKdv4Toplami, double evrakKdv5Toplami,
            double satirAraToplam,
            double satirKdvTutari,
            double satirGenelToplam

            )
        {
            string insertQuery = @"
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

            using (SqlCommand cmd = new SqlCommand(insertQuery, conn))
            {
                // Builds the receipt number by joining the serial and the number, so serial "A"
                // with number 125 gives "A125"; this also changes request.FisNo on the caller's
                // object.
                request.FisNo = request.EvrakSeri + request.EvrakSira.ToString();

                cmd.Parameters.AddWithValue("@EvrakSeri", request.EvrakSeri);
                cmd.Parameters.AddWithValue("@EvrakSira", request.EvrakSira);
                cmd.Parameters.AddWithValue("@MusteriKodu", request.MusteriKodu);
                cmd.Parameters.AddWithValue("@AlisSatisTipi", request.AlisSatisTipi);
                cmd.Parameters.AddWithValue("@FisNo", request.FisNo); // Fiş Numarası
                cmd.Parameters.AddWithValue("@Tarih", request.EvrakTarihi);
                cmd.Parameters.AddWithValue("@OdemeTarihi", request.OdemeTarihi);
                cmd.Parameters.AddWithValue("@MalFazlasiKdv", 0);
                cmd.Parameters.AddWithValue("@MusteriIskontoToplami", 0);
                cmd.Parameters.AddWithValue("@EvrakIskontoToplami", 0);
                // The product discount total is the sum of the four numbered line-discount totals
                // plus the M total.
                cmd.Parameters.AddWithValue("@UrunIskontosuToplami", request.SatirIskontoToplami1 + request.SatirIskontoToplami2 + request.SatirIskontoToplami3 + request.SatirIskontoToplami4 + request.SatirIskontoToplamiM);
                cmd.Parameters.AddWithValue("@AraToplam", satirAraToplam);
                cmd.Parameters.AddWithValue("@KdvTutari", satirKdvTutari);
                cmd.Parameters.AddWithValue("@GenelToplam", satirGenelToplam);
                // The undiscounted figures come from the request's raw line totals, and the
                // undiscounted grand total is their sum: a line total of 1000 with VAT of 200
                // gives 1200.
                cmd.Parameters.AddWithValue("@IskontosuzAraToplam", request.SatirToplami);
                cmd.Parameters.AddWithValue("@IskontosuzKdvTutari", request.SatirKdvToplami);
                cmd.Parameters.AddWithValue("@IskontosuzGenelToplam", request.SatirToplami + request.SatirKdvToplami);
                cmd.Parameters.AddWithValue("@Aciklama", request.Aciklama);
                cmd.Parameters.AddWithValue("@DovizTipi", request.DovizTipi);
                cmd.Parameters.AddWithValue("@DovizKuru", request.DovizKuru);
                // The foreign-currency amount is the subtotal divided by the rate, so a subtotal
                // of 3000 at a rate of 30 gives 100; a rate of 1 leaves the amount in local
                // currency.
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
                // The salesperson code is filled from the user name of the request.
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
                // The SH columns repeat the same subtotal, VAT and grand total that go into
                // ARATOPLAM, KDVTUTARI and GENELTOPLAM.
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
                // The currency code column takes the same value as the currency type column.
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
                cmd.Parameters.AddWithValue("@KayitZamani", DateTime.Now);
                cmd.Parameters.AddWithValue("@Guncelleyen", string.Empty);
                cmd.Parameters.AddWithValue("@GuncellemeZamani", DateTime.Now);
                cmd.Parameters.AddWithValue("@OtvToplami", 0);
                // TAKIPNO and MASTERGUID both store request.MasterGuid, so the tracking number
                // equals the master GUID.
                cmd.Parameters.AddWithValue("@TakipNo", request.MasterGuid);
                cmd.Parameters.AddWithValue("@MasterGuid", request.MasterGuid);
                cmd.Parameters.AddWithValue("@EvrakTipi", request.EvrakTipi);

                await cmd.ExecuteNonQueryAsync();
            }

            // The visit is built only after the master insert has completed, so if saving the
            // visit fails, the invoice master row is already stored and this method does not
            // remove it. The visit is stamped as finished, with an end time set one hour after its
            // start.
            ZiyaretModel ziyaret = new ZiyaretModel()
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

            // A separate ZiyaretController is created with this controller's configuration, and
            // its visit save receives the user name, licence number and company name from the
            // request.
            ZiyaretController ziyaretController = new ZiyaretController(_configuration);
            await ziyaretController.KaydetZiyaret(ziyaret, request.KullaniciAdi, request.LisansNumarasi, request.SirketAdi);
        }

    }
}
