/*
 * Describes a program as a repository item: its state code, name, default priority and approval
 * flag, plus the tests, statuses, questions and priorities it uses, with retired statuses and
 * priorities kept in their own collections. The constructor fills every collection, so a new
 * instance starts with empty collections, not null.
 */
using CORE.Repositories;
using System;
using System.Collections.Generic;

namespace CysaFen
{
    public class EpiProgramInfo : BaseRepositoryItem
    {
        public string EpiStateCode { get; set; }
        public string Name { get; set; }
        public Dictionary<string, FlaggedForReview> Tests { get; set; }
        public string Priority { get; set; }
        public bool RequireApproval { get; set; }
        public Dictionary<string, string> Statuses { get; set; }
        public Dictionary<string, string> RetiredStatuses { get; set; }
        public Dictionary<string, bool> Questions { get; set; }
        public List<string> Priorities { get; set; }
        public List<string> RetiredPriorities { get; set; }

        public EpiProgramInfo()
            : base()
        {
            // All four dictionaries ignore case in their keys, so "abc" and "ABC" reach the same
            // entry; the two lists keep strings exactly and allow duplicates.
            Tests = new Dictionary<string, FlaggedForReview>(StringComparer.OrdinalIgnoreCase);
            Statuses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            RetiredStatuses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Questions = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            Priorities = new List<string>();
            RetiredPriorities = new List<string>();
        }
    }
}
