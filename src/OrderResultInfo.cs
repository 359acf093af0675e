/*
 * Holds one analyte's result within a test order as a core repository record. OrderKey ties it to
 * its order and FacilityKey to its facility.
 */
using CORE.Repositories;
using System;

namespace CysaFen
{
    /// <summary>
    /// One analyte result of a test order.
    /// </summary>
    public class OrderResultInfo : BaseRepositoryItem
    {
        public string OrderKey { get; set; }
        public string FacilityKey { get; set; }
        public string TestName { get; set; }
        public string AnalyteName { get; set; }
        public string ResultText { get; set; }
        public string Interpretation { get; set; }
        public string Tester { get; set; }
        public string Reference { get; set; }
        public string AlertText { get; set; }
        public string Method { get; set; }
        public string ResultCode { get; set; }
        public string TestLoincCode { get; set; }
        public string AnalyteLoincCode { get; set; }
        public int Sorter { get; set; }
        public bool IsCodeLocal { get; set; }
        /// <summary>
        /// Not nullable, so a result with no analysis date holds DateTime.MinValue, while DateSetup
        /// and DateReported stay null when unknown.
        /// </summary>
        public DateTime DateAnalyzed { get; set; }
        public DateTime? DateSetup { get; set; }
        public DateTime? DateReported { get; set; }
    }
}
