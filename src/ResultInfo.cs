/*
 * Collects one result as a repository item: keys to its accession, patient, submitting facility,
 * lab contact and physician, plus test and analyte names, a result value and flag, and the
 * specimen id. It also carries the related tests and attachments.
 */
using System.Collections.Generic;
using CORE.Repositories;

namespace CysaFen
{
    public class ResultInfo : BaseRepositoryItem
    {
        public string AccessioningKey { get; set; }
        public string PatientKey { get; set; }
        public string SubmittingFacilityKey { get; set; }
        public string LabContactKey { get; set; }
        public string PhysicianKey { get; set; }
        public string ExternalId { get; set; }
        public string TestNumber { get; set; }
        public string TestName { get; set; }
        public string TestDisplayName { get; set; }
        public string AnalyteName { get; set; }
        public string AnalyteResultValue { get; set; }
        public bool AnalyteResult { get; set; }
        public string SpecimenId { get; set; }
        /// <summary>
        /// Both lists start empty, so an item built without them can still be enumerated.
        /// </summary>
        public List<TestInfo> Tests { get; set; } = new List<TestInfo>();
        public List<AttachmentInfo> Attachments { get; set; } = new List<AttachmentInfo>();
    }
}
