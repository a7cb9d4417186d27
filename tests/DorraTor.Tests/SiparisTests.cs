/*
 * Checks the order endpoints: saving lines builds a header whose totals and tax slots follow the
 * lines, editing or deleting lines updates or removes that header, documents can be opened,
 * printed and deleted, and a failure part way rolls the whole call back. Satir returns one order
 * line as a mutable dictionary so tests can change EvrakTipi or add an ID, Evrak builds the query
 * string identifying a document, and Toplam reads a header column with SQL. Expected totals are
 * worked from the line values: net after discount plus VAT.
 */
using System.Net;
using System.Net.Http.Json;

namespace DorraTor.Tests
{
    public class SiparisTests : IClassFixture<ApiFixture>
    {
        readonly ApiFixture _f;
        public SiparisTests(ApiFixture f) { _f = f; }

        /// <summary>
        /// VAT is computed on the line total after the first discount, so 2 × 10 with 10 percent
        /// off gives 20 - 2 = 18 net and 3.6 VAT at 20 percent; FisNo is the series plus 1.
        /// </summary>
        static Dictionary<string, object?> Satir(string seri, string stok, double miktar, double fiyat, double kdvOrani, double iskonto1 = 0)
        {
            double toplam = miktar * fiyat, iskontoTutari = toplam * iskonto1 / 100;
            return new()
            {
                ["KullaniciAdi"] = "T01", ["LisansNumarasi"] = "LIS-T01", ["SirketAdi"] = "TEST",
                ["EvrakSeri"] = seri, ["EvrakSira"] = 1, ["AlisSatisTipi"] = "SATIS", ["GirisCikisTipi"] = "CIKIS", ["EvrakTipi"] = "SIPARIS", ["NormalIade"] = "NORMAL",
                ["EvrakTarihi"] = new DateTime(2026, 3, 10, 9, 0, 0), ["Teslimtarihi"] = new DateTime(2026, 3, 12), ["OdemeTarihi"] = new DateTime(2026, 4, 10),
                ["MusteriKodu"] = "M1", ["StokKodu"] = stok, ["BirimKodu"] = "ADET", ["Miktar"] = miktar, ["Fiyat"] = fiyat, ["SatirToplami"] = toplam,
                ["SatirKdvOrani"] = kdvOrani, ["SatirKdvToplami"] = (toplam - iskontoTutari) * kdvOrani / 100, ["Iskonto1"] = iskonto1, ["SatirIskontoToplami1"] = iskontoTutari, ["DovizTipi"] = "TL", ["DovizKuru"] = 1, ["DepoKodu"] = 1,
                ["FisNo"] = seri + "1", ["Aciklama"] = "", ["OdemeTipi"] = "NAKIT", ["OzelKod"] = "",
            };
        }

        /// <summary>
        /// Identifies a document by series, number, customer M1, SATIS side, type and NORMAL;
        /// callers vary only the series, number and type.
        /// </summary>
        static string Evrak(string seri, string sira = "1", string tipi = "SIPARIS") =>
            $"{ApiFixture.Kimlik}&evrakSeri={seri}&evrakSira={sira}&musteriKodu=M1&alisSatisTipi=SATIS&evrakTipi={tipi}&normalIade=NORMAL";

        /// <summary>
        /// Reads one header column for the series as a double, GENELTOPLAM unless another column is
        /// named.
        /// </summary>
        double Toplam(string seri, string sutun = "GENELTOPLAM") => Convert.ToDouble(_f.Sql($"SELECT {sutun} FROM SIPARISMASTER2 WHERE EVRAKSERI = '{seri}'"));

