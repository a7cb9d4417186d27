/*
 * Five independent non-nullable doubles with no range checks; a rate that is never assigned reads
 * as 0.
 */
namespace DorraTor.Models
{
    public class KdvOranlariModel
    {
        public double Kdv1 { get; set; }
        public double Kdv2 { get; set; }
        public double Kdv3 { get; set; }
        public double Kdv4 { get; set; }
        public double Kdv5 { get; set; }
    }
}
