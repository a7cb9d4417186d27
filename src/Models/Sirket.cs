/*
 * Holds one nullable string, SIRKETKODU, as a plain mutable data carrier.
 */
namespace DorraTor.Models
{
    public class Sirket
    {
        public string? SIRKETKODU { get; set; }
    }
}