        [Fact]
        public async Task EvrakKaydetVeGuncelle_BaslikSatirlariIzler_ZiyaretYazilir()
        {
            await _f.Post("/api/Siparis/EvrakKaydet", Satir("SK", "S1", 10, 5, 20));
            // 10 × 5 = 50 plus 20 percent VAT of 10 gives 60, and that 10 is expected in
            // KDV4TOPLAM, the slot for the 20 percent rate.
            Assert.Equal(60, Toplam("SK"));
            Assert.Equal(1, _f.Sql("SELECT COUNT(*) FROM SIPARISMASTER2 WHERE EVRAKSERI = 'SK' AND DOVIZKODU = 'TL' AND KDV4TOPLAM = 10"));
            await _f.Post("/api/Siparis/EvrakKaydet", Satir("SK", "S2", 4, 10, 10));
            // Adding 4 × 10 = 40 at 10 percent VAT adds 44 to the same header, 60 + 44 = 104; the
            // visit is written once for the document, not once per line.
            Assert.Equal(104, Toplam("SK"));
            Assert.Equal(4, Toplam("SK", "KDV2TOPLAM"), 6); // the company's second rate is 10
            Assert.Equal(2, _f.Sql("SELECT COUNT(*) FROM SIPARISDETAY2 WHERE EVRAKSERI = 'SK'"));
            Assert.Equal(1, _f.Sql("SELECT COUNT(*) FROM ZIYARET WHERE EVRAKSERI = 'SK' AND ACIKLAMA = 'Siparis Başladı'"));

            var degisen = Satir("SK", "S2", 8, 10, 10);
            // Passing the existing line's ID makes EvrakGuncelle change that line in place: the
            // line count stays 2 and the total becomes 60 + 80 + 8 = 148.
            degisen["ID"] = Convert.ToInt32(_f.Sql("SELECT ID FROM SIPARISDETAY2 WHERE EVRAKSERI = 'SK' AND STOKKODU = 'S2'"));
            await _f.Post("/api/Siparis/EvrakGuncelle", degisen);
            Assert.Equal(8, Convert.ToDouble(_f.Sql("SELECT MIKTAR FROM SIPARISDETAY2 WHERE EVRAKSERI = 'SK' AND STOKKODU = 'S2'")));
            Assert.Equal(2, _f.Sql("SELECT COUNT(*) FROM SIPARISDETAY2 WHERE EVRAKSERI = 'SK'"));
            Assert.Equal(148, Toplam("SK"));
        }

        [Fact]
        public async Task EvrakAc_KendiSiparisiVeOnayliErpSiparisi_BilinmeyenEvrak404()
        {
            await _f.Post("/api/Siparis/EvrakKaydet", Satir("SA", "S2", 3, 10, 20));
            var master = await _f.Get("/api/Siparis/GetEvrakMaster?" + Evrak("SA"));
            // 3 × 10 = 30 plus 6 VAT gives 36; header and lines come back with the customer title
            // and stock name joined in.
            Assert.Equal(36, master.GetProperty("genelToplam").GetDouble());
            Assert.Equal("Test Bakkal", master.GetProperty("unvan").GetString());
            var satir = Assert.Single((await _f.Get("/api/Siparis/GetEvrakDetay?" + Evrak("SA"))).EnumerateArray());
            Assert.Equal("Test Kola", satir.GetProperty("stokAdi").GetString());
            Assert.Equal(3, satir.GetProperty("miktar").GetDouble());

            // Both endpoints read ERP order 77, which this class never writes, and must list its
            // S1 and S2 lines; an unknown series answers 404 on each.
            foreach (var yol in new[] { "GetEvrakDetayOnayli", "GetEvrakDetaySiparisSevk" })
            {
                var erp = await _f.Get($"/api/Siparis/{yol}?" + Evrak("ERP", "77"));
                Assert.Equal(new[] { "S1", "S2" }, erp.EnumerateArray().Select(s => s.GetProperty("stokKodu").GetString()).OrderBy(s => s));
                Assert.Contains(erp.EnumerateArray(), s => s.GetProperty("stokAdi").GetString() == "Test Su" && s.GetProperty("miktar").GetDouble() == 10);
                Assert.Equal(HttpStatusCode.NotFound, (await _f.Istemci.GetAsync($"/api/Siparis/{yol}?" + Evrak("YOK"))).StatusCode);
            }
            Assert.Equal(HttpStatusCode.NotFound, (await _f.Istemci.GetAsync("/api/Siparis/GetEvrakMaster?" + Evrak("YOK"))).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await _f.Istemci.GetAsync("/api/Siparis/GetEvrakDetay?" + Evrak("YOK"))).StatusCode);
        }

