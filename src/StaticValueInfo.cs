/*
 * Repository item for one entry of a value list, grouped by Category, with a code, display text,
 * default flag and sort order.
 */
using CORE.Repositories;

namespace CysaFen
{
    public class StaticValueInfo : BaseRepositoryItem
    {
        public override string ToString()
        {
            // For category "Units", value "mg" and display "Milligram", this gives "Units - (mg)
            // Milligram".
            return this.Category + " - (" + this.Value + ") " + this.Display;
        }
        public string Category { get; set; }
        public string Value { get; set; }
        public string Code { get; set; }
        public string Display { get; set; }
        public bool IsDefault { get; set; }
        public int Order { get; set; }
    }
}
