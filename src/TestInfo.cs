/*
 * Describes a lab test as a repository item: category, name, code, description, method, group,
 * status and its analytes. DisplayName and Value are computed from Category and Name on each read,
 * and Clone gives a shallow copy.
 */
using CORE.Repositories;
using System.Collections.Generic;

namespace CysaFen
{
    public class TestInfo : BaseRepositoryItem
    {
        [IndexProperty(false)]
        public string Category { get; set; }

        [IndexProperty(false)]
        public string Name { get; set; }

        [IndexProperty(false)]
        public string TestCode { get; set; }

        public string Description { get; set; }

        [IndexProperty(false)]
        public string Method { get; set; }

        [IndexProperty(false)]
        public string TestGroup { get; set; }

        public string DisplayName => $"{Category}: {Name}";

        public string Value
        {
            get
            {
                // Takes the first space-separated word of Name, so a null Name throws here.
                var val = Name.Split(' ')[0];
                // A trailing lowercase "s" is cut off: "Cultures panel" gives "Culture", while
                // "CULTURES" keeps its "S".
                return val.EndsWith("s") ? val.Remove(val.LastIndexOf("s")) : val;
            }
        }

        public string Status { get; set; }
        public List<AnalyteInfo> Analytes { get; set; } = new List<AnalyteInfo>();

        public TestInfo Clone()
        {
            // MemberwiseClone copies references, so the clone shares the same Analytes list with
            // the original.
            return (TestInfo)this.MemberwiseClone();
        }

        public override string ToString()
        {
            return $"(TestInfo) - {this.Name}";
        }
    }
}
