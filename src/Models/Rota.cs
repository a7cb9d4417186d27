/*
 * A property bag whose MusteriKodu, Adres, coordinate and three time fields mirror
 * MusteriDetayModel but use nullable types, plus ID, Gun and fields recording who saved or updated
 * it and when.
 */
using System;

namespace DorraTor.Models
{
    public class Rota
    {
        public int ID { get; set; }
        /// <summary>
        /// Gun is a plain int with no range check; an unset value reads as 0.
        /// </summary>
        public int Gun { get; set; }
        public string MusteriKodu { get; set; }
        public string Adres { get; set; }
        public double? Enlem { get; set; }
        public double? Boylam { get; set; }
        public DateTime? AcilisSaati { get; set; }
        public DateTime? KapanisSaati { get; set; }
        public DateTime? TeslimSaati { get; set; }
        public string Aciklama { get; set; }
        public string KayitEden { get; set; }
        public DateTime? KayitZamani { get; set; }
        public string Guncelleyen { get; set; }
        public DateTime? GuncellemeZamani { get; set; }
    }
}