        [Fact]
        public async Task Silme_SatirSilinceBaslikIzler_SonSatirlaBaslikSilinir_EvrakSil()
        {
            await _f.Post("/api/Siparis/EvrakKaydet", Satir("SX", "S1", 10, 5, 20));
            await _f.Post("/api/Siparis/EvrakKaydet", Satir("SX", "S2", 2, 10, 20, iskonto1: 10));
            var ilk = Convert.ToInt32(_f.Sql("SELECT MIN(ID) FROM SIPARISDETAY2 WHERE EVRAKSERI = 'SX'"));
            // Deleting the first line leaves only the discounted S2 line, so the header is
            // recomputed from it: 18 net plus 3.6 VAT = 21.6.
            Assert.Equal(HttpStatusCode.OK, (await _f.Istemci.DeleteAsync($"/api/Siparis/DeleteEvrakDetay?id={ilk}&{ApiFixture.Kimlik}")).StatusCode);
            Assert.Equal(21.6, Toplam("SX"), 6);
            Assert.Equal(3.6, Toplam("SX", "KDV4TOPLAM"), 6);
            var son = Convert.ToInt32(_f.Sql("SELECT ID FROM SIPARISDETAY2 WHERE EVRAKSERI = 'SX'"));
            // Deleting the last line removes the header too, and deleting the same id again
            // answers 404.
            Assert.Equal(HttpStatusCode.OK, (await _f.Istemci.DeleteAsync($"/api/Siparis/DeleteEvrakDetay?id={son}&{ApiFixture.Kimlik}")).StatusCode);
            Assert.Equal(0, _f.Sql("SELECT COUNT(*) FROM SIPARISMASTER2 WHERE EVRAKSERI = 'SX'"));
            Assert.Equal(HttpStatusCode.NotFound, (await _f.Istemci.DeleteAsync($"/api/Siparis/DeleteEvrakDetay?id={son}&{ApiFixture.Kimlik}")).StatusCode);

            await _f.Post("/api/Siparis/EvrakKaydet", Satir("SY", "S1", 1, 5, 20));
            // Deleting by document identity removes both the lines and the header.
            Assert.Equal(HttpStatusCode.OK, (await _f.Istemci.DeleteAsync("/api/Siparis/DeleteEvrak?" + Evrak("SY"))).StatusCode);
            Assert.Equal(0, _f.Sql("SELECT COUNT(*) FROM SIPARISDETAY2 WHERE EVRAKSERI = 'SY'"));
            Assert.Equal(0, _f.Sql("SELECT COUNT(*) FROM SIPARISMASTER2 WHERE EVRAKSERI = 'SY'"));
        }

        [Fact]
        public async Task AyniSeriliTeklifSatirlariSiparisBasligininToplamlarinaKatilmaz_OtvliSatir()
        {
            // The offer and the order share series SW but get separate headers by type: the offer
            // holds 10 × 5 + 10 VAT = 60, the order 2 × 50 + 20 VAT = 120 with one line.
            var teklif = Satir("SW", "S1", 10, 5, 20);
            teklif["EvrakTipi"] = "TEKLIF";
            await _f.Post("/api/Siparis/EvrakKaydet", teklif);
            await _f.Post("/api/Siparis/EvrakKaydet", Satir("SW", "S3", 2, 50, 20));
            Assert.Equal(120, Convert.ToDouble(_f.Sql("SELECT GENELTOPLAM FROM SIPARISMASTER2 WHERE EVRAKSERI = 'SW' AND EVRAKTIPI = 'SIPARIS'")));
            Assert.Equal(1, _f.Sql("SELECT KALEMADEDI FROM SIPARISMASTER2 WHERE EVRAKSERI = 'SW' AND EVRAKTIPI = 'SIPARIS'"));
            Assert.Equal(60, Convert.ToDouble(_f.Sql("SELECT GENELTOPLAM FROM SIPARISMASTER2 WHERE EVRAKSERI = 'SW' AND EVRAKTIPI = 'TEKLIF'")));
            // The S3 line also stores an OTVTOPLAMI of 0.2, while the order header total is still
            // expected at 120.
            Assert.Equal(0.2, Convert.ToDouble(_f.Sql("SELECT OTVTOPLAMI FROM SIPARISDETAY2 WHERE EVRAKSERI = 'SW' AND STOKKODU = 'S3'")), 6);
        }

