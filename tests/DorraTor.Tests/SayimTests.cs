/*
 * Checks the stock-count endpoints: adding count lines, merging repeat scans, editing and deleting
 * single lines or a whole document, and reading lines back with stock names. Sayim builds one
 * request body per scanned line for salesperson T01 in depot 1, Ekle posts it and returns the row
 * id, and direct SQL reads and seeds the SAYIM table to confirm what the API stored.
 */
using System.Net;
using System.Net.Http.Json;

namespace DorraTor.Tests
{
    public class SayimTests : IClassFixture<ApiFixture>
    {
        readonly ApiFixture _f;
        public SayimTests(ApiFixture f) { _f = f; }

        /// <summary>
        /// Bodies differ only in series, slip number, stock code, quantity and shelf address; the
        /// barcode is 869 plus the stock code, and the date and price are fixed.
        /// </summary>
        static object Sayim(string seri, string fisNo, string stok, double miktar, string adres = "RAF1") => new
        {
            KullaniciAdi = "T01", LisansNumarasi = "LIS-T01", SirketAdi = "TEST",
            STOKKODU = stok, DEPOKODU = "1", MIKTAR = miktar, BIRIMKODU = "ADET", FISNO = fisNo, BARKOD = "869" + stok, MUSTERIKODU = "", PLASIYERKODU = "T01",
            TARIH = new DateTime(2026, 3, 10, 9, 0, 0), EVRAKSERI = seri, SERINO = "", LOTNO = "", FIYAT = 5.0, ADRESKODU = adres,
        };

        /// <summary>
        /// Returns the id the add endpoint reports, which for a repeated scan is the id of the row
        /// it merged into.
        /// </summary>
        async Task<int> Ekle(object sayim) => (await _f.Post("/api/Sayim/AddSayimSimple", sayim)).GetProperty("id").GetInt32();

        [Fact]
        public async Task Sayim_EkleAyniOkutmaMiktaraEklenir_DuzeltSil_BaskaPlasiyerinSatiri404()
        {
            int su = await Ekle(Sayim("DSA", "1", "S1", 3));
            int kola = await Ekle(Sayim("DSA", "1", "S2", 2));
            Assert.NotEqual(su, kola);
            // A second scan of S1 with the same series, slip and address reuses the row and adds
            // to it, 3 + 4 = 7, instead of replacing the quantity.
            Assert.Equal(su, await Ekle(Sayim("DSA", "1", "S1", 4)));
            Assert.Equal(7, Convert.ToDouble(_f.Sql($"SELECT MIKTAR FROM SAYIM WHERE ID = {su}")));
            // A different address RAF2 makes a separate row, while two scans with empty addresses
            // still merge, 1 + 2 = 3.
            Assert.NotEqual(su, await Ekle(Sayim("DSA", "1", "S1", 1, adres: "RAF2")));
            int adressiz = await Ekle(Sayim("DSA", "1", "S3", 1, adres: ""));
            Assert.Equal(adressiz, await Ekle(Sayim("DSA", "1", "S3", 2, adres: "")));
            Assert.Equal(3, Convert.ToDouble(_f.Sql($"SELECT MIKTAR FROM SAYIM WHERE ID = {adressiz}")));

            // The update replaces the quantity with 9 rather than adding it to the earlier 2.
            var duzelt = await _f.Istemci.PutAsJsonAsync($"/api/Sayim/UpdateSayimSimple?id={kola}&{ApiFixture.Kimlik}", Sayim("DSA", "1", "S2", 9));
            Assert.Equal(HttpStatusCode.OK, duzelt.StatusCode);
            Assert.Equal(9, Convert.ToDouble(_f.Sql($"SELECT MIKTAR FROM SAYIM WHERE ID = {kola}")));
            Assert.Equal(HttpStatusCode.OK, (await _f.Istemci.DeleteAsync($"/api/Sayim/DeleteSayim?id={kola}&{ApiFixture.Kimlik}")).StatusCode);
            Assert.Equal(0, _f.Sql($"SELECT COUNT(*) FROM SAYIM WHERE ID = {kola}"));

            // The row is inserted with SQL for salesperson T03, so T01's update and delete must
            // both answer 404 and leave its quantity of 5 unchanged; SCOPE_IDENTITY returns the
            // new id.
            int baskasi = Convert.ToInt32(_f.Sql("INSERT INTO SAYIM (STOKKODU, MIKTAR, FISNO, EVRAKSERI, PLASIYERKODU, AKTARILDI) VALUES ('S1', 5, '1', 'DSB', 'T03', 0); SELECT SCOPE_IDENTITY();"));
            Assert.Equal(HttpStatusCode.NotFound, (await _f.Istemci.PutAsJsonAsync($"/api/Sayim/UpdateSayimSimple?id={baskasi}&{ApiFixture.Kimlik}", Sayim("DSB", "1", "S1", 1))).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await _f.Istemci.DeleteAsync($"/api/Sayim/DeleteSayim?id={baskasi}&{ApiFixture.Kimlik}")).StatusCode);
            Assert.Equal(5, Convert.ToDouble(_f.Sql($"SELECT MIKTAR FROM SAYIM WHERE ID = {baskasi}")));
        }

