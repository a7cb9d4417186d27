/*
 * Maps a JSON object with upper-case keys onto typed properties through System.Text.Json
 * JsonPropertyName attributes. The C# property names can change, but the key strings must stay
 * exactly as written. A key absent from the payload leaves its property at the default: null for
 * strings and nullable types, and 0, false or DateTime.MinValue for the rest. A JSON null for a
 * non-nullable value type, such as RiskSiniri, Aktif or AcilisSaati, makes System.Text.Json throw
 * a JsonException.
 */
using System;
using System.Text.Json.Serialization;

namespace DorraTor.Models
{
    public class MusteriDetayModel
    {
        [JsonPropertyName("PLASIYERKODU")] public string PlasiyerKodu { get; set; }
        [JsonPropertyName("MUSTERIKODU")] public string MusteriKodu { get; set; }
        [JsonPropertyName("UNVAN")] public string Unvan { get; set; }
        [JsonPropertyName("UNVAN2")] public string Unvan2 { get; set; }
        [JsonPropertyName("ADRES")] public string Adres { get; set; }
        [JsonPropertyName("IL")] public string Il { get; set; }
        [JsonPropertyName("ILCE")] public string Ilce { get; set; }
        /// <summary>
        /// Nullable, so a missing coordinate stays null. PlasiyerKonumModel holds the same values
        /// as plain doubles, so copying a value across needs an explicit fallback for null.
        /// </summary>
        [JsonPropertyName("ENLEM")] public double? Enlem { get; set; }
        [JsonPropertyName("BOYLAM")] public double? Boylam { get; set; }
        /// <summary>
        /// AdresKodu is an int? here, while SayimModel.ADRESKODU is a string, so moving a value
        /// between them requires a conversion.
        /// </summary>
        [JsonPropertyName("ADRESKODU")] public int? AdresKodu { get; set; }
        [JsonPropertyName("SIRANO")] public int? SiraNo { get; set; }
        /// <summary>
        /// The property name BAKIYE stays upper-case, unlike its neighbours. It is nullable, so an
        /// absent balance can be told apart from 0.
        /// </summary>
        [JsonPropertyName("BAKIYE")] public double? BAKIYE { get; set; }
        [JsonPropertyName("ISKONTOKODU")] public string IskontoKodu { get; set; }
        [JsonPropertyName("VERGIDAIRESI")] public string VergiDairesi { get; set; }
        [JsonPropertyName("VERGINUMARASI")] public string VergiNumarasi { get; set; }
        [JsonPropertyName("POSTAKODU")] public string PostaKodu { get; set; }
        /// <summary>
        /// Every numeric, flag and time field from here on is non-nullable, so 0, false or
        /// DateTime.MinValue can mean either a real value or a key that was missing from the
        /// payload.
        /// </summary>
        [JsonPropertyName("RISKSINIRI")] public double RiskSiniri { get; set; }
        [JsonPropertyName("TEMINATI")] public double Teminati { get; set; }
        [JsonPropertyName("ISKONTOORANI")] public double IskontoOrani { get; set; }
        [JsonPropertyName("ISKONTOORANI2")] public double IskontoOrani2 { get; set; }
        [JsonPropertyName("ISKONTOORANI3")] public double IskontoOrani3 { get; set; }
        [JsonPropertyName("EMAIL")] public string Email { get; set; }
        [JsonPropertyName("WEB")] public string Web { get; set; }
        [JsonPropertyName("TCKIMLIKNO")] public string TcKimlikNo { get; set; }
        [JsonPropertyName("SATISDURSUN")] public bool SatisDursun { get; set; }
        [JsonPropertyName("AKTIF")] public bool Aktif { get; set; }
        [JsonPropertyName("VADEORANI")] public double VadeOrani { get; set; }
        [JsonPropertyName("OZELKODU")] public string OzelKodu { get; set; }
        [JsonPropertyName("DOVIZTURU")] public string DovizTuru { get; set; }
        [JsonPropertyName("BARKOD")] public string Barkod { get; set; }
        [JsonPropertyName("SIFRE")] public string Sifre { get; set; }
        [JsonPropertyName("ORTALAMAVADE")] public int OrtalamaVade { get; set; }
        [JsonPropertyName("SEKTORKODU")] public string SektorKodu { get; set; }
        [JsonPropertyName("GSM")] public string Gsm { get; set; }
        /// <summary>
        /// Resmi, EFatura, EFaturaTipi and AnaCari are ints, not bools, so a JSON true or false
        /// under these keys fails to deserialize.
        /// </summary>
        [JsonPropertyName("RESMI")] public int Resmi { get; set; }
        [JsonPropertyName("EFATURA")] public int EFatura { get; set; }
        [JsonPropertyName("EFATURATIPI")] public int EFaturaTipi { get; set; }
        [JsonPropertyName("ANACARI")] public int AnaCari { get; set; }
        [JsonPropertyName("ANAMUSTERIKODU")] public string AnaMusteriKodu { get; set; }
        /// <summary>
        /// Times of day are held as full DateTime values. An absent key leaves DateTime.MinValue,
        /// which Rota's nullable time fields would receive as a real value rather than null if it
        /// were copied into them.
        /// </summary>
        [JsonPropertyName("ACILISSAATI")] public DateTime AcilisSaati { get; set; }
        [JsonPropertyName("KAPANISSAATI")] public DateTime KapanisSaati { get; set; }
        [JsonPropertyName("TESLIMSAATI")] public DateTime TeslimSaati { get; set; }
        [JsonPropertyName("DEMIRBAS")] public string Demirbas { get; set; }
        [JsonPropertyName("CALISMADOVIZTIPI")] public string CalismaDovizTipi { get; set; }
        [JsonPropertyName("CALISMADOVIZTIPIADI")] public string CalismaDovizTipiAdi { get; set; }
        [JsonPropertyName("ACIKLAMA")] public string Aciklama { get; set; }
        [JsonPropertyName("BANKAADI1")] public string BankaAdi1 { get; set; }
        [JsonPropertyName("BANKASUBE1")] public string BankaSube1 { get; set; }
        [JsonPropertyName("BANKAHESAP1")] public string BankaHesap1 { get; set; }
        [JsonPropertyName("BANKAADI2")] public string BankaAdi2 { get; set; }
        [JsonPropertyName("BANKASUBE2")] public string BankaSube2 { get; set; }
        [JsonPropertyName("BANKAHESAP2")] public string BankaHesap2 { get; set; }
        [JsonPropertyName("BANKAADI3")] public string BankaAdi3 { get; set; }
        [JsonPropertyName("BANKASUBE3")] public string BankaSube3 { get; set; }
        [JsonPropertyName("BANKAHESAP3")] public string BankaHesap3 { get; set; }
    }
}
