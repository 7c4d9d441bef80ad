/*
 * Classifies items against backup rules; WorkItem descends only into unhandled, included folders.
 */
using System;
using ValteFen.Functions;

namespace WDBackupLibrary
{
	internal interface IRules 
	{
		Result MatchBackup(String sourcePath, String sourceFile, ItemAttributes attributes, String destination);
		Boolean IsHandled(String path);
	}
}