        [Fact]
        public async Task SayimIncele_SatirlarStokAdlariylaSayiVeEvrakListesi_BosEvrak404()
        {
            await Ekle(Sayim("DSR", "4", "S1", 3));
            await Ekle(Sayim("DSR", "4", "S2", 2));
            // Both lookups, by series and number and by series and slip, must return the same two
            // lines with stock names joined in.
            foreach (var yol in new[] { $"GetSayimByEvrakSeriSira?evrakSeri=DSR&evrakSira=4", $"GetSayimlarByFisNo?evrakSeri=DSR&fisNo=4" })
            {
                var satirlar = await _f.Get($"/api/Sayim/{yol}&{ApiFixture.Kimlik}");
                Assert.Equal(new[] { "Test Kola", "Test Su" }, satirlar.EnumerateArray().Select(s => s.GetProperty("STOKADI").GetString()).OrderBy(s => s));
                Assert.Contains(satirlar.EnumerateArray(), s => s.GetProperty("MIKTAR").GetDouble() == 3 && !s.GetProperty("AKTARILDI").GetBoolean());
            }
            // Index 0 is S2, the line added second, so the slip lookup's row order is part of what
            // is checked.
            Assert.Equal("S2", (await _f.Get($"/api/Sayim/GetSayimlarByFisNo?evrakSeri=DSR&fisNo=4&{ApiFixture.Kimlik}"))[0].GetProperty("STOKKODU").GetString());
            // For an empty document the series-and-number lookup answers 404 while the slip lookup
            // returns an empty array.
            Assert.Equal(HttpStatusCode.NotFound, (await _f.Istemci.GetAsync($"/api/Sayim/GetSayimByEvrakSeriSira?evrakSeri=DSR&evrakSira=5&{ApiFixture.Kimlik}")).StatusCode);
            Assert.Empty((await _f.Get($"/api/Sayim/GetSayimlarByFisNo?evrakSeri=DSR&fisNo=5&{ApiFixture.Kimlik}")).EnumerateArray());
            Assert.Equal(2, (await _f.Get($"/api/Sayim/GetSayimCount?{ApiFixture.Kimlik}&evrakSeri=DSR&evrakSira=4")).GetInt32());
            var evraklar = await _f.Get($"/api/Sayim/GetSayimlar?{ApiFixture.Kimlik}");
            Assert.Contains(evraklar.EnumerateArray(), e => e.GetProperty("EVRAKSERI").GetString() == "DSR" && e.GetProperty("FISNO").GetString() == "4");
        }

        [Fact]
        public async Task EvrakSil_SayimEvrakininSatirlariSilinir()
        {
            await Ekle(Sayim("DSX", "2", "S1", 1));
            await Ekle(Sayim("DSX", "2", "S2", 1));
            // Deleting the document removes all its lines; a second delete finds nothing and
            // answers 404.
            Assert.Equal(HttpStatusCode.OK, (await _f.Istemci.DeleteAsync($"/api/Sayim/DeleteEvrak?{ApiFixture.Kimlik}&evrakSeri=DSX&evrakSira=2")).StatusCode);
            Assert.Equal(0, _f.Sql("SELECT COUNT(*) FROM SAYIM WHERE EVRAKSERI = 'DSX'"));
            Assert.Equal(HttpStatusCode.NotFound, (await _f.Istemci.DeleteAsync($"/api/Sayim/DeleteEvrak?{ApiFixture.Kimlik}&evrakSeri=DSX&evrakSira=2")).StatusCode);
        }
    }
}
