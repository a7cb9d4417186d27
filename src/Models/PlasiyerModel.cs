/*
 * Pairs the string PlasiyerKodu with PlasiyerAdi; neither value is validated or required.
 */
namespace DorraTor.Models
{
    public class PlasiyerModel
    {
        public string PlasiyerKodu { get; set; }
        public string PlasiyerAdi { get; set; }
    }
}
