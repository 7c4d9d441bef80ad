/*
 * Result lists the outcomes that rule matching (IRules.MatchBackup) and WorkItem act on.
 * Categories is a bit-flag set in which All ORs the six single-bit categories together, giving 63.
 */
using System;

namespace WDBackupLibrary
{
	public enum Result
	{
		Failed = -1,
		Success = 0,
		IncludedImplicit = 1,
		IncludedExplicit = 2,
		IncludedShadowCopy = 3,
		IncludedWithChildrenExcluded = 4,
		ExcludedImplicit = 5,
		ExcludedExplicit = 6,
		ExcludedWithChildrenIncluded = 7,
		Scheduled = 8,
		Enabled = 9,
		Disabled = 10
	}
	
	public enum BackupErrorCode
	{
		ShadowCopyRequired = 512
	}
	
	[Flags]
	public enum Categories
	{
		None = 0,
		Documents = 1,
		Mail = 2,
		Movies = 4,
		Music = 8,
		Other = 16,
		Pictures = 32,
		All = (Documents|Mail|Movies|Music|Other|Pictures),
		Everything = 61440
	}
}
