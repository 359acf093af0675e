using CORE.Repositories;
using System.Collections.Generic;

namespace CysaFen
{
    /// <summary>
    /// Order of supplies from a facility; OrderItems holds each item with its amount.
    /// </summary>
    public class SupplyOrderInfo : BaseRepositoryItem
    {
        public string FacilityKey { get; set; }
        public string CreatedByName { get; set; }
        public Dictionary<string, object> OrderItems { get; set; } = new Dictionary<string, object>();
    }
}
