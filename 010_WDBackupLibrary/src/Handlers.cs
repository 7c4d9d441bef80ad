/*
 * Declares public callback signatures for backup notifications. Most take only the source and/or
 * destination string involved, while the activation handler carries a day count and two flags and
 * the backup-changed handler adds continuous and enabled flags.
 */
using System;
using WDBackupLibrary.Scheduler;
using WDRegistry;
using ValteFen;
using ValteFen.Functions;
using WDUtilities;

namespace WDBackupLibrary
{
	public delegate void NotifyActivationInfoHandler(int freeDays, Boolean trialStarted, Boolean isActivated);
	public delegate void DestinationFullHandler(String source, String destination);
	public delegate void DestinationBackupActiveHandler(String destination, Boolean isActive);
	public delegate void SourceNotFoundHandler(String source);
	public delegate void DestinationNotFoundHandler(String destination);
	public delegate void DestinationAuthenticationFailedHandler(String destination);
	public delegate void BackupChangedHandler(String source, String destination, Boolean continuous, Boolean enabled);
}
