/*
 * Shapes stock records for System.Text.Json. Each JsonPropertyName attribute ties a property to an
 * upper-case JSON key, so a C# name can differ from its wire name, as StokResmi does from KRESIM.
 * Serializing an instance writes the upper-case keys. Deserializing fills a property only from its
 * mapped key, and keys with no matching attribute are skipped.
 */
using System.Text.Json.Serialization;

namespace DorraTor.Models
{
    public class StokModel
    {
        [JsonPropertyName("KRESIM")]
        public string? StokResmi { get; set; }

        [JsonPropertyName("STOKKODU")]
        public string? StokKodu { get; set; }

        [JsonPropertyName("STOKADI")]
        public string? StokAdi { get; set; }

        /// <summary>
        /// The numeric members are non-nullable value types, so an absent key leaves them at 0
        /// rather than null. A JSON null for one of them makes System.Text.Json throw instead of
        /// assigning.
        /// </summary>
        [JsonPropertyName("SATISKDV")]
        public double KdvOrani { get; set; }

        [JsonPropertyName("FIYAT")]
        public double Fiyat { get; set; }

        [JsonPropertyName("DEPODAKIMIKTAR")]
        public double DepodakiMiktar { get; set; }

        [JsonPropertyName("MARKAKODU")]
        public string? MarkaKodu { get; set; }

        [JsonPropertyName("URETICIKODU")]
        public string? UreticiKodu { get; set; }

        [JsonPropertyName("KAMPANYAKODU")]
        public string? KampanyaKodu { get; set; }

        [JsonPropertyName("ISKONTOKODU")]
        public string? IskontoKodu { get; set; }

        [JsonPropertyName("ACIKLAMA")]
        public string? Aciklama { get; set; }

        [JsonPropertyName("STOKSEVIYESIBIRIMI")]
        public string? StokSeviyesiBirimi { get; set; }

        /// <summary>
        /// OzelKod1 through OzelKod10 map one to one onto OZELKOD1 through OZELKOD10, giving ten
        /// separate nullable string slots.
        /// </summary>
        [JsonPropertyName("OZELKOD1")]
        public string? OzelKod1 { get; set; }

        [JsonPropertyName("OZELKOD2")]
        public string? OzelKod2 { get; set; }

        [JsonPropertyName("OZELKOD3")]
        public string? OzelKod3 { get; set; }

        [JsonPropertyName("OZELKOD4")]
        public string? OzelKod4 { get; set; }

        [JsonPropertyName("OZELKOD5")]
        public string? OzelKod5 { get; set; }

        [JsonPropertyName("OZELKOD6")]
        public string? OzelKod6 { get; set; }

        [JsonPropertyName("OZELKOD7")]
        public string? OzelKod7 { get; set; }

        [JsonPropertyName("OZELKOD8")]
        public string? OzelKod8 { get; set; }

        [JsonPropertyName("OZELKOD9")]
        public string? OzelKod9 { get; set; }

        [JsonPropertyName("OZELKOD10")]
        public string? OzelKod10 { get; set; }

        [JsonPropertyName("BIRIMKODU")]
        public string? BirimKodu { get; set; }

        /// <summary>
        /// Pay and Payda use decimal while the other numeric members use double, so these two keep
        /// exact decimal digits through deserialization.
        /// </summary>
        [JsonPropertyName("PAY")]
        public decimal Pay { get; set; }

        [JsonPropertyName("PAYDA")]
        public decimal Payda { get; set; }

        [JsonPropertyName("ANAKATEGORIKODU")]
        public string? AnaKategoriKodu { get; set; }

        [JsonPropertyName("ALTKATEGORIKODU1")]
        public string? AltKategoriKodu1 { get; set; }

        [JsonPropertyName("ALTKATEGORIKODU2")]
        public string? AltKategoriKodu2 { get; set; }
    }
}
