/*
 * Declares no members; it exposes only what IrsaliyeMasterModel defines, under a distinct type
 * name.
 */
using System;

namespace DorraTor.Models
{
    public class FaturaMasterModel : IrsaliyeMasterModel
    {
    }
}
