/*
 * A plain property bag with no behaviour; its numeric fields are non-nullable doubles, so any
 * value never assigned reads as 0 rather than null, unlike the nullable ones in KampanyaModel.
 */
namespace DorraTor.Models
{
    public class KampanyaHediyeModel
    {
        public string KampanyaKodu { get; set; }
        public string StokKoduUrun { get; set; }
        public string StokKoduHediye { get; set; }
        public double MiktarUrun { get; set; }
        public string BirimKoduKoduUrun { get; set; }
        public double MiktarHediye { get; set; }
        public string BirimKoduKoduHediye { get; set; }
        public double Iskonto { get; set; }
        public string KampanyaTipi { get; set; }
    }
}
