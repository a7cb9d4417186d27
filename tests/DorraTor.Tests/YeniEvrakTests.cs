/*
 * Checks behaviour shared by the Fatura, Siparis, Sayim and Tahsilat controllers: suggesting the
 * next document series and sequence, and answering 401 to bad credentials. Each theory row
 * supplies a controller name, its series prefix and an SQL template that inserts a document owned
 * by T01.
 */
using System.Net;

namespace DorraTor.Tests
{
    public class YeniEvrakTests : IClassFixture<ApiFixture>
    {
        readonly ApiFixture _f;
        public YeniEvrakTests(ApiFixture f) { _f = f; }

        /// <summary>
        /// In each template, {0} is the series and {1} the sequence. Sayim stores the sequence in
        /// FISNO, which is quoted in its template.
        /// </summary>
        [Theory]
        [InlineData("Fatura", "FT", "INSERT INTO FATURAMASTER2 (EVRAKSERI, EVRAKSIRA, PLASIYERKODU, EVRAKTIPI) VALUES ('{0}', {1}, 'T01', 'FATURA')")]
        [InlineData("Siparis", "SIP", "INSERT INTO SIPARISMASTER2 (EVRAKSERI, EVRAKSIRA, PLASIYERKODU, EVRAKTIPI) VALUES ('{0}', {1}, 'T01', 'SIPARIS')")]
        [InlineData("Sayim", "DS", "INSERT INTO SAYIM (EVRAKSERI, FISNO, PLASIYERKODU, AKTARILDI, STOKKODU, MIKTAR) VALUES ('{0}', '{1}', 'T01', 0, 'S1', 1)")]
        [InlineData("Tahsilat", "TAH", "INSERT INTO CARIHAREKETLER2 (EVRAKSERI, EVRAKSIRANO, PLASIYERKODU, EVRAKTIPI) VALUES ('{0}', {1}, 'T01', 'TAHSILAT')")]
        public async Task YeniEvrak_SeriVeSira_EvrakYokkenVeVarken(string controller, string onEk, string evrakEkle)
        {
            var seri = await _f.Get($"/api/{controller}/GetSonEvrakSeri?{ApiFixture.Kimlik}");
            // With no documents, the suggested series is the prefix plus the user code, e.g. "FT"
            // + "T01" gives "FTT01".
            Assert.Equal(onEk + "T01", seri[0].GetProperty("SONUC").GetString());
            var sira = await _f.Get($"/api/{controller}/GetSonEvrakSira?{ApiFixture.Kimlik}&evrakSeri=X{onEk}");
            // ToString rather than GetString lets the check pass whether SONUC comes back as a
            // JSON number or a string.
            Assert.Equal("0", sira[0].GetProperty("SONUC").ToString());

            _f.Sql(string.Format(evrakEkle, "X" + onEk, 7));
            // Sequences 7 and 9 are inserted, so the expected last sequence is 9, the highest
            // value, not 2, the row count.
            _f.Sql(string.Format(evrakEkle, "X" + onEk, 9));

            seri = await _f.Get($"/api/{controller}/GetSonEvrakSeri?{ApiFixture.Kimlik}");
            Assert.Equal("X" + onEk, seri[0].GetProperty("SONUC").GetString());
            sira = await _f.Get($"/api/{controller}/GetSonEvrakSira?{ApiFixture.Kimlik}&evrakSeri=X{onEk}");
            Assert.Equal("9", sira[0].GetProperty("SONUC").ToString());
        }

        /// <summary>
        /// The Rapor route already carries gun=1&amp;, so the credentials are appended after an
        /// existing parameter.
        /// </summary>
        [Theory]
        [InlineData("/api/Fatura/GetSonEvrakSeri?")]
        [InlineData("/api/Siparis/GetSonEvrakSeri?")]
        [InlineData("/api/Sayim/GetSonEvrakSeri?")]
        [InlineData("/api/Tahsilat/GetSonEvrakSeri?")]
        [InlineData("/api/Rapor/GetTahsilatByGun?gun=1&")]
        public async Task Dogrulama_YanlisLisansVePasifPlasiyer_401(string yol)
        {
            // T01 with a wrong license and T02 with its own license must both get 401. Only the
            // fixture identity gets 200, so the route itself works.
            var yanlisLisans = await _f.Istemci.GetAsync(yol + "kullaniciAdi=T01&lisansNumarasi=YANLIS&sirketAdi=TEST");
            Assert.Equal(HttpStatusCode.Unauthorized, yanlisLisans.StatusCode);
            var pasif = await _f.Istemci.GetAsync(yol + "kullaniciAdi=T02&lisansNumarasi=LIS-T02&sirketAdi=TEST");
            Assert.Equal(HttpStatusCode.Unauthorized, pasif.StatusCode);
            var dogru = await _f.Istemci.GetAsync(yol + ApiFixture.Kimlik);
            Assert.Equal(HttpStatusCode.OK, dogru.StatusCode);
        }
    }
}
