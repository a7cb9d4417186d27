using System;

namespace DorraTor.Models
{
    public class FaturaKaydetRequest : TeklifKaydetRequest
    {
        public int MobiltegZaman { get; set; }
    }
}
