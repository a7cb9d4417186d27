/*
 * Exercises the Tahsilat HTTP endpoints end to end through the shared ApiFixture. Each test calls
 * the API through _f.Istemci or _f.Get, then checks the database directly with _f.Sql. The
 * Tahsilat helper builds one request body whose series, sequence and amount vary per test. Each
 * test therefore writes under its own EvrakSeri (TA, TC, TB, TP), and its SQL checks filter on
 * that series. The tests cover the form lookup lists, the save, read, update, cancel and delete
 * cycle, the ownership and transfer guards, and the print counter.
 */
using System.Net;
using System.Net.Http.Json;

namespace DorraTor.Tests
{
    public class TahsilatTests : IClassFixture<ApiFixture>
    {
        readonly ApiFixture _f;
        public TahsilatTests(ApiFixture f) { _f = f; }

        /// <summary>
        /// Builds an anonymous request body for user T01 on customer M1, paying into cash box K1.
        /// FisNo is seri and sira concatenated, so Tahsilat("TA", 1, 250) gives "TA1". Borc is 0
        /// and only Alacak carries the amount. cekVade defaults to null; the cheque test shows that
        /// when it is supplied it ends up in VADE.
        /// </summary>
        static object Tahsilat(string seri, long sira, double alacak, DateTime? cekVade = null) => new
        {
            KullaniciAdi = "T01", LisansNumarasi = "LIS-T01", SirketAdi = "TEST",
            MusteriKodu = "M1", HareketTuru = "A", Tarih = new DateTime(2026, 3, 10, 9, 0, 0), VadeTarihi = new DateTime(2026, 3, 10), FisNo = seri + sira,
            EvrakSeri = seri, EvrakSiraNo = sira, Aciklama = "Nakit tahsilat", Aciklama2 = "", Borc = 0.0, Alacak = alacak, DovizTipi = "TL", KasaKodu = "K1",
            EvrakTipi = "TAHSILAT", Enlem = 38.4, Boylam = 27.1, Banka = "", Sube = "", CekNo = "", CekVade = cekVade,
        };

        /// <summary>
        /// Posts to CreateTahsilatMasraf and fails the test unless the status is 200. It returns no
        /// ID, so callers look the row up afterwards by series.
        /// </summary>
        async Task Kaydet(object tahsilat) =>
            Assert.Equal(HttpStatusCode.OK, (await _f.Istemci.PostAsJsonAsync("/api/Tahsilat/CreateTahsilatMasraf", tahsilat)).StatusCode);

        [Fact]
        public async Task FormSecenekleri_OdemeTipiDovizVeKasa()
        {
            var tipler = await _f.Get($"/api/Tahsilat/GetOdemeTipleri?{ApiFixture.Kimlik}");
            // The codes are sorted before comparing, so the assertion holds whatever order the
            // endpoint returns them in.
            Assert.Equal(new[] { "ACIK", "NAKIT" }, tipler.EnumerateArray().Select(t => t.GetProperty("KODU").GetString()).OrderBy(k => k));
            // GetOdemeTipleriTahsilat is expected to narrow the list to NAKIT alone, while the
            // plain list also contains ACIK.
            var kasali = await _f.Get($"/api/Tahsilat/GetOdemeTipleriTahsilat?{ApiFixture.Kimlik}");
            Assert.Equal("NAKIT", Assert.Single(kasali.EnumerateArray()).GetProperty("KODU").GetString());
            var doviz = Assert.Single((await _f.Get($"/api/Tahsilat/GetDovizTipleri?{ApiFixture.Kimlik}")).EnumerateArray());
            Assert.Equal("TL", doviz.GetProperty("ADI").GetString());
            var kasa = Assert.Single((await _f.Get($"/api/Tahsilat/GetKasalar?{ApiFixture.Kimlik}&odemeTipi=NAKIT&dovizKodu=TL")).EnumerateArray());
            Assert.Equal("K1", kasa.GetProperty("KODU").GetString());
            // The same NAKIT query with USD must return an empty array, which shows the cash box
            // list is filtered by currency as well as payment type.
            Assert.Empty((await _f.Get($"/api/Tahsilat/GetKasalar?{ApiFixture.Kimlik}&odemeTipi=NAKIT&dovizKodu=USD")).EnumerateArray());
        }

