/*
 * Holds one analyte of a test as a repository item: its name, code, description, units, synonym
 * and result value, a boolean result, a sort position, and the number, code and key of its test.
 */
using CORE.Repositories;

namespace CysaFen
{
    public class AnalyteInfo : BaseRepositoryItem
    {
        [IndexProperty(false)]
        public string Name { get; set; }
        public string Description { get; set; }
        [IndexProperty(false)]
        public string Code { get; set; }
        public string ResultValue { get; set; }
        public string Units { get; set; }
        public string Sinonym { get; set; }

        public string TestNumber { get; set; }
        public string TestCode { get; set; }
        public string TestKey { get; set; }
        public int Sorter { get; set; }
        public bool Result { get; set; }
    }
}
