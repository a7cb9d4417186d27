/*
 * Extends FaturaKaydetRequest with one optional SiparisDetayModel, which stays null unless a
 * caller sets it.
 */
using System;

namespace DorraTor.Models
{
    public class FaturaKaydetSiparisSevkRequest : FaturaKaydetRequest
    {
        public SiparisDetayModel? SiparisDetay { get; set; }
    }
}