        [Fact]
        public async Task TahsilatMasraf_KaydetOkuDegistirIptalSil()
        {
            await Kaydet(Tahsilat("TA", 1, 250));
            // Saving also writes exactly one ZIYARET row carrying the fixed description and the
            // amount 250.
            Assert.Equal(1, _f.Sql("SELECT COUNT(*) FROM ZIYARET WHERE EVRAKSERI = 'TA' AND ACIKLAMA = 'Tahsilat Alındı' AND TUTAR = 250"));
            var satir = Assert.Single((await _f.Get($"/api/Tahsilat/GetTahsilatMasrafBySeriSira?{ApiFixture.Kimlik}&evrakSeri=TA&evrakSiraNo=1&musteriKodu=M1")).EnumerateArray());
            Assert.Equal(250, satir.GetProperty("ALACAK").GetDouble());
            Assert.Equal("K1", satir.GetProperty("KASAKODU").GetString());
            Assert.Equal(new DateTime(2026, 3, 10), satir.GetProperty("VADETARIHI").GetDateTime());
            // A fresh record is not yet transferred, which is the precondition for the update,
            // cancel and delete calls that follow.
            Assert.False(satir.GetProperty("AKTARILDI").GetBoolean());
            // The ID is captured because the update, cancel and delete endpoints take it in the
            // query string rather than the series and sequence.
            int id = satir.GetProperty("ID").GetInt32();

            // The update body differs only in Alacak, 250 becoming 300, which is read back from
            // CARIHAREKETLER2.
            Assert.Equal(HttpStatusCode.OK, (await _f.Istemci.PutAsJsonAsync($"/api/Tahsilat/UpdateTahsilatMasraf?id={id}", Tahsilat("TA", 1, 300))).StatusCode);
            Assert.Equal(300, Convert.ToDouble(_f.Sql($"SELECT ALACAK FROM CARIHAREKETLER2 WHERE ID = {id}")));
            // Cancel sets IPTAL but keeps the row, so the delete that follows still finds it and
            // the count then drops to 0.
            Assert.Equal(HttpStatusCode.OK, (await _f.Istemci.PutAsJsonAsync($"/api/Tahsilat/UpdateTahsilatMasrafCancel?id={id}", Tahsilat("TA", 1, 300))).StatusCode);
            Assert.Equal(true, _f.Sql($"SELECT IPTAL FROM CARIHAREKETLER2 WHERE ID = {id}"));
            Assert.Equal(HttpStatusCode.OK, (await _f.Istemci.DeleteAsync($"/api/Tahsilat/DeleteTahsilatMasraf?id={id}&{ApiFixture.Kimlik}")).StatusCode);
            Assert.Equal(0, _f.Sql($"SELECT COUNT(*) FROM CARIHAREKETLER2 WHERE ID = {id}"));
        }

