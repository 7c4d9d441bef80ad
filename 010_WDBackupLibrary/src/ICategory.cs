/*
 * Declares one check: whether a category includes a file extension.
 */
using System;

namespace WDBackupLibrary
{
	interface ICategory
	{
		Boolean IsExtensionIncluded(String extension);
	}
}
