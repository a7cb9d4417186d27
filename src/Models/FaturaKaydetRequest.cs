/*
 * Request type that inherits all of TeklifKaydetRequest's members and adds none.
 */
using System;

namespace DorraTor.Models
{
    public class FaturaKaydetRequest : TeklifKaydetRequest
    {
    }
}
