/*
 * Exercises the report endpoints end to end: each test writes collections, expenses, invoices or
 * visits through the API helpers or straight SQL, then reads a report over HTTP and checks which
 * document series, counts or totals come back. Tahsilat and Fatura post one-line documents with a
 * fixed customer, price and tax, Seriler reduces a report array to sorted series codes, and Mart
 * gives the March 2026 range most reports are queried with. All tests share one fixture database,
 * so each picks its own series codes and filters by prefix where other rows could appear.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace DorraTor.Tests
{
    public class RaporTests : IClassFixture<ApiFixture>
    {
        /// <summary>
        /// Query-string range for March 2026; the dated documents written below fall on the 10th or
        /// 12th, so they lie inside it.
        /// </summary>
        const string Mart = "baslangicTarihi=2026-03-01&bitisTarihi=2026-03-31";
        /// <summary>
        /// xUnit gives every test in this class the same fixture instance, so rows written by one
        /// test stay visible to the others; assertions therefore match on series codes that only
        /// one test uses.
        /// </summary>
        readonly ApiFixture _f;
        public RaporTests(ApiFixture f) { _f = f; }

        /// <summary>
        /// Posts a single collection or expense movement for the given salesperson, whose licence
        /// is built as LIS- plus the code, and fails with the response body as the message when the
        /// status is not a success. The amount is sent as Alacak with Borc zero, and the due date
        /// is the date part of tarih, which GetTahsilatRaporu returns as vadeTarihi.
        /// </summary>
        async Task Tahsilat(string plasiyer, string seri, string evrakTipi, string musteri, double tutar, DateTime tarih)
        {
            var cevap = await _f.Istemci.PostAsJsonAsync("/api/Tahsilat/CreateTahsilatMasraf", new
            {
                KullaniciAdi = plasiyer, LisansNumarasi = "LIS-" + plasiyer, SirketAdi = "TEST",
                MusteriKodu = musteri, HareketTuru = "A", Tarih = tarih, VadeTarihi = tarih.Date, FisNo = seri, EvrakSeri = seri, EvrakSiraNo = 1L,
                Aciklama = evrakTipi, Aciklama2 = "", Borc = 0.0, Alacak = tutar, DovizTipi = "TL", KasaKodu = "K1", EvrakTipi = evrakTipi, Banka = "", Sube = "", CekNo = "",
            });
            Assert.True(cevap.IsSuccessStatusCode, await cevap.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Saves a one-line invoice or dispatch for customer M1 dated 12 March 2026 at a fixed
        /// price of 10 and 20 percent VAT, so miktar 3 gives line total 30 and tax 6; the movement
        /// direction follows the buy/sell type, CIKIS for SATIS and GIRIS otherwise.
        /// </summary>
        async Task Fatura(string seri, string evrakTipi, string alisSatis, string normalIade, string stok = "S2", double miktar = 1) =>
            await _f.Post("/api/Fatura/EvrakKaydet", new
            {
                KullaniciAdi = "T01", LisansNumarasi = "LIS-T01", SirketAdi = "TEST", EvrakSeri = seri, EvrakSira = 1L, AlisSatisTipi = alisSatis,
                GirisCikisTipi = alisSatis == "SATIS" ? "CIKIS" : "GIRIS", EvrakTipi = evrakTipi, NormalIade = normalIade,
                EvrakTarihi = new DateTime(2026, 3, 12, 10, 0, 0), Teslimtarihi = new DateTime(2026, 3, 12), OdemeTarihi = new DateTime(2026, 4, 12),
                MusteriKodu = "M1", StokKodu = stok, BirimKodu = "ADET", Miktar = miktar, Fiyat = 10.0, SatirToplami = miktar * 10, SatirKdvOrani = 20.0, SatirKdvToplami = miktar * 2,
                DovizTipi = "TL", DovizKuru = 1.0, DepoKodu = 1, Aciklama = "", OdemeTipi = "NAKIT", OzelKod = "",
            });

        /// <summary>
        /// Keeps the evrakSeri values that start with onEk and sorts them so assertions do not
        /// depend on response order; the default empty prefix matches every string, so all rows are
        /// kept.
        /// </summary>
        static string[] Seriler(JsonElement rapor, string onEk = "") =>
            rapor.EnumerateArray().Select(r => r.GetProperty("evrakSeri").GetString()!).Where(s => s.StartsWith(onEk)).OrderBy(s => s).ToArray();

        [Fact]
        public async Task GunlukOzet_RotaZiyaretVeTahsilatToplami()
        {
            const string t03 = "kullaniciAdi=T03&lisansNumarasi=LIS-T03&sirketAdi=TEST";
            // DayOfWeek counts from Sunday as 0, so haftaBasi is this week's Sunday and g below
            // runs Sunday to Saturday; on a Wednesday bugun is 3 and today gets Z1 to Z3 plus the
            // collection's M1, four visits.
            int bugun = (int)DateTime.Today.DayOfWeek;
            DateTime haftaBasi = DateTime.Today.AddDays(-bugun);
            // Today's collections are 150 through the API plus 50 from the direct insert, the 200
            // checked later; the 1000 row is dated yesterday, so it only counts in the two-day
            // range, giving 1200.
            await Tahsilat("T03", "GT", "TAHSILAT", "M1", 150, DateTime.Now);
            _f.Sql("INSERT INTO CARIHAREKETLER (MUSTERIKODU, TARIH, ALACAK, EVRAKTIPI, IPTAL, PLASIYERKODU) VALUES ('M1', GETDATE(), 50, 'TAHSILAT', 0, 'T03')");
            _f.Sql($"INSERT INTO CARIHAREKETLER (MUSTERIKODU, TARIH, ALACAK, EVRAKTIPI, IPTAL, PLASIYERKODU) VALUES ('M1', '{DateTime.Today.AddDays(-1):yyyy-MM-dd} 12:00:00', 1000, 'TAHSILAT', 0, 'T03')");
            // weekday g of this week gets g + 1 visited customers; today already has the collection's visit to M1
            for (int g = 0; g < 7; g++)
                for (int k = g == bugun ? 1 : 0; k <= g; k++)
                    _f.Sql($"INSERT INTO ZIYARET (TARIH, MUSTERIKODU, PLASIYERKODU, KM, TUTAR) VALUES ('{haftaBasi.AddDays(g):yyyy-MM-dd} 11:00:00', 'Z{k}', 'T03', 0, 0)");

            for (int g = 0; g < 7; g++)
            {
                var gunluk = await _f.Get($"/api/Rapor/GetRotaZiyaretByGun?{t03}&gun={g}");
                Assert.Equal(1, gunluk.GetProperty("rotaSayisi").GetInt32());
                Assert.Equal(g + 1, gunluk.GetProperty("ziyaretSayisi").GetInt32());
            }
            var aralik = await _f.Get($"/api/Rapor/GetRotaZiyaretByTarihAraligi?{t03}&baslangicTarihi=2026-03-10&bitisTarihi=2026-03-31");
            Assert.Equal(1, aralik.GetProperty("rotaSayisi").GetInt32());
            // The end date is next Sunday, so all seven days are covered; the expected 8 is the
            // distinct customers Z0 to Z6 plus M1, not the 28 visit rows written this week.
            var hafta = await _f.Get($"/api/Rapor/GetRotaZiyaretByTarihAraligi?{t03}&baslangicTarihi={haftaBasi:yyyy-MM-dd}&bitisTarihi={haftaBasi.AddDays(7):yyyy-MM-dd}");
            Assert.Equal(8, hafta.GetProperty("ziyaretSayisi").GetInt32());

            Assert.Equal(200, (await _f.Get($"/api/Rapor/GetTahsilatByGun?{t03}&gun={bugun}")).GetProperty("tahsilatSayisi").GetDouble());
            var ikiGun = await _f.Get($"/api/Rapor/GetTahsilatByTarihAraligi?{t03}&baslangicTarihi={DateTime.Today.AddDays(-1):yyyy-MM-dd}&bitisTarihi={DateTime.Today.AddDays(1):yyyy-MM-dd}");
            Assert.Equal(1200, ikiGun.GetProperty("tahsilatSayisi").GetDouble());
        }

        [Fact]
        public async Task TahsilatVeMasrafRaporlari()
        {
            await Tahsilat("T01", "RT", "TAHSILAT", "M1", 250, new DateTime(2026, 3, 10, 9, 0, 0));
            await Tahsilat("T01", "RI", "TAHSILAT", "M1", 999, new DateTime(2026, 3, 10, 9, 30, 0));
            // Cancelling RI straight in the table checks that the collection report drops
            // cancelled movements, leaving RT as this test's only collection.
            _f.Sql("UPDATE CARIHAREKETLER2 SET IPTAL = 1 WHERE EVRAKSERI = 'RI'");
            // The expense is posted with the salesperson code T01 as its customer and must show up
            // only in the expense and combined reports.
            await Tahsilat("T01", "RM", "MASRAF", "T01", 40, new DateTime(2026, 3, 10, 12, 0, 0));
            await Fatura("RF", "FATURA", "SATIS", "NORMAL");

            var tahsilat = await _f.Get($"/api/Rapor/GetTahsilatRaporu?{ApiFixture.Kimlik}&{Mart}");
            // ERPT is expected though no test in this class writes it, so it belongs to the
            // fixture's starting data.
            Assert.Equal(new[] { "ERPT", "RT" }, Seriler(tahsilat));
            var rt = tahsilat.EnumerateArray().Single(r => r.GetProperty("evrakSeri").GetString() == "RT");
            Assert.Equal(250, rt.GetProperty("alacak").GetDouble());
            Assert.Equal("Test Bakkal", rt.GetProperty("unvan").GetString());
            Assert.Equal(new DateTime(2026, 3, 10), rt.GetProperty("vadeTarihi").GetDateTime());
            // The sales-and-collection report adds the RF sales invoice to the collections but
            // leaves out the RM expense.
            Assert.Equal(new[] { "ERPT", "RF", "RT" }, Seriler(await _f.Get($"/api/Rapor/GetSatisTahsilatRaporu?{ApiFixture.Kimlik}&{Mart}")));
            Assert.Equal(new[] { "RM" }, Seriler(await _f.Get($"/api/Rapor/GetMasrafRaporu?{ApiFixture.Kimlik}&{Mart}")));
            // The combined report holds collections and expenses but not the invoice.
            Assert.Equal(new[] { "ERPT", "RM", "RT" }, Seriler(await _f.Get($"/api/Rapor/GetTahsilatMasrafRaporu?{ApiFixture.Kimlik}&{Mart}")));
        }

        [Fact]
        public async Task EvrakListeleri_TeklifSiparisIrsaliyeFaturaVeIadeler()
        {
            await Fatura("LF", "FATURA", "SATIS", "NORMAL");
            await Fatura("LI", "IRSALIYE", "SATIS", "NORMAL");
            await Fatura("LA", "FATURA", "ALIS", "IADE");
            await Fatura("LS", "FATURA", "SATIS", "IADE");
            await _f.Post("/api/Siparis/EvrakKaydet", new
            {
                KullaniciAdi = "T01", LisansNumarasi = "LIS-T01", SirketAdi = "TEST", EvrakSeri = "LO", EvrakSira = 1L, AlisSatisTipi = "SATIS", GirisCikisTipi = "CIKIS",
                EvrakTipi = "SIPARIS", NormalIade = "NORMAL", EvrakTarihi = new DateTime(2026, 3, 12), Teslimtarihi = new DateTime(2026, 3, 14), OdemeTarihi = new DateTime(2026, 4, 12),
                MusteriKodu = "M1", StokKodu = "S1", BirimKodu = "ADET", Miktar = 2.0, Fiyat = 5.0, SatirToplami = 10.0, SatirKdvOrani = 20.0, SatirKdvToplami = 2.0,
                DovizTipi = "TL", DovizKuru = 1.0, DepoKodu = 1, FisNo = "LO1", Aciklama = "", OdemeTipi = "NAKIT", OzelKod = "",
            });

            // No offer is saved in this class, so the single offer totalling 118 comes from the
            // fixture's data; the order LO is 2 × 5 = 10 plus 20 percent VAT, 12.
            var teklif = Assert.Single((await _f.Get($"/api/Rapor/GetTeklifRaporu?{Mart}&{ApiFixture.Kimlik}")).EnumerateArray());
            Assert.Equal(118, teklif.GetProperty("genelToplam").GetDouble());
            var siparis = Assert.Single((await _f.Get($"/api/Rapor/GetSiparisRaporu?{Mart}&{ApiFixture.Kimlik}")).EnumerateArray());
            Assert.Equal(12, siparis.GetProperty("genelToplam").GetDouble());
            // The L prefix drops rows from other tests and the fixture; LI is a dispatch, so it is
            // listed here and not among the invoices.
            Assert.Equal(new[] { "LI" }, Seriler(await _f.Get($"/api/Rapor/GetIrsaliyeRaporu?{Mart}&{ApiFixture.Kimlik}"), "L"));
            // Both returns are still invoices and appear here, while the two return reports below
            // split them by buy or sell side.
            Assert.Equal(new[] { "LA", "LF", "LS" }, Seriler(await _f.Get($"/api/Rapor/GetFaturaRaporu?{Mart}&{ApiFixture.Kimlik}"), "L"));
            Assert.Equal(new[] { "LA" }, Seriler(await _f.Get($"/api/Rapor/GetAlisIadeFaturaRaporu?{Mart}&{ApiFixture.Kimlik}"), "L"));
            Assert.Equal(new[] { "LS" }, Seriler(await _f.Get($"/api/Rapor/GetSatisIadeFaturaRaporu?{Mart}&{ApiFixture.Kimlik}"), "L"));
        }

        [Fact]
        public async Task SiparisSevkRaporu_AcikSatiriOlanErpSiparisiBirKezListelenir()
        {
            // No order is written in this test; the single SATIS row is ERP order 77 with delivery
            // on 5 March, listed once although it has open lines, and nothing is expected for
            // ALIS.
            var rapor = await _f.Get($"/api/Rapor/GetSiparisRaporuSiparisSevk?{Mart}&{ApiFixture.Kimlik}&tipi=SATIS");
            var siparis = Assert.Single(rapor.EnumerateArray());
            Assert.Equal(77, siparis.GetProperty("evrakSira").GetInt64());
            Assert.Equal(new DateTime(2026, 3, 5), siparis.GetProperty("teslimTarihi").GetDateTime());
            Assert.Empty((await _f.Get($"/api/Rapor/GetSiparisRaporuSiparisSevk?{Mart}&{ApiFixture.Kimlik}&tipi=ALIS")).EnumerateArray());
        }

        [Fact]
        public async Task DepoStokVeAracYuklemeBosaltma()
        {
            // Selling 3 of S3 from depot 1 is expected to leave S3 at -3 there.
            await Fatura("DS", "FATURA", "SATIS", "NORMAL", stok: "S3", miktar: 3);
            await Fatura("DA", "IRSALIYE", "ALIS", "NORMAL", stok: "S1", miktar: 70); // the same net quantity as the transferred movements
            var stok = await _f.Get($"/api/Rapor/GetDepoStokRaporu?{ApiFixture.Kimlik}&depoKodu=1");
            // Exactly two S1 rows of 70 in Araç Depo are expected: the DA dispatch above and the
            // transferred movements it mirrors.
            Assert.Equal(2, stok.EnumerateArray().Count(s => s.GetProperty("stokKodu").GetString() == "S1" && s.GetProperty("miktar").GetDouble() == 70 && s.GetProperty("depoAdi").GetString() == "Araç Depo"));
            Assert.Contains(stok.EnumerateArray(), s => s.GetProperty("stokKodu").GetString() == "S3" && s.GetProperty("miktar").GetDouble() == -3 && s.GetProperty("depoKodu").GetInt32() == 1);
            // Depot 2 has no stock rows at all.
            Assert.Empty((await _f.Get($"/api/Rapor/GetDepoStokRaporu?{ApiFixture.Kimlik}&depoKodu=2")).EnumerateArray());

            // YUK and BOS are not written here; the loading and unloading reports for depot 1 must
            // each return only that one series.
            Assert.Equal(new[] { "YUK" }, Seriler(await _f.Get($"/api/Rapor/GetAracYuklemeRaporu?{Mart}&{ApiFixture.Kimlik}&depoKodu=1")));
            Assert.Equal(new[] { "BOS" }, Seriler(await _f.Get($"/api/Rapor/GetAracBosaltmaRaporu?{Mart}&{ApiFixture.Kimlik}&depoKodu=1")));
        }

        [Fact]
        public async Task ZiyaretRaporu_IslerinYazdigiZiyaretler()
        {
            await Tahsilat("T01", "ZT", "TAHSILAT", "M1", 80, DateTime.Now);
            await Fatura("ZF", "FATURA", "SATIS", "NORMAL");
            // The range is today to tomorrow because the collection is dated now; the invoice is
            // dated 12 March 2026, yet its visit is still expected in this range.
            var rapor = await _f.Get($"/api/Rapor/GetZiyaretRaporu?baslangicTarihi={DateTime.Today:yyyy-MM-dd}&bitisTarihi={DateTime.Today.AddDays(1):yyyy-MM-dd}&{ApiFixture.Kimlik}");
            var tahsilat = rapor.EnumerateArray().Single(z => z.GetProperty("evrakSeri").GetString() == "ZT");
            // Saving a collection writes a visit with this fixed text, the customer title and the
            // amount; saving an invoice writes one with its own text.
            Assert.Equal("Tahsilat Alındı", tahsilat.GetProperty("aciklama").GetString());
            Assert.Equal("Test Bakkal", tahsilat.GetProperty("unvan").GetString());
            Assert.Equal(80, tahsilat.GetProperty("tutar").GetDouble());
            Assert.Equal("Fatura Başladı", rapor.EnumerateArray().Single(z => z.GetProperty("evrakSeri").GetString() == "ZF").GetProperty("aciklama").GetString());
        }
    }
}
