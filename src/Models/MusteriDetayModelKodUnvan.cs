/*
 * Uses the same three JSON keys as MusteriDetayModel, so a payload for that type can also bind
 * here; by default System.Text.Json ignores the other keys.
 */
using System.Text.Json.Serialization;

namespace DorraTor.Models
{
    public class MusteriDetayModelKodUnvan
    {
        [JsonPropertyName("MUSTERIKODU")] public string MusteriKodu { get; set; }
        [JsonPropertyName("UNVAN")] public string Unvan { get; set; }
        [JsonPropertyName("UNVAN2")] public string Unvan2 { get; set; }
    }
}
