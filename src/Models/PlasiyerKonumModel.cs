/*
 * A flat location row. Enlem and Boylam are non-nullable, so an unset coordinate reads as 0 rather
 * than null.
 */
namespace DorraTor.Models
{
    public class PlasiyerKonumModel
    {
        public string PlasiyerKodu { get; set; }
        public double Enlem { get; set; }
        public double Boylam { get; set; }
        public string MusteriKodu { get; set; }
        public string Unvan { get; set; }
    }
}
