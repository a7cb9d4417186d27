/*
 * Flat read shape that repeats many TahsilatMasrafModel fields and adds Unvan, Adres, Il, Ilce and
 * NormalIade as nullable strings. It has no JSON attributes, so the property names are used as
 * keys when it is serialized.
 */
namespace DorraTor.Models;

public class TahsilatRaporuModel
{
    public long ID { get; set; }
    public string? KullaniciAdi { get; set; }
    public string? LisansNumarasi { get; set; }
    public string? SirketAdi { get; set; }
    public string? MusteriKodu { get; set; }
    public string? Unvan { get; set; }
    public string? Adres { get; set; }
    public string? Il { get; set; }
    public string? Ilce { get; set; }
    public string HareketTuru { get; set; }
    public DateTime Tarih { get; set; }
    public DateTime? VadeTarihi { get; set; }
    public string FisNo { get; set; }
    public string EvrakSeri { get; set; }
    public long EvrakSiraNo { get; set; }
    public string? Aciklama { get; set; }
    /// <summary>
    /// Borc and Alacak are doubles that default to 0, so an unset side reads as zero rather than as
    /// missing.
    /// </summary>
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
    public string? NormalIade { get; set; }
}
