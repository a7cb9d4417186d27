/*
 * Adds no members, so it reuses every property inherited from TeklifDetayModel under a separate
 * type.
 */
using System;

namespace DorraTor.Models
{
    public class FaturaDetayModel : TeklifDetayModel
    {
    }
}
