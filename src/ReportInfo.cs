/*
 * Holds a report document as a core repository record. AttachedToEntity and AttachedToKey name the
 * record it belongs to.
 */
using CORE.Repositories;
using System;

namespace CysaFen
{
    /// <summary>
    /// Report document attached to a test order.
    /// </summary>
    public class ReportInfo : BaseRepositoryItem
    {
        public string Name { get; set; }
        public string FacilityKey { get; set; }
        public string AttachedToEntity { get; set; }
        public string AttachedToKey { get; set; }
        public string AttachedToLimsKey { get; set; }
        public string TypeOfReport { get; set; }
        public string ExternalKey { get; set; }
        public string CreatedByName { get; set; }
        public string FileType { get; set; }
        /// <summary>
        /// Newtonsoft writes a byte array as Base64 text, the same form in which
        /// LimsAccess.GetReport returns a stored document.
        /// </summary>
        public byte[] AttachmentFileBytes { get; set; }
        public DateTime DateReceived { get; set; }
        public bool IsOld { get; set; }
    }
}
