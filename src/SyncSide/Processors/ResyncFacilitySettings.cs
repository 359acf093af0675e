/*
 * Settings deserialized from a resync command file; RepoName is fixed and appears only in
 * VerifyStart's error message.
 */
namespace CysaFen.SyncSide.Processors {
	public class ResyncFacilitySettings {

		public string RepoName => "Facility";

		public string FacilityKey { get; set; }
		public int PageNumber { get; set; }
		public bool OverwriteExisiting { get; set; } = false;
		public bool CanSlackStatus { get; set; } = true;
		public bool TellSlackWhenComplete { get; set; } = true;
	}
}
