/*
 * Repository item pairing a state's name with its code.
 */
using CORE.Repositories;

namespace CysaFen
{
    public class EpiStateInfo : BaseRepositoryItem
    {
        public string Name { get; set; }
        public string Code { get; set; }
    }
}