        [Fact]
        public async Task CekVadesiVadeyeYazilir_BaskaPlasiyerinKaydiDegismezIptalVeSilinmez()
        {
            await Kaydet(Tahsilat("TC", 1, 500, cekVade: new DateTime(2026, 6, 1)));
            // VADE receives the cheque due date rather than the VadeTarihi sent in the body.
            Assert.Equal(new DateTime(2026, 6, 1), _f.Sql("SELECT VADE FROM CARIHAREKETLER2 WHERE EVRAKSERI = 'TC'"));

            // Inserts a row owned by plasiyer T03 straight into the table; SCOPE_IDENTITY returns
            // its new ID. Requests made as T01 must then get 404 for it.
            int baskasi = Convert.ToInt32(_f.Sql("INSERT INTO CARIHAREKETLER2 (MUSTERIKODU, EVRAKSERI, EVRAKSIRANO, ALACAK, EVRAKTIPI, AKTARILDI, IPTAL, PLASIYERKODU) VALUES ('M1', 'TD', 1, 70, 'TAHSILAT', 0, 0, 'T03'); SELECT SCOPE_IDENTITY();"));
            Assert.Equal(HttpStatusCode.NotFound, (await _f.Istemci.PutAsJsonAsync($"/api/Tahsilat/UpdateTahsilatMasraf?id={baskasi}", Tahsilat("TD", 1, 1))).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await _f.Istemci.PutAsJsonAsync($"/api/Tahsilat/UpdateTahsilatMasrafCancel?id={baskasi}", Tahsilat("TD", 1, 1))).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await _f.Istemci.DeleteAsync($"/api/Tahsilat/DeleteTahsilatMasraf?id={baskasi}&{ApiFixture.Kimlik}")).StatusCode);
            // Alacak still 70 with IPTAL 0 confirms that none of the rejected calls changed,
            // cancelled or deleted the row.
            Assert.Equal(70, Convert.ToDouble(_f.Sql($"SELECT ALACAK FROM CARIHAREKETLER2 WHERE ID = {baskasi} AND IPTAL = 0")));
        }

        [Fact]
        public async Task AktarilmisKayit_DegistirIptalVeSilme400()
        {
            await Kaydet(Tahsilat("TB", 1, 100));
            var id = Convert.ToInt32(_f.Sql("SELECT ID FROM CARIHAREKETLER2 WHERE EVRAKSERI = 'TB'"));
            // Marks the row transferred directly in the database, bypassing the API.
            _f.Sql($"UPDATE CARIHAREKETLER2 SET AKTARILDI = 1 WHERE ID = {id}");
            Assert.Equal(HttpStatusCode.BadRequest, (await _f.Istemci.PutAsJsonAsync($"/api/Tahsilat/UpdateTahsilatMasraf?id={id}", Tahsilat("TB", 1, 999))).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await _f.Istemci.PutAsJsonAsync($"/api/Tahsilat/UpdateTahsilatMasrafCancel?id={id}", Tahsilat("TB", 1, 999))).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await _f.Istemci.DeleteAsync($"/api/Tahsilat/DeleteTahsilatMasraf?id={id}&{ApiFixture.Kimlik}")).StatusCode);
            // After the 400 responses, the original 100 remains and the row is still not
            // cancelled.
            Assert.Equal(100, Convert.ToDouble(_f.Sql($"SELECT ALACAK FROM CARIHAREKETLER2 WHERE ID = {id} AND IPTAL = 0")));
        }

        [Fact]
        public async Task Yazdirma_YeniTahsilatBirArtar_BilinmeyenEvrak404()
        {
            await Kaydet(Tahsilat("TP", 3, 50));
            // This query string is reused for both print calls.
            string evrak = $"{ApiFixture.Kimlik}&evrakSeri=TP&evrakSira=3&evrakTipi=TAHSILAT&normalIade=NORMAL";
            Assert.Equal(HttpStatusCode.OK, (await _f.Istemci.PostAsync("/api/Tahsilat/SetEvrakYazdirildi?" + evrak, null)).StatusCode);
            Assert.Equal(1, _f.Sql("SELECT YAZDIRMASAYISI FROM CARIHAREKETLER2 WHERE EVRAKSERI = 'TP'"));
            // Replace("=TP", "=YOK") changes only evrakSeri, because no other parameter value is
            // TP. The result names a series with no record, so the call returns 404.
            Assert.Equal(HttpStatusCode.NotFound, (await _f.Istemci.PostAsync("/api/Tahsilat/SetEvrakYazdirildi?" + evrak.Replace("=TP", "=YOK"), null)).StatusCode);
        }
    }
}
