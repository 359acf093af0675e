/*
 * Repository item naming a priority, tied to a state by its code.
 */
using CORE.Repositories;

namespace CysaFen
{
    public class EpiPriorityInfo : BaseRepositoryItem
    {
        public string Name { get; set; }
        public string StateCode { get; set; }
    }
}
