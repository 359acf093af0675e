/*
 * Repository item linking a status name and review status to a state code.
 */
using CORE.Repositories;

namespace CysaFen
{
    public class EpiStatusInfo : BaseRepositoryItem
    {
        public string Name { get; set; }
        public string StateCode { get; set; }
        public EpiReviewStatus Status { get; set; }
    }
}
