/*
 * Tests the invoice endpoints of the API from end to end: each test calls the API through the
 * fixture's HTTP client and then checks the rows it wrote with SQL on the TEST database. Every
 * test but one shares a single ApiFixture through IClassFixture, so each test uses its own
 * document series (FK, FD, FN, FS, FA, FX, FY, FW, FP) to keep its rows apart from the others. The
 * rollback test builds its own fixture because it drops a table. Satir builds one invoice line
 * with its totals, Evrak builds the query string that names one document, and Toplam reads one
 * column of a header.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace DorraTor.Tests
{
    public class FaturaTests : IClassFixture<ApiFixture>
    {
        readonly ApiFixture _f;
        public FaturaTests(ApiFixture f) { _f = f; }

        /// <summary>
        /// Builds the JSON body of one SATIS FATURA line for customer M1 with sequence 1, deriving
        /// the totals the way the assertions expect: toplam = miktar × fiyat, discount = toplam ×
        /// iskonto1 / 100, and KDV = (toplam − discount) × kdvOrani / 100. For example, Satir("FK",
        /// "S2", 4, 10, 10, iskonto1: 10) gives a toplam of 40, a discount of 4 and a KDV of 3.6.
        /// </summary>
        static Dictionary<string, object?> Satir(string seri, string stok, double miktar, double fiyat, double kdvOrani, double iskonto1 = 0, string doviz = "TL")
        {
            double toplam = miktar * fiyat, iskontoTutari = toplam * iskonto1 / 100;
            return new()
            {
                ["KullaniciAdi"] = "T01", ["LisansNumarasi"] = "LIS-T01", ["SirketAdi"] = "TEST",
                ["EvrakSeri"] = seri, ["EvrakSira"] = 1, ["AlisSatisTipi"] = "SATIS", ["GirisCikisTipi"] = "CIKIS", ["EvrakTipi"] = "FATURA", ["NormalIade"] = "NORMAL",
                ["EvrakTarihi"] = new DateTime(2026, 3, 10, 9, 0, 0), ["Teslimtarihi"] = new DateTime(2026, 3, 10), ["OdemeTarihi"] = new DateTime(2026, 4, 10),
                ["MusteriKodu"] = "M1", ["StokKodu"] = stok, ["BirimKodu"] = "ADET", ["Miktar"] = miktar, ["Fiyat"] = fiyat, ["SatirToplami"] = toplam,
                ["SatirKdvOrani"] = kdvOrani, ["SatirKdvToplami"] = (toplam - iskontoTutari) * kdvOrani / 100, ["Iskonto1"] = iskonto1, ["SatirIskontoToplami1"] = iskontoTutari,
                ["DovizTipi"] = doviz, ["DovizKuru"] = 1, ["DepoKodu"] = 1, ["Aciklama"] = "", ["OdemeTipi"] = "NAKIT", ["OzelKod"] = "",
            };
        }

        /// <summary>
        /// Names one document (series, sequence 1, customer M1, SATIS FATURA NORMAL) plus the login
        /// parameters, for the endpoints that look a document up.
        /// </summary>
        static string Evrak(string seri) => $"{ApiFixture.Kimlik}&evrakSeri={seri}&evrakSira=1&musteriKodu=M1&alisSatisTipi=SATIS&evrakTipi=FATURA&normalIade=NORMAL";

        double Toplam(string tablo, string seri, string sutun = "GENELTOPLAM") => Convert.ToDouble(_f.Sql($"SELECT {sutun} FROM {tablo} WHERE EVRAKSERI = '{seri}'"));

        [Fact]
        public async Task EvrakKaydet_IkiSatir_BasliklarCariHareketVeZiyaret()
        {
            await _f.Post("/api/Fatura/EvrakKaydet", Satir("FK", "S1", 10, 5, 20));
            // The first line is 10 × 5 = 50, and 20% KDV adds 10, so the waybill header, the
            // invoice header and the customer's debit all come to 60.
            Assert.Equal(60, Toplam("IRSALIYEMASTER2", "FK"));
            Assert.Equal(60, Toplam("FATURAMASTER2", "FK"));
            Assert.Equal(60, Toplam("CARIHAREKETLER2", "FK", "BORC"));

            await _f.Post("/api/Fatura/EvrakKaydet", Satir("FK", "S2", 4, 10, 10, iskonto1: 10));
            // The second line is 40 less a 4 discount, which is 36, so the net sum is 50 + 36 =
            // 86. Adding KDV of 10 + 3.6 gives a grand total of 99.6, compared to 6 decimals.
            Assert.Equal(86, Toplam("IRSALIYEMASTER2", "FK", "ARATOPLAM"));
            Assert.Equal(99.6, Toplam("IRSALIYEMASTER2", "FK"), 6);
            Assert.Equal(99.6, Toplam("FATURAMASTER2", "FK"), 6);
            Assert.Equal(99.6, Toplam("CARIHAREKETLER2", "FK", "BORC"), 6);
            Assert.Equal(2, _f.Sql("SELECT COUNT(*) FROM STOKHAR2 WHERE EVRAKSERI = 'FK'"));
            Assert.Equal(2, _f.Sql("SELECT KALEMADEDI FROM FATURAMASTER2 WHERE EVRAKSERI = 'FK'"));
            Assert.Equal(1, _f.Sql("SELECT COUNT(*) FROM ZIYARET WHERE EVRAKSERI = 'FK' AND ACIKLAMA = 'Fatura Başladı' AND MUSTERIKODU = 'M1' AND PLASIYERKODU = 'T01'"));
            // Each header must have its ZAMAN column set to something other than NULL or 0.
            Assert.Equal(0, _f.Sql("SELECT COUNT(*) FROM IRSALIYEMASTER2 WHERE EVRAKSERI = 'FK' AND ISNULL(ZAMAN, 0) = 0"));
            Assert.Equal(0, _f.Sql("SELECT COUNT(*) FROM FATURAMASTER2 WHERE EVRAKSERI = 'FK' AND ISNULL(ZAMAN, 0) = 0"));
            foreach (var tablo in new[] { "IRSALIYEMASTER2", "FATURAMASTER2" })
            {
                // The 20% KDV of the first line, 10, is expected in the fourth rate slot of each
                // header, and the 10% KDV of the second line, 3.6, in the second slot.
                Assert.Equal(1, _f.Sql($"SELECT COUNT(*) FROM {tablo} WHERE EVRAKSERI = 'FK' AND DOVIZKODU = 'TL' AND KDV4TOPLAM = 10"));
                Assert.Equal(3.6, Toplam(tablo, "FK", "KDV2TOPLAM"), 6); // the company's second rate is 10
            }
        }

        [Fact]
        public async Task EvrakKaydet_DovizKuruBirdenBuyukVeOtvliStok()
        {
            // The line is sent in USD at a price of 400, and the stored price is expected to be
            // 10, a factor of 40, even though DovizKuru in the body is 1. The net sum is then 2 ×
            // 10 = 20.
            await _f.Post("/api/Fatura/EvrakKaydet", Satir("FD", "S1", 2, 400, 20, doviz: "USD"));
            Assert.Equal(10, Convert.ToDouble(_f.Sql("SELECT FIYAT FROM STOKHAR2 WHERE EVRAKSERI = 'FD'")));
            Assert.Equal(20, Toplam("STOKHAR2", "FD", "ARATOPLAM"));

            await _f.Post("/api/Fatura/EvrakKaydet", Satir("FO", "S3", 2, 50, 20));
            // Stock S3 carries a special consumption tax. The expected 0.2 and 0.04 follow from
            // its rates in the test data for a line of 2 × 50.
            Assert.Equal(0.2, Toplam("STOKHAR2", "FO", "OTVTOPLAMI"), 6);
            Assert.Equal(0.04, Toplam("STOKHAR2", "FO", "OTV"), 6);
        }

        [Fact]
        public async Task EvrakKontrol_KaydedilmedenOnceSifirSonraBir()
        {
            string kontrol = $"{ApiFixture.Kimlik}&evrakSeri=FN&evrakSira=1&evrakTipi=FATURA&alisSatisTipi=SATIS&normalIade=NORMAL";
            // Both checks answer with an array whose first element has a SONUC field. Before the
            // save, both report 0 for the FN document.
            Assert.Equal(0, (await _f.Get($"/api/Fatura/GetEvrakKontrol?{kontrol}&musteriKodu=M1"))[0].GetProperty("SONUC").GetInt32());
            Assert.Equal(0, (await _f.Get($"/api/Fatura/GetEvrakVarmi?{kontrol}"))[0].GetProperty("SONUC").GetInt32());
            await _f.Post("/api/Fatura/EvrakKaydet", Satir("FN", "S1", 1, 5, 20));
            Assert.Equal(1, (await _f.Get($"/api/Fatura/GetEvrakKontrol?{kontrol}&musteriKodu=M1"))[0].GetProperty("SONUC").GetInt32());
            // The same document queried with another customer code gives 0, so GetEvrakKontrol
            // matches on the customer as well, while GetEvrakVarmi takes no customer at all.
            Assert.Equal(0, (await _f.Get($"/api/Fatura/GetEvrakKontrol?{kontrol}&musteriKodu=BASKA"))[0].GetProperty("SONUC").GetInt32());
            Assert.Equal(1, (await _f.Get($"/api/Fatura/GetEvrakVarmi?{kontrol}"))[0].GetProperty("SONUC").GetInt32());
        }

        [Fact]
        public async Task EBelge_SeriSiraVeNumaraKullanipGeriVerme()
        {
            // The test data has series EAR for e-archive documents, with 10 as its last number.
            Assert.Equal("EAR", (await _f.Get($"/api/Fatura/GetSonEvrakSeriEBelge?{ApiFixture.Kimlik}&belgeTuru=EARSIV"))[0].GetProperty("SONUC").GetString());
            string sira = $"/api/Fatura/GetSonEvrakSiraEBelge?{ApiFixture.Kimlik}&evrakSeri=EAR&belgeTuru=EARSIV";
            Assert.Equal(10, (await _f.Get(sira))[0].GetProperty("SONUC").GetInt64());

            string numara = $"{ApiFixture.Kimlik}&evrakSeri=EAR&evrakSira=11&alisSatisTipi=SATIS&evrakTipi=FATURA&normalIade=NORMAL&belgeTuru=EARSIV";
            // Using number 11 moves the last number to 11, and marking the same number deleted
            // moves it back to 10.
            Assert.Equal(HttpStatusCode.OK, (await _f.Istemci.PostAsync($"/api/Fatura/SetEBelgeFisNo?{numara}", null)).StatusCode);
            Assert.Equal(11, (await _f.Get(sira))[0].GetProperty("SONUC").GetInt64());
            Assert.Equal(HttpStatusCode.OK, (await _f.Istemci.PostAsync($"/api/Fatura/SetEBelgeFisNoIsDeleted?{numara}", null)).StatusCode);
            Assert.Equal(10, (await _f.Get(sira))[0].GetProperty("SONUC").GetInt64());

            // There is no series for EFATURA, so that lookup gives 404. Deleting number 11 a
            // second time also gives 404.
            Assert.Equal(HttpStatusCode.NotFound, (await _f.Istemci.GetAsync($"/api/Fatura/GetSonEvrakSeriEBelge?{ApiFixture.Kimlik}&belgeTuru=EFATURA")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await _f.Istemci.PostAsync($"/api/Fatura/SetEBelgeFisNoIsDeleted?{numara}", null)).StatusCode);
        }

        [Fact]
        public async Task EvrakKaydetSiparisSevk_SiparisSatiriTeslimEdilirVeBaglanir()
        {
            // Reads the lines of order ERP/77 and sends its S1 line as SiparisDetay with a
            // shipment of 4 × 5 at 20% KDV: 20 + 4 = 24. The API is expected to record 4 as
            // delivered on that order line and to link the invoice to the order in EVRAKBAGLAMA.
            var satirlar = await _f.Get("/api/Siparis/GetEvrakDetaySiparisSevk?" + ApiFixture.Kimlik + "&evrakSeri=ERP&evrakSira=77&musteriKodu=M1&alisSatisTipi=SATIS&evrakTipi=SIPARIS&normalIade=NORMAL");
            var siparisSatiri = satirlar.EnumerateArray().First(s => s.GetProperty("stokKodu").GetString() == "S1");
            var istek = Satir("FS", "S1", 4, 5, 20);
            istek["SiparisDetay"] = siparisSatiri;
            await _f.Post("/api/Fatura/EvrakKaydetSiparisSevk", istek);

            Assert.Equal(24, Toplam("FATURAMASTER2", "FS"));
            Assert.Equal(24, Toplam("CARIHAREKETLER2", "FS", "BORC"));
            Assert.Equal(4, Convert.ToDouble(_f.Sql($"SELECT TESLIMMIKTAR FROM SIPARISDETAY WHERE ID = {siparisSatiri.GetProperty("id").GetInt32()}")));
            Assert.Equal(1, _f.Sql("SELECT COUNT(*) FROM EVRAKBAGLAMA WHERE EVRAKSERI = 'FS' AND BAGLIEVRAKSERI = 'ERP' AND BAGLIEVRAKSIRA = 77 AND BAGLANANEVRAKTIPI = 'SIPARIS'"));
            Assert.Equal(1, _f.Sql("SELECT COUNT(*) FROM ZIYARET WHERE EVRAKSERI = 'FS'"));
            Assert.Equal(0, _f.Sql("SELECT COUNT(*) FROM IRSALIYEMASTER2 WHERE EVRAKSERI = 'FS' AND ISNULL(ZAMAN, 0) = 0"));
            Assert.Equal(0, _f.Sql("SELECT COUNT(*) FROM STOKHAR2 WHERE EVRAKSERI = 'FS' AND ISNULL(ZAMAN, 0) = 0"));
            foreach (var tablo in new[] { "IRSALIYEMASTER2", "FATURAMASTER2" })
                Assert.Equal(1, _f.Sql($"SELECT COUNT(*) FROM {tablo} WHERE EVRAKSERI = 'FS' AND DOVIZKODU = 'TL' AND KDV4TOPLAM = 4"));
        }

        [Fact]
        public async Task EvrakAc_BaslikVeSatirlar_BilinmeyenEvrak404()
        {
            // A line of 3 × 10 = 30 plus 20% KDV of 6 gives the 36 expected as the grand total.
            // "Test Bakkal" is customer M1 and "Test Kola" is stock S2 in the test data.
            await _f.Post("/api/Fatura/EvrakKaydet", Satir("FA", "S2", 3, 10, 20));
            var master = await _f.Get("/api/Fatura/GetEvrakMaster?" + Evrak("FA"));
            Assert.Equal("Test Bakkal", master.GetProperty("unvan").GetString());
            Assert.Equal(36, master.GetProperty("genelToplam").GetDouble());
            Assert.Equal(new DateTime(2026, 3, 10, 9, 0, 0), master.GetProperty("tarih").GetDateTime());
            var detay = await _f.Get("/api/Fatura/GetEvrakDetay?" + Evrak("FA"));
            var satir = Assert.Single(detay.EnumerateArray());
            Assert.Equal("Test Kola", satir.GetProperty("stokAdi").GetString());
            Assert.Equal(3, satir.GetProperty("miktar").GetDouble());
            Assert.Equal(1, satir.GetProperty("evrakSira").GetInt64());
            Assert.False(satir.GetProperty("iptal").GetBoolean());

            // The unknown series YOK gives 404 from both the header and the detail endpoint.
            Assert.Equal(HttpStatusCode.NotFound, (await _f.Istemci.GetAsync("/api/Fatura/GetEvrakMaster?" + Evrak("YOK"))).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await _f.Istemci.GetAsync("/api/Fatura/GetEvrakDetay?" + Evrak("YOK"))).StatusCode);
        }

        [Fact]
        public async Task Silme_SatirSilinceBasliklarIzler_SonSatirlaBaslikVeCariSilinir_EvrakSil()
        {
            await _f.Post("/api/Fatura/EvrakKaydet", Satir("FX", "S1", 10, 5, 20));
            await _f.Post("/api/Fatura/EvrakKaydet", Satir("FX", "S2", 2, 10, 20, iskonto1: 10));
            var ilk = Convert.ToInt32(_f.Sql("SELECT MIN(ID) FROM STOKHAR2 WHERE EVRAKSERI = 'FX'"));
            // Deleting the S1 line (60) leaves the S2 line: 2 × 10 = 20, less a 2 discount, is 18,
            // plus 20% KDV of 3.6 gives 21.6, and the headers' KDV4TOPLAM drops to 3.6.
            Assert.Equal(HttpStatusCode.OK, (await _f.Istemci.DeleteAsync($"/api/Fatura/DeleteEvrakDetay?id={ilk}&{ApiFixture.Kimlik}")).StatusCode);
            Assert.Equal(21.6, Toplam("IRSALIYEMASTER2", "FX"), 6);
            Assert.Equal(21.6, Toplam("FATURAMASTER2", "FX"), 6);
            Assert.Equal(3.6, Toplam("IRSALIYEMASTER2", "FX", "KDV4TOPLAM"), 6);
            Assert.Equal(3.6, Toplam("FATURAMASTER2", "FX", "KDV4TOPLAM"), 6);

            var son = Convert.ToInt32(_f.Sql("SELECT ID FROM STOKHAR2 WHERE EVRAKSERI = 'FX'"));
            // Deleting the last line also removes both headers and the customer movement, so
            // deleting the same ID again gives 404.
            Assert.Equal(HttpStatusCode.OK, (await _f.Istemci.DeleteAsync($"/api/Fatura/DeleteEvrakDetay?id={son}&{ApiFixture.Kimlik}")).StatusCode);
            Assert.Equal(0, _f.Sql("SELECT COUNT(*) FROM IRSALIYEMASTER2 WHERE EVRAKSERI = 'FX'"));
            Assert.Equal(0, _f.Sql("SELECT COUNT(*) FROM FATURAMASTER2 WHERE EVRAKSERI = 'FX'"));
            Assert.Equal(0, _f.Sql("SELECT COUNT(*) FROM CARIHAREKETLER2 WHERE EVRAKSERI = 'FX'"));
            Assert.Equal(HttpStatusCode.NotFound, (await _f.Istemci.DeleteAsync($"/api/Fatura/DeleteEvrakDetay?id={son}&{ApiFixture.Kimlik}")).StatusCode);

            await _f.Post("/api/Fatura/EvrakKaydet", Satir("FY", "S1", 1, 5, 20));
            await _f.Post("/api/Fatura/EvrakKaydet", Satir("FY", "S2", 1, 5, 20));
            // DeleteEvrak removes every line, both headers and the customer movement of document
            // FY at once.
            Assert.Equal(HttpStatusCode.OK, (await _f.Istemci.DeleteAsync("/api/Fatura/DeleteEvrak?" + Evrak("FY"))).StatusCode);
            foreach (var tablo in new[] { "STOKHAR2", "IRSALIYEMASTER2", "FATURAMASTER2", "CARIHAREKETLER2" })
                Assert.Equal(0, _f.Sql($"SELECT COUNT(*) FROM {tablo} WHERE EVRAKSERI = 'FY'"));
        }

        [Fact]
        public async Task AyniSeriliIrsaliyeSatirlari_FaturaBasligininToplamlarinaKatilmaz()
        {
            // A waybill line under the same series FW is saved first. Only the two invoice lines,
            // 1 × 10 and 2 × 10, plus 20% KDV, count in the invoice header: 30 + 6 = 36, with a
            // KALEMADEDI of 2.
            var irsaliye = Satir("FW", "S1", 10, 5, 20);
            irsaliye["EvrakTipi"] = "IRSALIYE";
            await _f.Post("/api/Fatura/EvrakKaydet", irsaliye);
            await _f.Post("/api/Fatura/EvrakKaydet", Satir("FW", "S2", 1, 10, 20));
            await _f.Post("/api/Fatura/EvrakKaydet", Satir("FW", "S2", 2, 10, 20));
            string fatura = "FROM FATURAMASTER2 WHERE EVRAKSERI = 'FW' AND EVRAKTIPI = 'FATURA'";
            Assert.Equal(36, Convert.ToDouble(_f.Sql("SELECT GENELTOPLAM " + fatura)));
            Assert.Equal(2, _f.Sql("SELECT KALEMADEDI " + fatura));

            var ilk = Convert.ToInt32(_f.Sql("SELECT MIN(ID) FROM STOKHAR2 WHERE EVRAKSERI = 'FW' AND EVRAKTIPI = 'FATURA'"));
            // Deleting the first invoice line (1 × 10, which is 12 with KDV) leaves 24 on both
            // invoice headers. The waybill header keeps its 10 × 5 + 10 = 60.
            Assert.Equal(HttpStatusCode.OK, (await _f.Istemci.DeleteAsync($"/api/Fatura/DeleteEvrakDetay?id={ilk}&{ApiFixture.Kimlik}")).StatusCode);
            Assert.Equal(24, Convert.ToDouble(_f.Sql("SELECT GENELTOPLAM " + fatura)));
            Assert.Equal(24, Convert.ToDouble(_f.Sql("SELECT GENELTOPLAM FROM IRSALIYEMASTER2 WHERE EVRAKSERI = 'FW' AND EVRAKTIPI = 'FATURA'")));
            Assert.Equal(60, Convert.ToDouble(_f.Sql("SELECT GENELTOPLAM FROM IRSALIYEMASTER2 WHERE EVRAKSERI = 'FW' AND EVRAKTIPI = 'IRSALIYE'")));
        }

        [Fact]
        public async Task SonrakiAdimHataVerirse_KaydetSatirSilVeEvrakSilGeriAlinir()
        {
            // This test uses a fresh fixture of its own, because dropping the table would break
            // the shared one.
            using var f = new ApiFixture();
            await f.Post("/api/Fatura/EvrakKaydet", Satir("FA", "S1", 1, 5, 20));
            await f.Post("/api/Fatura/EvrakKaydet", Satir("FB", "S1", 1, 5, 20));
            f.Sql("DROP TABLE CARIHAREKETLER2"); // the last table each of the three jobs writes

            var satir = Convert.ToInt32(f.Sql("SELECT ID FROM STOKHAR2 WHERE EVRAKSERI = 'FA'"));
            // With CARIHAREKETLER2 gone, deleting a line and deleting a document fail with 500,
            // and saving fails with 400. Each of these jobs must be rolled back as a whole.
            Assert.Equal(HttpStatusCode.InternalServerError, (await f.Istemci.DeleteAsync($"/api/Fatura/DeleteEvrakDetay?id={satir}&{ApiFixture.Kimlik}")).StatusCode);
            Assert.Equal(HttpStatusCode.InternalServerError, (await f.Istemci.DeleteAsync("/api/Fatura/DeleteEvrak?" + Evrak("FB"))).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await f.Istemci.PostAsJsonAsync("/api/Fatura/EvrakKaydet", Satir("FC", "S1", 1, 5, 20))).StatusCode);
            // FA and FB each still have their one row in every one of the three tables, and FC
            // wrote nothing, so each count stays at 2.
            foreach (var tablo in new[] { "STOKHAR2", "IRSALIYEMASTER2", "FATURAMASTER2" })
                Assert.Equal(2, f.Sql($"SELECT COUNT(*) FROM {tablo} WHERE EVRAKSERI IN ('FA', 'FB', 'FC')"));
        }

        /// <summary>
        /// Runs the same proforma save through the Fatura and the Siparis controller, each with its
        /// own series.
        /// </summary>
        [Theory]
        [InlineData("Fatura", "PF1")]
        [InlineData("Siparis", "PS1")]
        public async Task EvrakKaydetSp_ProformaProseduruTeklifRaporundaListelenir(string controller, string seri)
        {
            string satir = $"EvrakSeri={seri}&EvrakSira=5&Tarih=2026-03-11&TeslimTarihi=2026-03-12&Tipi=SATIS&Cinsi=P&MusteriKodu=M1&StokKodu=S1&Fiyat=5&BirimKodu=ADET"
                + "&Iskonto1=0&Iskonto2=0&Iskonto3=0&Iskonto4=0&KdvOrani=20&Aciklama=a&Aciklama2=b&DepoKodu=1&DovizTipi=TL&OzelKod=x&AdresNo=0&Enlem=0&Boylam=0";
            // Two lines of the same proforma are posted: 2 × 5 = 10 with 2 KDV, and 4 × 5 = 20
            // with 4 KDV. The report for March, which holds the date 2026-03-11, must list the
            // proforma once, with an araToplam of 30 and a genelToplam of 36.
            Assert.Equal(HttpStatusCode.OK, (await _f.Istemci.PostAsync($"/api/{controller}/EvrakKaydetSp?{ApiFixture.Kimlik}&{satir}&Sirano=1&Miktar=2&AraToplam=10&KdvToplami=2", null)).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await _f.Istemci.PostAsync($"/api/{controller}/EvrakKaydetSp?{ApiFixture.Kimlik}&{satir}&Sirano=2&Miktar=4&AraToplam=20&KdvToplami=4", null)).StatusCode);

            var rapor = await _f.Get($"/api/Rapor/GetTeklifRaporu?{ApiFixture.Kimlik}&baslangicTarihi=2026-03-01&bitisTarihi=2026-03-31");
            var teklif = Assert.Single(rapor.EnumerateArray(), t => t.GetProperty("evrakSeri").GetString() == seri);
            Assert.Equal(30, teklif.GetProperty("araToplam").GetDouble());
            Assert.Equal(36, teklif.GetProperty("genelToplam").GetDouble());
            Assert.Equal("Test Bakkal", teklif.GetProperty("unvan").GetString());
        }

        [Fact]
        public async Task Yazdirma_BaslikVeSatirlarBirArtar_BilinmeyenEvrak404()
        {
            await _f.Post("/api/Fatura/EvrakKaydet", Satir("FP", "S1", 1, 5, 20));
            string evrak = $"{ApiFixture.Kimlik}&evrakSeri=FP&evrakSira=1&alisSatisTipi=SATIS&evrakTipi=FATURA&normalIade=NORMAL";
            // Marking the document printed raises the print count from 0 to 1 on both headers and
            // on the line. The same call with series YOK gives 404.
            Assert.Equal(HttpStatusCode.OK, (await _f.Istemci.PostAsync("/api/Fatura/SetEvrakYazdirildi?" + evrak, null)).StatusCode);
            Assert.Equal(1, _f.Sql("SELECT YAZDIRMASAYISI FROM IRSALIYEMASTER2 WHERE EVRAKSERI = 'FP'"));
            Assert.Equal(1, _f.Sql("SELECT YAZDIRMASAYISI FROM FATURAMASTER2 WHERE EVRAKSERI = 'FP'"));
            Assert.Equal(1, _f.Sql("SELECT YAZDIRMASAYISI FROM STOKHAR2 WHERE EVRAKSERI = 'FP'"));
            Assert.Equal(HttpStatusCode.NotFound, (await _f.Istemci.PostAsync("/api/Fatura/SetEvrakYazdirildi?" + evrak.Replace("=FP", "=YOK"), null)).StatusCode);
        }
    }
}
