/*
 * Bundles one MusteriDetayModel and one StokModel into a single object; each reference stays null
 * until it is set.
 */
namespace DorraTor.Models
{
    public class MusteriStokRequest
    {
        public MusteriDetayModel Musteri { get; set; }
        public StokModel Stok { get; set; }
    }
}
