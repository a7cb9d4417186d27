/*
 * Plain property record pairing a stock code, name, double quantity and unit with an integer depot
 * code and name.
 */
using System;

namespace DorraTor.Models
{
    public class DepoStokRaporuModel
    {
        public string? StokKodu { get; set; }
        public string? StokAdi { get; set; }
        public double Miktar { get; set; }
        public string? BirimKodu { get; set; }
        public int DepoKodu { get; set; }
        public string? DepoAdi { get; set; }
    }
}
