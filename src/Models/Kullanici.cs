/*
 * Holds one string, KULLANICIADI, which stays null until it is assigned.
 */
namespace DorraTor.Models
{
    public class Kullanici
    {
        public string KULLANICIADI { get; set; }
    }
}