        [Fact]
        public async Task SonrakiAdimHataVerirse_KaydetVeEvrakSilGeriAlinir()
        {
            // A private fixture is used because this test adds a unique index and drops a table,
            // which would break the other tests sharing the class fixture.
            using var f = new ApiFixture();
            await f.Post("/api/Siparis/EvrakKaydet", Satir("SB", "S1", 1, 5, 20));
            // a header of another type already holds series SC number 1, and the company keeps one header per series and number
            f.Sql("CREATE UNIQUE INDEX TEK_EVRAK ON SIPARISMASTER2 (EVRAKSERI, EVRAKSIRA)");
            f.Sql("INSERT INTO SIPARISMASTER2 (EVRAKSERI, EVRAKSIRA, TIPI, EVRAKTIPI) VALUES ('SC', 1, 'ALIS', 'SIPARIS')");
            // Saving SC must fail on the unique index, and the failed save leaves no SC line
            // behind, so the line write is undone with it.
            Assert.Equal(HttpStatusCode.BadRequest, (await f.Istemci.PostAsJsonAsync("/api/Siparis/EvrakKaydet", Satir("SC", "S1", 1, 5, 20))).StatusCode);
            Assert.Equal(0, f.Sql("SELECT COUNT(*) FROM SIPARISDETAY2 WHERE EVRAKSERI = 'SC'"));

            f.Sql("DROP TABLE SIPARISACIKLAMALARI"); // the last table the document delete writes
            // With that table gone the delete fails with 500, and both SB rows still being present
            // shows the earlier deletes in the same call were rolled back.
            Assert.Equal(HttpStatusCode.InternalServerError, (await f.Istemci.DeleteAsync("/api/Siparis/DeleteEvrak?" + Evrak("SB"))).StatusCode);
            Assert.Equal(1, f.Sql("SELECT COUNT(*) FROM SIPARISDETAY2 WHERE EVRAKSERI = 'SB'"));
            Assert.Equal(1, f.Sql("SELECT COUNT(*) FROM SIPARISMASTER2 WHERE EVRAKSERI = 'SB'"));
        }

        [Fact]
        public async Task Yazdirma_BaslikVeSatirlarBirArtar_BilinmeyenEvrak404()
        {
            await _f.Post("/api/Siparis/EvrakKaydet", Satir("SP", "S1", 1, 5, 20));
            // Unlike Evrak, this query string carries no customer code.
            string evrak = $"{ApiFixture.Kimlik}&evrakSeri=SP&evrakSira=1&alisSatisTipi=SATIS&evrakTipi=SIPARIS&normalIade=NORMAL";
            // Marking the document as printed sets the print count to 1 on both the header and its
            // line.
            Assert.Equal(HttpStatusCode.OK, (await _f.Istemci.PostAsync("/api/Siparis/SetEvrakYazdirildi?" + evrak, null)).StatusCode);
            Assert.Equal(1, _f.Sql("SELECT YAZDIRMASAYISI FROM SIPARISMASTER2 WHERE EVRAKSERI = 'SP'"));
            Assert.Equal(1, _f.Sql("SELECT YAZDIRMASAYISI FROM SIPARISDETAY2 WHERE EVRAKSERI = 'SP'"));
            // Replacing =SP changes only the series, so the same request for series YOK answers
            // 404.
            Assert.Equal(HttpStatusCode.NotFound, (await _f.Istemci.PostAsync("/api/Siparis/SetEvrakYazdirildi?" + evrak.Replace("=SP", "=YOK"), null)).StatusCode);
        }
    }
}
