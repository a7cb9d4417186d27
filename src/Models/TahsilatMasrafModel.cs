/*
 * Defines two shapes with no JSON attributes, so System.Text.Json uses the C# property names
 * themselves as keys. TahsilatMasrafModel carries a full record. DeleteTahsilatMasrafRequest
 * carries only an Id plus the three strings it shares with the full record: KullaniciAdi,
 * LisansNumarasi and SirketAdi.
 */
using System.Text.Json.Serialization;

namespace DorraTor.Models
{
    public class TahsilatMasrafModel
    {
        public long ID { get; set; }
        public string? KullaniciAdi { get; set; }
        public string? LisansNumarasi { get; set; }
        public string? SirketAdi { get; set; }
        public string MusteriKodu { get; set; }
        public string HareketTuru { get; set; }
        public DateTime Tarih { get; set; }
        public DateTime? VadeTarihi { get; set; }
        public string FisNo { get; set; }
        public string EvrakSeri { get; set; }
        public long EvrakSiraNo { get; set; }
        public string? Aciklama { get; set; }
        public string Aciklama2 { get; set; }
        public double Borc { get; set; }
        public double Alacak { get; set; }
        public string DovizTipi { get; set; }
        public string KasaKodu { get; set; }
        public string EvrakTipi { get; set; }
        public double Enlem { get; set; }
        public double Boylam { get; set; }
        public string Banka { get; set; }
        public string Sube { get; set; }
        public string CekNo { get; set; }
        public DateTime? CekVade { get; set; }
        public int TerminalID { get; set; }
        /// <summary>
        /// TakipNo, GoogleAdres, XZRaporu and ProjeKodu start as empty strings, so they are
        /// non-null on a new instance even if never assigned.
        /// </summary>
        public string TakipNo { get; set; } = "";
        public string GoogleAdres { get; set; } = "";
        public double TevkifatOrani { get; set; }
        public double TevkifatTutari { get; set; }
        public int EpostaGonderildiMi { get; set; }
        public int KisiNo { get; set; }
        public string XZRaporu { get; set; } = "";
        public int KisiSayisi { get; set; }
        /// <summary>
        /// AltDovizKuru starts at 1 rather than 0, so an instance whose value is never set, or a
        /// JSON payload that omits it, carries 1.
        /// </summary>
        public double AltDovizKuru { get; set; } = 1;
        public int YazdirmaSayisi { get; set; }
        public string ProjeKodu { get; set; } = "";
    }
    public class DeleteTahsilatMasrafRequest
    {
        /// <summary>
        /// Id here is an int, while TahsilatMasrafModel.ID is a long.
        /// </summary>
        public int Id { get; set; }
        public string? KullaniciAdi { get; set; }
        public string? LisansNumarasi { get; set; }
        public string? SirketAdi { get; set; }
    }
}
