/*
 * Record in which every property except ID is nullable, so absent values stay null. Passed to
 * DataSanitizer.Sanitize, its strings become empty, bool? false, double? 0.0 and DateTime?
 * 1899-01-01.
 */
using System;

namespace DorraTor.Models
{
    public class ZiyaretModel
    {
        public int ID { get; set; }
        public DateTime? Tarih { get; set; }
        public string? MusteriKodu { get; set; }
        public string? Unvan { get; set; }
        public string? PlasiyerKodu { get; set; }
        public DateTime? BaslangicSaati { get; set; }
        public DateTime? BitisSaati { get; set; }
        /// <summary>
        /// float? has no branch in DataSanitizer.Sanitize, so a null KM remains null after
        /// sanitizing.
        /// </summary>
        public float? KM { get; set; }
        public bool? TamamlandiMi { get; set; }
        public string? YetkiliIsmi { get; set; }
        public string? Aciklama { get; set; }
        public bool? Aktarildi { get; set; }
        public string? EvrakSeri { get; set; }
        /// <summary>
        /// Held as a string here, unlike the long in TeklifKaydetRequest.
        /// </summary>
        public string? EvrakSira { get; set; }
        public string? Tipi { get; set; }
        public string? EvrakTipi { get; set; }
        public double? Tutar { get; set; }
        public double? Enlem { get; set; }
        public double? Boylam { get; set; }
        public string? ZiyaretAciklama { get; set; }
        public string? KayitEden { get; set; }
        public DateTime? KayitZamani { get; set; }
        public string? Guncelleyen { get; set; }
        public DateTime? GuncellemeZamani { get; set; }
    }
}
