/*
 * Static functions implement three COM objects over raw memory blocks: a backup-errors object, a
 * backup-rules object and a backup-statistics object, with every field reached by a fixed byte
 * offset. Managed objects (DataTable, List<string>, lock objects, BackupRules) live in the native
 * layout as GCHandle values stored in 4-byte int slots. An Alloc function must fill each slot
 * before the Set and Get functions read it, and Free releases the handle and zeroes the slot.
 * Interface methods turn BSTR arguments into strings, call the managed backup library, write
 * results through out pointers and return an HRESULT, logging any exception. A statistics thread
 * polls an event with a timeout and, on each timeout, passes a snapshot of a shared source list on
 * for processing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using MIVIRIO;
using WDBackupLibrary;
using ValteFen.Functions;
using WDCollections;

internal partial class Module1
{
/// <summary>
/// Differs from the other two UpdateRegistry functions only in the number passed to dip (114 here,
/// 115 for rules, 113 for statistics).
/// </summary>
internal unsafe static int BackupErrorsUpdateRegistry(int bRegister)
{
	int hr = Module1.dip(Module1.abf, 114u, bRegister, 0);
	return hr;
}

internal unsafe static int BackupErrorsInternalQueryInterface(CBackupErrors* p, _GUID* iid, void** ppvObject)
{
	int hr = Module1.InternalQueryInterface(p, Module1.bvk(), iid, ppvObject);
	return hr;
}
		
internal unsafe static void BackupErrorsFinalConstructAddRef(CBackupErrors* p)
{
	// The counter sits 4 bytes into CBackupErrors, the same place BackupErrorsObjectAddRef
	// increments, so this pair moves the object's reference count up and down.
	Module1.ObjectRootInternalAddRef((ATL.cd*)((byte*)p + 4));
}

internal unsafe static void BackupErrorsFinalConstructRelease(CBackupErrors* p)
{
	Module1.ObjectRootInternalRelease((ATL.cd*)((byte*)p + 4));
}

internal unsafe static ATL.aq* ConstructBackupErrorsDispatch(ATL.aq* p)
{
	Module1.ConstructIBackupErrors((IBackupErrors*)p);
	return p;
}
		
internal unsafe static IBackupErrors* ConstructIBackupErrors(IBackupErrors* p)
{
	Module1.ConstructIDispatch((IDispatch*)p);
	return p;
}

/// <summary>
/// Fills the DataTable slot at +8 and the string-list slot at +12. Both slots must already hold
/// handles from AllocDataTableHandle and AllocStringListHandle, because the Set functions rebuild a
/// GCHandle from the stored int.
/// </summary>
internal unsafe static int BackupErrorsFinalConstruct(CBackupErrors* p)
{
	int hr;
	try
	{
		Module1.SetDataTableHandle((ax*)((byte*)p + 8), new DataTable());
		Module1.SetStringListHandle((ay*)((byte*)p + 12), new List<string>());
		hr = 0;
	}
	catch (Exception)
	{
		// Any exception becomes this fixed negative HRESULT and is not logged, unlike in the other
		// methods.
		hr = (int)-2147467259;
	}
	return hr;
}

internal unsafe static void BackupErrorsFinalRelease(CBackupErrors* p)
{
}

/// <summary>
/// Gathers backup errors into the object's DataTable and reports the table's row count. The table
/// and the processed-source list at +12 stay on the object, so a later call adds to them and its
/// count includes earlier calls' rows.
/// </summary>
internal unsafe static int BackupErrorsGetCount(CBackupErrors* p, char* bstrSource, char* bstrDestination, uint* pVal)
{
	int hr;
	// A null out pointer returns a fixed negative HRESULT before any work is done.
	if ((int)pVal == 0)
	{
		hr = (int)-2147467261;
	}
	else
	{
		try
		{
			string source = Marshal.PtrToStringBSTR((IntPtr)((void*)bstrSource));
			string destination = Marshal.PtrToStringBSTR((IntPtr)((void*)bstrDestination));
			List<string> sources = new List<string>();
			// With no source given, the sources come from the backup rules for the destination.
			// For example, two configured sources give two passes of the loop below.
			if (!string.IsNullOrEmpty(source))
			{
				sources.Add(source);
			}
			else
			{
				WDBackupLibrary.BackupRules backupRules = new WDBackupLibrary.BackupRules();
				sources.AddRange(backupRules.GetDestinationFileFolderSources(destination));
			}
			foreach (string item in sources)
			{
				if (!string.IsNullOrEmpty(item))
				{
					DataTable dataTable = Module1.GetDataTableValue((ax*)((byte*)p + 8));
					// The last argument is the number of sources recorded so far: the first item
					// gets 0, the second 1, and so on, because each item is added to the list only
					// after its errors are read.
					SourceManifest.GetErrors(item, destination, ref dataTable, (long)Module1.GetStringListMember((ay*)((byte*)p + 12)).Count);
					Module1.GetStringListMember((ay*)((byte*)p + 12)).Add(item);
				}
			}
			*pVal = (uint)Module1.GetDataTableMember((ax*)((byte*)p + 8)).Rows.Count;
			hr = 0;
		}
		catch (Exception ex)
		{
			// Logs the full exception text, stack included, and returns the HRESULT mapped from
			// the exception.
			EventLogger.Singleton.LogError("BackupErrors::Count", ex.ToString());
			hr = Marshal.GetHRForException(ex);
		}
	}
	return hr;
}

internal unsafe static char* BackupErrorsGetObjectDescription()
{
	// No description is provided, so null is returned.
	char* description = null;
	return description;
}
		
internal unsafe static int BackupErrorsGetTypeInfoCount(ATL.aq* p, uint* pctinfo)
{
	int hr;
	if (pctinfo == null)
	{
		hr = (int)-2147467261;
	}
	else
	{
		*(int*)pctinfo = 1;
		hr = 0;
	}
	return hr;
}

[DebuggerStepThrough]
[SecuritySafeCritical]
internal unsafe static ax* AllocDataTableHandle(ax* handle)
{
	*(int*)handle = (int)(IntPtr)GCHandle.Alloc(null);
	return handle;
}
		
[DebuggerStepThrough]
[SecurityCritical]
internal unsafe static void FreeDataTableHandle(ax* handle)
{
	// Frees the handle and zeroes the slot. Any later Get, Set or Free on this slot then calls
	// GCHandle.FromIntPtr on zero, which throws.
	GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)handle));
	gcHandle.Free();
	*(int*)handle = 0;
}

[SecurityCritical]
[DebuggerStepThrough]
internal unsafe static ax* SetDataTableHandle(ax* handle, DataTable value)
{
	// Replaces the target of the existing handle. No new handle is allocated, so the slot's int
	// value stays the same.
	GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)handle));
	gcHandle.Target = value;
	return handle;
}

[SecuritySafeCritical]
internal unsafe static DataTable GetDataTableValue(ax* handle)
{
	// Returns null until SetDataTableHandle has run. The cast throws if the slot holds another
	// type.
	GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)handle));
	return (DataTable)gcHandle.Target;
}

[SecuritySafeCritical]
internal unsafe static DataTable GetDataTableMember(ax* handle)
{
	// Reads the same slot the same way as GetDataTableValue.
	GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)handle));
	return (DataTable)gcHandle.Target;
}

[DebuggerStepThrough]
[SecuritySafeCritical]
internal unsafe static ay* AllocStringListHandle(ay* handle)
{
	*(int*)handle = (int)(IntPtr)GCHandle.Alloc(null);
	return handle;
}

[DebuggerStepThrough]
[SecurityCritical]
internal unsafe static void FreeStringListHandle(ay* handle)
{
	// Frees the handle and zeroes the slot, so a second Free throws from FromIntPtr.
	GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)handle));
	gcHandle.Free();
	*(int*)handle = 0;
}

[DebuggerStepThrough]
[SecurityCritical]
internal unsafe static ay* SetStringListHandle(ay* handle, List<string> value)
{
	// The handle must come from AllocStringListHandle, because FromIntPtr on zero throws.
	GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)handle));
	gcHandle.Target = value;
	return handle;
}

[SecuritySafeCritical]
internal unsafe static List<string> GetStringListValue(ay* handle)
{
	GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)handle));
	// The statistics thread uses this getter both for the lock object and for the list it copies.
	return (List<string>)gcHandle.Target;
}

[SecuritySafeCritical]
internal unsafe static List<string> GetStringListMember(ay* handle)
{
	GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)handle));
	return (List<string>)gcHandle.Target;
}
		
internal unsafe static int BackupErrorsCreateInstance(void* pv, _GUID* riid, void** ppv)
{
	int hr;
	// pv is passed on only when it is non-null: null goes to bwq, anything else to bwr.
	if (pv == null)
	{
		hr = Module1.bwq(null, riid, ppv);
	}
	else
	{
		hr = Module1.bwr(pv, riid, ppv);
	}
	return hr;
}

internal unsafe static uint ClassFactoryAddRef(ATL.bb* p)
{
	// The class factory's counter is 4 bytes into the factory and goes through the global-root
	// increment, not the object-root one.
	uint count = Module1.GlobalRootInternalAddRef((ATL.cc*)((byte*)p + 4));
	return count;
}

internal unsafe static int ClassFactoryQueryInterface(ATL.bb* p, _GUID* iid, void** ppvObject)
{
	int hr = Module1.ClassFactoryInternalQueryInterface((ATL.CComClassFactory*)p, iid, ppvObject);
	return hr;
}

internal unsafe static IClassFactory* ConstructIClassFactory(IClassFactory* p)
{
	Module1.dif((IUnknown*)p);
	return p;
}

internal unsafe static uint BackupErrorsObjectAddRef(ATL.be* p)
{
	uint count = Module1.ObjectRootInternalAddRef((ATL.cd*)((byte*)p + 4));
	return count;
}

internal unsafe static int BackupErrorsObjectQueryInterface(ATL.be* p, _GUID* iid, void** ppvObject)
{
	int hr = Module1.BackupErrorsInternalQueryInterface((CBackupErrors*)p, iid, ppvObject);
	return hr;
}

internal unsafe static int BackupErrorsAggInitialConstruct(ATL.bf* p)
{
	// Initializes the part at +12 first and the one at +4 only on a non-negative result.
	// ObjectRootInitialConstruct always returns 0 as shown, so both always run.
	int hr = Module1.ObjectRootInitialConstruct((ATL.cd*)((byte*)p + 8 + 4));
	if (hr >= 0)
	{
		hr = Module1.ObjectRootInitialConstruct((ATL.cd*)((byte*)p + 4));
	}
	return hr;
}

internal unsafe static int BackupErrorsAggFinalConstruct(ATL.bf* p)
{
	// The CBackupErrors part starts 8 bytes into the aggregate. Only its result is returned; the
	// base call's value is ignored.
	Module1.ObjectRootBaseFinalConstruct((ATL.CComObjectRootBase*)((byte*)p + 4));
	int hr = Module1.BackupErrorsFinalConstruct((CBackupErrors*)((byte*)p + 8));
	return hr;
}

internal unsafe static uint BackupErrorsAggAddRef(ATL.bf* p)
{
	uint count = Module1.ObjectRootInternalAddRef((ATL.cd*)((byte*)p + 4));
	return count;
}

internal unsafe static uint BackupErrorsContainedAddRef(ATL.bg* p)
{
	// The contained forwarders all act on the root at +4.
	uint count = Module1.bxs((ATL.CComObjectRootBase*)((byte*)p + 4));
	return count;
}

internal unsafe static uint BackupErrorsContainedRelease(ATL.bg* p)
{
	uint count = Module1.bxr((ATL.CComObjectRootBase*)((byte*)p + 4));
	return count;
}

internal unsafe static int BackupErrorsContainedQueryInterface(ATL.bg* p, _GUID* iid, void** ppvObject)
{
	int hr = Module1.bxq((ATL.CComObjectRootBase*)((byte*)p + 4), iid, ppvObject);
	return hr;
}

internal unsafe static void DestroyBackupErrorsContained(ATL.bg* p)
{
	Module1.bxl((CBackupErrors*)p);
}

internal unsafe static void BackupErrorsAggFinalRelease(ATL.bf* p)
{
	// Releases the base part first and then the CBackupErrors part; both called functions have
	// empty bodies as shown.
	Module1.ObjectRootBaseFinalRelease((ATL.CComObjectRootBase*)((byte*)p + 4));
	Module1.BackupErrorsFinalRelease((CBackupErrors*)((byte*)p + 8));
}
		
internal unsafe static int ObjectRootInitialConstruct(ATL.cd* p)
{
	int hr = 0;
	return hr;
}

internal unsafe static void ObjectRootBaseSetVoid(ATL.CComObjectRootBase* p, void* s)
{
}

internal unsafe static int ClassFactoryInternalQueryInterface(ATL.CComClassFactory* p, _GUID* iid, void** ppvObject)
{
	int hr = Module1.InternalQueryInterface(p, Module1.bxw(), iid, ppvObject);
	return hr;
}

internal unsafe static uint GlobalRootInternalRelease(ATL.cc* p)
{
	uint count = Module1.dhf((int*)p);
	return count;
}

internal unsafe static uint GlobalRootInternalAddRef(ATL.cc* p)
{
	uint count = Module1.dhe((int*)p);
	return count;
}

internal unsafe static void ObjectRootBaseFinalRelease(ATL.CComObjectRootBase* p)
{
}

internal unsafe static void ObjectRootBaseFinalConstructAddRef(ATL.CComObjectRootBase* p)
{
}

internal unsafe static int ObjectRootBaseAtlFinalConstruct(ATL.CComObjectRootBase* p)
{
	int hr = 0;
	return hr;
}

internal unsafe static int ObjectRootBaseFinalConstruct(ATL.CComObjectRootBase* p)
{
	int hr = 0;
	return hr;
}

internal unsafe static int GlobalRootInitialConstruct(ATL.cc* p)
{
	int hr = Module1.dii((ATL.CComSafeDeleteCriticalSection*)((byte*)p + 4));
	return hr;
}

internal unsafe static void ObjectRootBaseFinalConstructRelease(ATL.CComObjectRootBase* p)
{
}

internal unsafe static void ClassFactorySetVoid(ATL.CComClassFactory* p, void* pv)
{
	*(int*)((byte*)p + 36) = (int)pv;
}

internal unsafe static int TypeInfoHolderEnsureTypeInfo(ATL.CComTypeInfoHolder* p, uint lcid)
{
	int hr = 0;
	// Loads type info through byw only when either the field at +12 or the one at +20 is still
	// zero; otherwise it returns 0 at once.
	if (*(int*)((byte*)p + 12) == 0 || *(int*)((byte*)p + 20) == 0)
	{
		hr = Module1.byw(p, lcid);
	}
	return hr;
}

internal unsafe static void DestroyCl(ATL.cl* p)
{
	Module1.dhi((ATL.ck*)p);
}

internal unsafe static void DestroyCn(ATL.cn* p)
{
	Module1.dhk((ATL.cm*)p);
}

internal unsafe static void DestroyStringDispId(ATL.CComTypeInfoHolder.stringdispid* p)
{
	Module1.dhz((ATL.CComBSTR*)p);
}

internal unsafe static int TypeInfoHolderGetTypeInfo(ATL.CComTypeInfoHolder* p, uint itinfo, uint lcid, ITypeInfo** pptinfo)
{
	int hr;
	// Any index other than 0 gets a fixed negative HRESULT, which matches the count of 1 reported
	// by the GetTypeInfoCount functions.
	if (itinfo != 0u)
	{
		hr = (int)-2147352565;
	}
	else
	{
		hr = Module1.byw(p, lcid, pptinfo);
	}
	return hr;
}
		
internal unsafe static IDispatch* ConstructIDispatch(IDispatch* p)
{
	Module1.dif((IUnknown*)p);
	return p;
}

internal unsafe static void DestroyObjectRootEx(ATL.cd* p)
{
	Module1.DestroyObjectRootBase((ATL.CComObjectRootBase*)p);
}

internal unsafe static ATL.CComObjectRootBase* ConstructObjectRootBase(ATL.CComObjectRootBase* p)
{
	*(int*)p = 0;
	return p;
}

internal unsafe static void DestroyObjectRootBase(ATL.CComObjectRootBase* p)
{
}

internal unsafe static ATL.cd* ConstructObjectRootEx(ATL.cd* p)
{
	Module1.ConstructObjectRootBase((ATL.CComObjectRootBase*)p);
	return p;
}

internal unsafe static ATL._ATL_CATMAP_ENTRY* GetCategoryMap()
{
	// No category map: a null pointer is returned.
	ATL._ATL_CATMAP_ENTRY* map = null;
	return map;
}

internal unsafe static uint ObjectRootInternalRelease(ATL.cd* p)
{
	uint count = Module1.dib((int*)p);
	return count;
}

internal unsafe static uint ObjectRootInternalAddRef(ATL.cd* p)
{
	uint count = Module1.dic((int*)p);
	return count;
}

internal unsafe static int InternalQueryInterface(void* pThis, ATL._ATL_INTMAP_ENTRY* pEntries, _GUID* iid, void** ppvObject)
{
	int hr = Module1.die(pThis, pEntries, iid, ppvObject);
	return hr;
}

internal unsafe static void DestroyDj(ATL.dj* p)
{
	Module1.dir((ATL.dk*)p);
}

internal unsafe static int BackupRulesUpdateRegistry(int bRegister)
{
	int hr = Module1.dip(Module1.abf, 115u, bRegister, 0);
	return hr;
}

internal unsafe static int BackupRulesInternalQueryInterface(CBackupRules* p, _GUID* iid, void** ppvObject)
{
	int hr = Module1.InternalQueryInterface(p, Module1.bzk(), iid, ppvObject);
	return hr;
}

internal unsafe static void BackupRulesFinalConstructAddRef(CBackupRules* p)
{
	// In CBackupRules the reference counter sits at +8, not at +4 as in CBackupErrors.
	Module1.ObjectRootInternalAddRef((ATL.cd*)((byte*)p + 8));
}

internal unsafe static void BackupRulesFinalConstructRelease(CBackupRules* p)
{
	Module1.ObjectRootInternalRelease((ATL.cd*)((byte*)p + 8));
}

internal unsafe static ISupportErrorInfo* ConstructISupportErrorInfo(ISupportErrorInfo* p)
{
	Module1.dif((IUnknown*)p);
	return p;
}

internal unsafe static ATL.dm* ConstructBackupRulesDispatch(ATL.dm* p)
{
	Module1.ConstructIBackupRules((IBackupRules*)p);
	return p;
}

internal unsafe static IBackupRules* ConstructIBackupRules(IBackupRules* p)
{
	Module1.ConstructIDispatch((IDispatch*)p);
	return p;
}

/// <summary>
/// Creates only the lock object at +12. The BackupRules slot at +16 stays empty until the first
/// interface method fills it.
/// </summary>
internal unsafe static int BackupRulesFinalConstruct(CBackupRules* p)
{
	int hr;
	try
	{
		Module1.SetLockHandle((dp*)((byte*)p + 12), new object());
		hr = 0;
	}
	catch (Exception ex)
	{
		EventLogger.Singleton.LogError("CBackupRules::FinalConstruct", ex.Message);
		hr = Marshal.GetHRForException(ex);
	}
	return hr;
}

internal unsafe static void BackupRulesFinalRelease(CBackupRules* p)
{
}

/// <summary>
/// Runs a named rule on a dictionary handed in as IUnknown and writes the rule's result as an int.
/// </summary>
internal unsafe static int BackupRulesExecuteRule(CBackupRules* p, char* strRuleName, IUnknown* punk, WorkflowResult* result)
{
	int hr;
	try
	{
		// Offsets here subtract 4, so this p is taken to be 4 bytes past the pointer
		// FinalConstruct receives: +12 from that base is the lock object and +16 the BackupRules
		// handle.
		object sync = Module1.GetLockObject((dp*)((byte*)p - 4 + 12));
		Monitor.Enter(sync);
		try
		{
			// The lock guards only the lazy creation of the shared BackupRules object, so two
			// first calls cannot both create one. The rule call itself runs outside the lock.
			if (null == Module1.GetBackupRulesValue((dq*)((byte*)p - 4 + 16)))
			{
				Module1.SetBackupRulesHandle((dq*)((byte*)p - 4 + 16), new WDBackupLibrary.BackupRules());
			}
		}
		finally
		{
			Monitor.Exit(sync);
		}
		string ruleName = Marshal.PtrToStringBSTR((IntPtr)((void*)strRuleName));
		IntPtr unknown = new IntPtr((void*)punk);
		// punk must wrap a managed WDDictionary. Otherwise the cast throws, and the exception is
		// logged and turned into an HRESULT.
		WDDictionary wdDictionary = (WDDictionary)Marshal.GetObjectForIUnknown(unknown);
		*(int*)result = (int)Module1.GetBackupRulesMember((dq*)((byte*)p - 4 + 16)).ExecuteRule(ruleName, wdDictionary);
		hr = 0;
	}
	catch (Exception ex)
	{
		EventLogger.Singleton.LogError("CBackupRules::ExecuteRule", ex.Message);
		hr = Marshal.GetHRForException(ex);
	}
	return hr;
}

internal unsafe static int BackupRulesIsBlacklisted(CBackupRules* p, char* bstrSourcePath, char* bstrSourceFile, uint dwAttributes, WorkflowResult* result)
{
	int hr;
	try
	{
		object sync = Module1.GetLockObject((dp*)((byte*)p - 4 + 12));
		Monitor.Enter(sync);
		try
		{
			if (null == Module1.GetBackupRulesValue((dq*)((byte*)p - 4 + 16)))
			{
				Module1.SetBackupRulesHandle((dq*)((byte*)p - 4 + 16), new WDBackupLibrary.BackupRules());
			}
		}
		finally
		{
			Monitor.Exit(sync);
		}
		string sourcePath = Marshal.PtrToStringBSTR((IntPtr)((void*)bstrSourcePath));
		string sourceFile = string.Empty;
		// A null source-file BSTR becomes an empty string; the source path gets no such check.
		if ((int)bstrSourceFile != 0)
		{
			sourceFile = Marshal.PtrToStringBSTR((IntPtr)((void*)bstrSourceFile));
		}
		WorkflowResult workflowResult;
		// dwAttributes is cast bit for bit to ItemAttributes. A blacklisted item yields Skip,
		// anything else Continue.
		if (Module1.GetBackupRulesMember((dq*)((byte*)p - 4 + 16)).IsBlacklisted(sourcePath, sourceFile, (ItemAttributes)dwAttributes))
		{
			workflowResult = WorkflowResult.Skip;
		}
		else
		{
			workflowResult = WorkflowResult.Continue;
		}
		*result = workflowResult;
		hr = 0;
	}
	catch (Exception ex)
	{
		EventLogger.Singleton.LogError("CBackupRules::IsBlacklisted", ex.Message);
		hr = Marshal.GetHRForException(ex);
	}
	return hr;
}

internal unsafe static int BackupRulesGetIncludedCategories(CBackupRules* p, char* bstrSource, CategoryFlags* Categories)
{
	int hr;
	try
	{
		object sync = Module1.GetLockObject((dp*)((byte*)p - 4 + 12));
		Monitor.Enter(sync);
		try
		{
			if (null == Module1.GetBackupRulesValue((dq*)((byte*)p - 4 + 16)))
			{
				Module1.SetBackupRulesHandle((dq*)((byte*)p - 4 + 16), new WDBackupLibrary.BackupRules());
			}
		}
		finally
		{
			Monitor.Exit(sync);
		}
		string source = Marshal.PtrToStringBSTR((IntPtr)((void*)bstrSource));
		*(int*)Categories = (int)Module1.GetBackupRulesMember((dq*)((byte*)p - 4 + 16)).GetIncludedCategories(source);
		hr = 0;
	}
	catch (Exception ex)
	{
		EventLogger.Singleton.LogError("CBackupRules::GetIncludedCategories", ex.Message);
		hr = Marshal.GetHRForException(ex);
	}
	return hr;
}

internal unsafe static int BackupRulesGetDirectoryId(CBackupRules* p, char* bstrDestination, long* pllVal)
{
	int result;
	// Rejects a null out pointer before taking the lock or creating the rules object.
	if ((int)pllVal == 0)
	{
		result = (int)-2147467261;
	}
	else
	{
		try
		{
			object sync = Module1.GetLockObject((dp*)((byte*)p - 4 + 12));
			Monitor.Enter(sync);
			try
			{
				if (null == Module1.GetBackupRulesValue((dq*)((byte*)p - 4 + 16)))
				{
					Module1.SetBackupRulesHandle((dq*)((byte*)p - 4 + 16), new WDBackupLibrary.BackupRules());
				}
			}
			finally
			{
				Monitor.Exit(sync);
			}
			string destination = Marshal.PtrToStringBSTR((IntPtr)((void*)bstrDestination));
			*pllVal = Module1.GetBackupRulesMember((dq*)((byte*)p - 4 + 16)).GetDirectoryID(destination);
			result = 0;
		}
		catch (Exception ex)
		{
			EventLogger.Singleton.LogError("CBackupRules::GetDirectoryID", ex.Message);
			result = Marshal.GetHRForException(ex);
		}
	}
	return result;
}
		
/// <summary>
/// Answers as a VARIANT_BOOL, -1 for true and 0 for false: whether the user has no rules.
/// </summary>
internal unsafe static int BackupRulesUserHasNoRules(CBackupRules* p, char* bstrUser, short* pvbVal)
{
	int result;
	if ((int)pvbVal == 0)
	{
		result = (int)-2147467261;
	}
	else
	{
		try
		{
			object sync = Module1.GetLockObject((dp*)((byte*)p - 4 + 12));
			Monitor.Enter(sync);
			try
			{
				if (null == Module1.GetBackupRulesValue((dq*)((byte*)p - 4 + 16)))
				{
					Module1.SetBackupRulesHandle((dq*)((byte*)p - 4 + 16), new WDBackupLibrary.BackupRules());
				}
			}
			finally
			{
				Monitor.Exit(sync);
			}
			// Builds ProgramData\CompanyName\ProductName\LegacyRules.db3 from the
			// SpecialFolderPath values.
			string legacyRulesPath = Path.Combine(Path.Combine(SpecialFolderPath.ProgramData(), SpecialFolderPath.CompanyName()), Path.Combine(SpecialFolderPath.ProductName(), "LegacyRules.db3"));
			// While the legacy rules file exists, the answer is always 0 (the user has rules), and
			// the user name is never read.
			if (File.Exists(legacyRulesPath))
			{
				*pvbVal = 0;
			}
			else
			{
				string user = Marshal.PtrToStringBSTR((IntPtr)((void*)bstrUser));
				if (Module1.GetBackupRulesMember((dq*)((byte*)p - 4 + 16)).UserHasAnyRules(user))
				{
					*pvbVal = 0;
				}
				else
				{
					*pvbVal = -1;
				}
			}
			result = 0;
		}
		catch (Exception ex)
		{
			EventLogger.Singleton.LogError("CBackupRules::GetDirectoryID", ex.Message);
			result = Marshal.GetHRForException(ex);
		}
	}
	return result;
}

internal unsafe static char* BackupRulesGetObjectDescription()
{
	char* description = null;
	return description;
}

internal unsafe static int BackupRulesGetTypeInfoCount(ATL.dm* p, uint* pctinfo)
{
	int hr;
	if (pctinfo == null)
	{
		hr = (int)-2147467261;
	}
	else
	{
		*(int*)pctinfo = 1;
		hr = 0;
	}
	return hr;
}

[DebuggerStepThrough]
[SecuritySafeCritical]
internal unsafe static dp* AllocLockHandle(dp* handle)
{
	*(int*)handle = (int)(IntPtr)GCHandle.Alloc(null);
	return handle;
}

[DebuggerStepThrough]
[SecurityCritical]
internal unsafe static void FreeLockHandle(dp* handle)
{
	GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)handle));
	gcHandle.Free();
	*(int*)handle = 0;
}

[DebuggerStepThrough]
[SecurityCritical]
internal unsafe static dp* SetLockHandle(dp* handle, object value)
{
	GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)handle));
	gcHandle.Target = value;
	return handle;
}

[SecuritySafeCritical]
internal unsafe static object GetLockObject(dp* handle)
{
	GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)handle));
	return gcHandle.Target;
}

[DebuggerStepThrough]
[SecuritySafeCritical]
internal unsafe static dq* AllocBackupRulesHandle(dq* handle)
{
	*(int*)handle = (int)(IntPtr)GCHandle.Alloc(null);
	return handle;
}

[DebuggerStepThrough]
[SecurityCritical]
internal unsafe static void FreeBackupRulesHandle(dq* handle)
{
	GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)handle));
	gcHandle.Free();
	*(int*)handle = 0;
}

[SecurityCritical]
[DebuggerStepThrough]
internal unsafe static dq* SetBackupRulesHandle(dq* handle, WDBackupLibrary.BackupRules value)
{
	GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)handle));
	gcHandle.Target = value;
	return handle;
}

[SecuritySafeCritical]
internal unsafe static WDBackupLibrary.BackupRules GetBackupRulesValue(dq* handle)
{
	// Returns null until the first interface method sets it, which is what the lazy-creation
	// checks test.
	GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)handle));
	return (WDBackupLibrary.BackupRules)gcHandle.Target;
}

[SecuritySafeCritical]
internal unsafe static WDBackupLibrary.BackupRules GetBackupRulesMember(dq* handle)
{
	GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)handle));
	return (WDBackupLibrary.BackupRules)gcHandle.Target;
}
		
internal unsafe static int BackupRulesCreateInstance(void* pv, _GUID* riid, void** ppv)
{
	int hr;
	// Same null test on pv as BackupErrorsCreateInstance, but the calls go to cao and cap.
	if (pv == null)
	{
		hr = Module1.cao(null, riid, ppv);
	}
	else
	{
		hr = Module1.cap(pv, riid, ppv);
	}
	return hr;
}

internal unsafe static uint BackupRulesObjectAddRef(ATL.du* p)
{
	uint count = Module1.ObjectRootInternalAddRef((ATL.cd*)((byte*)p + 8));
	return count;
}

internal unsafe static int BackupRulesObjectQueryInterface(ATL.du* p, _GUID* iid, void** ppvObject)
{
	int hr = Module1.BackupRulesInternalQueryInterface((CBackupRules*)p, iid, ppvObject);
	return hr;
}

internal unsafe static int BackupRulesAggInitialConstruct(ATL.dv* p)
{
	// Here the inner root is at +16 (8 + 8), because the CBackupRules part starts at +8 and its
	// counter sits 8 bytes further in.
	int hr = Module1.ObjectRootInitialConstruct((ATL.cd*)((byte*)p + 8 + 8));
	if (hr >= 0)
	{
		hr = Module1.ObjectRootInitialConstruct((ATL.cd*)((byte*)p + 4));
	}
	return hr;
}

internal unsafe static int BackupRulesAggFinalConstruct(ATL.dv* p)
{
	Module1.ObjectRootBaseFinalConstruct((ATL.CComObjectRootBase*)((byte*)p + 4));
	int hr = Module1.BackupRulesFinalConstruct((CBackupRules*)((byte*)p + 8));
	return hr;
}

internal unsafe static uint BackupRulesAggAddRef(ATL.dv* p)
{
	uint count = Module1.ObjectRootInternalAddRef((ATL.cd*)((byte*)p + 4));
	return count;
}

internal unsafe static uint BackupRulesContainedAddRef(ATL.dx* p)
{
	// The contained forwarders for rules use the root at +8.
	uint count = Module1.bxs((ATL.CComObjectRootBase*)((byte*)p + 8));
	return count;
}

internal unsafe static uint BackupRulesContainedRelease(ATL.dx* p)
{
	uint count = Module1.bxr((ATL.CComObjectRootBase*)((byte*)p + 8));
	return count;
}

internal unsafe static int BackupRulesContainedQueryInterface(ATL.dx* p, _GUID* iid, void** ppvObject)
{
	int hr = Module1.bxq((ATL.CComObjectRootBase*)((byte*)p + 8), iid, ppvObject);
	return hr;
}

internal unsafe static void DestroyBackupRulesContained(ATL.dx* p)
{
	Module1.cbg((CBackupRules*)p);
}

internal unsafe static void BackupRulesAggFinalRelease(ATL.dv* p)
{
	Module1.ObjectRootBaseFinalRelease((ATL.CComObjectRootBase*)((byte*)p + 4));
	Module1.BackupRulesFinalRelease((CBackupRules*)((byte*)p + 8));
}

internal unsafe static int BackupStatisticsUpdateRegistry(int bRegister)
{
	int hr = Module1.dip(Module1.abf, 113u, bRegister, 0);
	return hr;
}		

internal unsafe static int BackupStatisticsInternalQueryInterface(CBackupStatistics* p, _GUID* iid, void** ppvObject)
{
	int hr = Module1.InternalQueryInterface(p, Module1.cbt(), iid, ppvObject);
	return hr;
}

internal unsafe static void BackupStatisticsFinalConstructAddRef(CBackupStatistics* p)
{
	// In CBackupStatistics the reference counter is at +24.
	Module1.ObjectRootInternalAddRef((ATL.cd*)((byte*)p + 24));
}

internal unsafe static void BackupStatisticsFinalConstructRelease(CBackupStatistics* p)
{
	Module1.ObjectRootInternalRelease((ATL.cd*)((byte*)p + 24));
}

internal unsafe static ATL.el* ConstructConnectionPointContainerImpl(ATL.el* p)
{
	Module1.ConstructIConnectionPointContainer((IConnectionPointContainer*)p);
	return p;
}

internal unsafe static void DestroyStatisticsEventsProxy(em* p)
{
	Module1.cek((ATL.eo*)p);
}

internal unsafe static ATL.en* ConstructBackupStatisticsDispatch(ATL.en* p)
{
	Module1.ConstructIBackupStatistics((IBackupStatistics*)p);
	return p;
}

internal unsafe static IConnectionPointContainer* ConstructIConnectionPointContainer(IConnectionPointContainer* p)
{
	Module1.dif((IUnknown*)p);
	return p;
}

internal unsafe static ATL.eo* ConstructConnectionPointImpl(ATL.eo* p)
{
	Module1.ConstructConnectionPointBase((ATL.ep*)p);
	// The base construction does nothing, so only the array at +4 is set up.
	Module1.cgs((ATL.CComDynamicUnkArray*)((byte*)p + 4));
	return p;
}

internal unsafe static IBackupStatistics* ConstructIBackupStatistics(IBackupStatistics* p)
{
	Module1.ConstructIDispatch((IDispatch*)p);
	return p;
}

internal unsafe static ATL.ep* ConstructConnectionPointBase(ATL.ep* p)
{
	return p;
}

internal unsafe static void BackupStatisticsStopThread(CBackupStatistics* p)
{
	// Signals the event at +32 so that the wait in StatisticsProc returns and the thread ends. It
	// then waits up to 20 seconds for the thread handle at +36, if there is one.
	SetEvent((void*)(*(int*)((byte*)p + 32)));
	if (0 != *(int*)((byte*)p + 36))
	{
		WaitForSingleObject((void*)(*(int*)((byte*)p + 36)), 20000u);
	}
	// The event is closed only after the wait, so the thread never waits on a closed handle. The
	// slot is zeroed afterwards.
	CloseHandle((void*)(*(int*)((byte*)p + 32)));
	*(int*)((byte*)p + 32) = 0;
}

/// <summary>
/// Thread body; pvParam must be the CBackupStatistics that owns the event at +32 and the source
/// list at +28.
/// </summary>
internal unsafe static uint StatisticsProc(void* pvParam)
{
	CBackupStatistics* statistics = (CBackupStatistics*)pvParam;
	SetThreadPriority((void*)GetCurrentThread(), -15);
	// The first wait uses a timeout of 0, so a refresh runs at once unless the event is already
	// signalled. Later passes wait 1000 ms.
	int timeout = 0;
	for (;;)
	{
		try
		{
			List<string> sources = null;
			uint waitResult = WaitForSingleObject((void*)(*(int*)((byte*)statistics + 32)), (uint)timeout);
			switch (waitResult)
			{
			// The stop event was signalled, so the thread exits with 0.
			case 0u:
				return 0u;
			case 258u:
			{
				long count = 0L;
				// count is 0 at this point, so the flag passed to ccq is 0.
				Module1.ccq((em*)((byte*)statistics + 8), (short)((0L < count) ? (-1) : 0));
				// The list instance is its own lock, so any code that changes the list must lock
				// the same object.
				object sync = Module1.GetStringListValue((ay*)((byte*)statistics + 28));
				Monitor.Enter(sync);
				try
				{
					// ccj gets a copy of the list, which lets other threads change the list while
					// ccj runs without holding the lock.
					sources = new List<string>(Module1.GetStringListValue((ay*)((byte*)statistics + 28)));
				}
				finally
				{
					Monitor.Exit(sync);
				}
				Module1.ccj(statistics, sources);
				break;
			}
			default:
				// A wait failure ends the thread; any other result simply loops.
				if (waitResult == uint.MaxValue)
				{
					return 0u;
				}
				break;
			}
			timeout = 1000;
		}
		catch (Exception ex)
		{
			// Exceptions are logged and the loop goes on. One thrown before the timeout is set
			// keeps the previous timeout, so on the first pass the retry is immediate.
			EventLogger.Singleton.LogError("BackupStatistics::StatisticsProc", ex.Message);
		}
	}
}
}
