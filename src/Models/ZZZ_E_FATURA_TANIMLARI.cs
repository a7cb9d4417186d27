/*
 * Settings record made of an int ID, one bool and otherwise nullable strings, with no validation
 * or behaviour of its own. Any unset text field stays null unless something such as
 * DataSanitizer.Sanitize replaces it with an empty string.
 */
namespace DorraTor.Models
{
    public class ZZZ_E_FATURA_TANIMLARI
    {
        /// <summary>
        /// Defaults to 0 until assigned.
        /// </summary>
        public int ID { get; set; }
        public string? FirmaAdi { get; set; }
        public string? Sokak { get; set; }
        public string? BinaAdi { get; set; }
        public string? KapiNo { get; set; }
        public string? Ilce { get; set; }
        public string? Il { get; set; }
        public string? VergiDairesi { get; set; }
        public string? VergiNumarasi { get; set; }
        public string? Telefon { get; set; }
        public string? Faks { get; set; }
        public string? Eposta { get; set; }
        public string? Eposta2 { get; set; }
        public string? WebAdresi { get; set; }
        public string? PostaKodu { get; set; }
        public string? Ulke { get; set; }
        public string? KullaniciAdi { get; set; }
        public string? Sifre { get; set; }
        public string? EntegratorAdi { get; set; }
        /// <summary>
        /// Url and UrlIrsaliye are separate strings with no format check.
        /// </summary>
        public string? Url { get; set; }
        /// <summary>
        /// The only non-nullable flag, so it reads as false when unset.
        /// </summary>
        public bool PortalIzin { get; set; }
        public string? FaturaDosya { get; set; }
        public string? PortalBirimKodu { get; set; }
        public string? GibSeri { get; set; }
        public string? GibSeriIrsaliye { get; set; }
        public string? UrlIrsaliye { get; set; }
        public string? SirketKodu { get; set; }
    }
}
