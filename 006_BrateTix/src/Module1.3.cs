/*
 * Connects COM-style native objects to managed code. The item and item-collection wrappers read a
 * managed item or enumerator through a GCHandle whose IntPtr sits in a 32-bit slot inside the
 * native object. The tally object reaches two dictionaries in the same way and keeps counters
 * keyed by "user+volume". Each handle slot must be initialised with an empty handle, given a
 * target by a setter, read by a getter and freed once, in that order. Interface methods return
 * HRESULTs: managed exceptions are caught, logged and converted with Marshal.GetHRForException.
 * The remaining helpers manage a locked SAFEARRAY wrapper and a four-word array header.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using MIVIRIO;

internal unsafe partial class Module1
{
    /// <summary>
    /// Reads the creation time of the managed item whose handle slot lies 8 bytes into the native
    /// object. It converts the time with DateTime.ToFileTime and stores the 64-bit result through a
    /// long pointer, so the ulong target receives the bits unchanged.
    /// </summary>
    internal unsafe static int GetItemCreated(CItem* p, ulong* pVal)
    {
        int result;
        // A null out-pointer returns a failure HRESULT before any managed call is made, so nothing
        // is logged.
        if (pVal == null)
        {
            result = -2147467261;
        }
        else
        {
            try
            {
                DateTime created = GetItem((hc*)((nint)p + 8)).CreationTimeUTC;
                *(long*)pVal = created.ToFileTime();
                result = 0;
            }
            catch (Exception exception)
            {
                EventLogger.Singleton.LogError("CItem::get_Created", exception.Message);
                // The exception becomes the HRESULT returned to the COM caller, and *pVal is not
                // written. For example, a time earlier than 1601 makes ToFileTime throw and ends
                // up here.
                result = Marshal.GetHRForException(exception);
            }
        }
        return result;
    }

    /// <summary>
    /// Same pattern as GetItemCreated, but reads the item's last-write time.
    /// </summary>
    internal unsafe static int GetItemModified(CItem* p, ulong* pVal)
    {
        int result;
        if (pVal == null)
        {
            result = -2147467261;
        }
        else
        {
            try
            {
                DateTime modified = GetItem((hc*)((nint)p + 8)).LastWriteTimeUTC;
                *(long*)pVal = modified.ToFileTime();
                result = 0;
            }
            catch (Exception exception)
            {
                EventLogger.Singleton.LogError("CItem::get_Modified", exception.Message);
                result = Marshal.GetHRForException(exception);
            }
        }
        return result;
    }

    /// <summary>
    /// Returns a null BSTR, which COM treats as an empty string.
    /// </summary>
    internal unsafe static char* ItemEmptyBstr()
    {
        return null;
    }

    /// <summary>
    /// Reports one type-info block to IDispatch callers; a null out-pointer gives a failure HRESULT
    /// instead.
    /// </summary>
    internal unsafe static int GetItemTypeInfoCount(ATL.ha* p, uint* pctinfo)
    {
        int result;
        if (pctinfo == null)
        {
            result = -2147467261;
        }
        else
        {
            *(int*)pctinfo = 1;
            result = 0;
        }
        return result;
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal unsafe static hc* InitItemHandle(hc* p)
    {
        // Allocates a normal GCHandle with no target and stores its IntPtr value in the first
        // 32-bit word of the slot. SetItem fills in the target later, and FreeItemHandle must
        // release it, or the handle-table entry is never returned.
        IntPtr value = GCHandle.ToIntPtr(GCHandle.Alloc(null));
        *(int*)p = (int)value.ToPointer();
        return p;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void FreeItemHandle(hc* p)
    {
        // Rebuilds the handle from the stored int, so the slot must come from InitItemHandle and
        // not already be freed. Zeroing the slot afterwards makes a later GetItem throw from
        // GCHandle.FromIntPtr instead of using a released handle.
        GCHandle gCHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)p));
        gCHandle.Free();
        *(int*)p = 0;
    }

    [SecuritySafeCritical]
    internal unsafe static ValteFen.Functions.IItem GetItem(hc* p)
    {
        // Before SetItem runs, the target is null and the cast yields null. Callers such as
        // GetItemCreated then throw NullReferenceException, and their catch turns it into an
        // HRESULT.
        GCHandle gCHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)p));
        return (ValteFen.Functions.IItem)gCHandle.Target;
    }

    /// <summary>
    /// pv chooses the creation routine: cls when it is null, clt otherwise. The chosen routine's
    /// HRESULT is returned unchanged.
    /// </summary>
    internal unsafe static int CreateItemInstance(void* pv, _GUID* riid, void** ppv)
    {
        int result;
        if (pv == null)
        {
            result = cls(null, riid, ppv);
        }
        else
        {
            result = clt(pv, riid, ppv);
        }
        return result;
    }

    /// <summary>
    /// Forwards to bzf on the part at offset 4 and returns its result.
    /// </summary>
    internal unsafe static uint ItemObjectAddRef(ATL.hg* p)
    {
        uint result = bzf((ATL.cd*)((nint)p + 4));
        return result;
    }

    internal unsafe static int ItemObjectQueryInterface(ATL.hg* p, _GUID* iid, void** ppvObject)
    {
        int result = cku((CItem*)p, iid, ppvObject);
        return result;
    }

    /// <summary>
    /// Runs bxu on the part at offset 12 first. Only if that succeeds does it run bxu on the part
    /// at offset 4, so the first failure is the one returned.
    /// </summary>
    internal unsafe static int ItemAggObjectInitialConstruct(ATL.hh* p)
    {
        int result = bxu((ATL.cd*)((nint)p + 8 + 4));
        if (result >= 0)
        {
            result = bxu((ATL.cd*)((nint)p + 4));
        }
        return result;
    }

    /// <summary>
    /// Calls byi on the base at offset 4, then calls clb on the embedded item object at offset 8
    /// and returns clb's HRESULT.
    /// </summary>
    internal unsafe static int ItemAggObjectFinalConstruct(ATL.hh* p)
    {
        byi((ATL.CComObjectRootBase*)((nint)p + 4));
        int result = clb((CItem*)((nint)p + 8));
        return result;
    }

    internal unsafe static uint ItemAggObjectAddRef(ATL.hh* p)
    {
        uint result = bzf((ATL.cd*)((nint)p + 4));
        return result;
    }

    internal unsafe static uint ItemContainedAddRef(ATL.hi* p)
    {
        uint result = bxs((ATL.CComObjectRootBase*)((nint)p + 4));
        return result;
    }

    internal unsafe static uint ItemContainedRelease(ATL.hi* p)
    {
        uint result = bxr((ATL.CComObjectRootBase*)((nint)p + 4));
        return result;
    }

    internal unsafe static int ItemContainedQueryInterface(ATL.hi* p, _GUID* iid, void** ppvObject)
    {
        int result = bxq((ATL.CComObjectRootBase*)((nint)p + 4), iid, ppvObject);
        return result;
    }

    /// <summary>
    /// Here p is passed to cmk without an offset, unlike the aggregated variant below, which works
    /// on p + 8.
    /// </summary>
    internal unsafe static void ItemContainedFinalRelease(ATL.hi* p)
    {
        cmk((CItem*)p);
    }

    /// <summary>
    /// Mirrors ItemAggObjectFinalConstruct: bya on the base at offset 4, then clc on the object at
    /// offset 8.
    /// </summary>
    internal unsafe static void ItemAggObjectFinalRelease(ATL.hh* p)
    {
        bya((ATL.CComObjectRootBase*)((nint)p + 4));
        clc((CItem*)((nint)p + 8));
    }

    /// <summary>
    /// Forwards bRegister to dip together with abf and a per-class constant; UpdateItemsRegistry
    /// differs only in that constant. dip's HRESULT is returned unchanged.
    /// </summary>
    internal unsafe static int UpdateItemRegistry(int bRegister)
    {
        int result = dip(abf, 116u, bRegister, null);
        return result;
    }

    /// <summary>
    /// Delegates to bzg, passing the object pointer and the value cmr returns.
    /// </summary>
    internal unsafe static int ItemsQueryInterface(CItems* p, _GUID* iid, void** ppvObject)
    {
        int result = bzg((void*)p, cmr(), iid, ppvObject);
        return result;
    }

    internal unsafe static void ItemsAddRef(CItems* p)
    {
        bzf((ATL.cd*)((nint)p + 4));
    }

    internal unsafe static void ItemsRelease(CItems* p)
    {
        bze((ATL.cd*)((nint)p + 4));
    }

    internal unsafe static ATL.hp* InitItemsDispatchImpl(ATL.hp* p)
    {
        InitItemsDispatch((IItems*)p);
        return p;
    }

    internal unsafe static IItems* InitItemsDispatch(IItems* p)
    {
        byy((IDispatch*)p);
        return p;
    }

    /// <summary>
    /// Nothing extra is built for the collection, so construction always reports success.
    /// </summary>
    internal unsafe static int ItemsFinalConstruct(CItems* p)
    {
        return 0;
    }

    internal unsafe static void ItemsFinalRelease(CItems* p)
    {
    }

    /// <summary>
    /// Advances the managed collection held in the handle slot at offset 8 and reports the outcome
    /// as a VARIANT_BOOL: -1 when another element exists, 0 at the end. The collection object
    /// itself must implement IEnumerator; otherwise the InvalidCastException becomes the returned
    /// HRESULT.
    /// </summary>
    internal unsafe static int ItemsMoveNext(CItems* p, short* pVal)
    {
        int result;
        if (pVal == null)
        {
            result = -2147467261;
        }
        else
        {
            try
            {
                if (((IEnumerator)GetItems((hu*)((nint)p + 8))).MoveNext())
                {
                    *pVal = -1;
                }
                else
                {
                    *pVal = 0;
                }
                result = 0;
            }
            catch (Exception exception)
            {
                EventLogger.Singleton.LogError("CItems::MoveNext", exception.Message);
                result = Marshal.GetHRForException(exception);
            }
        }
        return result;
    }

    internal unsafe static void DestroyItemsBase(ATL.hq* p)
    {
        DestroyItemsBaseCore((ATL.hs*)p);
    }

    /// <summary>
    /// Forwards to djl; DestroyItemsBase reaches it through a pointer cast only.
    /// </summary>
    internal unsafe static void DestroyItemsBaseCore(ATL.hs* p)
    {
        djl((ATL.hw*)p);
    }

    internal unsafe static char* ItemsEmptyBstr()
    {
        return null;
    }

    internal unsafe static int GetItemsTypeInfoCount(ATL.hp* p, uint* pctinfo)
    {
        int result;
        if (pctinfo == null)
        {
            result = -2147467261;
        }
        else
        {
            *(int*)pctinfo = 1;
            result = 0;
        }
        return result;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal unsafe static hu* InitItemsHandle(hu* p)
    {
        IntPtr value = GCHandle.ToIntPtr(GCHandle.Alloc(null));
        *(int*)p = (int)value.ToPointer();
        return p;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void FreeItemsHandle(hu* p)
    {
        GCHandle gCHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)p));
        gCHandle.Free();
        *(int*)p = 0;
    }

    /// <summary>
    /// Reads the handle the same way as GetItem, but casts the target to the generic item
    /// collection.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static ValteFen.Functions.IItems<ValteFen.Functions.IItem> GetItems(hu* p)
    {
        GCHandle gCHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)p));
        return (ValteFen.Functions.IItems<ValteFen.Functions.IItem>)gCHandle.Target;
    }

    internal unsafe static int CreateItemsInstance(void* pv, _GUID* riid, void** ppv)
    {
        int result;
        if (pv == null)
        {
            result = cnn(null, riid, ppv);
        }
        else
        {
            result = cno(pv, riid, ppv);
        }
        return result;
    }

    /// <summary>
    /// Replaces the target of a handle created by InitItemHandle. Any previous target is dropped
    /// and can be collected.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static hc* SetItem(hc* p, ValteFen.Functions.IItem item)
    {
        GCHandle gCHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)p));
        gCHandle.Target = item;
        return p;
    }

    internal unsafe static uint ItemsObjectAddRef(ATL.hz* p)
    {
        uint result = bzf((ATL.cd*)((nint)p + 4));
        return result;
    }

    internal unsafe static int ItemsObjectQueryInterface(ATL.hz* p, _GUID* iid, void** ppvObject)
    {
        int result = ItemsQueryInterface((CItems*)p, iid, ppvObject);
        return result;
    }

    /// <summary>
    /// Same two-step sequence as the item version: offset 12 first, then offset 4 only if the first
    /// succeeded.
    /// </summary>
    internal unsafe static int ItemsAggObjectInitialConstruct(ATL.ia* p)
    {
        int result = bxu((ATL.cd*)((nint)p + 8 + 4));
        if (result >= 0)
        {
            result = bxu((ATL.cd*)((nint)p + 4));
        }
        return result;
    }

    /// <summary>
    /// Calls byi on the base, then runs the collection's own construction hook, which always
    /// returns 0.
    /// </summary>
    internal unsafe static int ItemsAggObjectFinalConstruct(ATL.ia* p)
    {
        byi((ATL.CComObjectRootBase*)((nint)p + 4));
        int result = ItemsFinalConstruct((CItems*)((nint)p + 8));
        return result;
    }

    internal unsafe static uint ItemsAggObjectAddRef(ATL.ia* p)
    {
        uint result = bzf((ATL.cd*)((nint)p + 4));
        return result;
    }

    internal unsafe static uint ItemsContainedAddRef(ATL.ib* p)
    {
        uint result = bxs((ATL.CComObjectRootBase*)((nint)p + 4));
        return result;
    }

    internal unsafe static uint ItemsContainedRelease(ATL.ib* p)
    {
        uint result = bxr((ATL.CComObjectRootBase*)((nint)p + 4));
        return result;
    }

    internal unsafe static int ItemsContainedQueryInterface(ATL.ib* p, _GUID* iid, void** ppvObject)
    {
        int result = bxq((ATL.CComObjectRootBase*)((nint)p + 4), iid, ppvObject);
        return result;
    }

    internal unsafe static void ItemsContainedFinalRelease(ATL.ib* p)
    {
        cof((CItems*)p);
    }

    /// <summary>
    /// Calls bya on the base at offset 4, then the collection's empty release hook.
    /// </summary>
    internal unsafe static void ItemsAggObjectFinalRelease(ATL.ia* p)
    {
        bya((ATL.CComObjectRootBase*)((nint)p + 4));
        ItemsFinalRelease((CItems*)((nint)p + 8));
    }

    internal unsafe static int UpdateItemsRegistry(int bRegister)
    {
        int result = dip(abf, 104u, bRegister, null);
        return result;
    }

    /// <summary>
    /// Delegates to bzg with the value con returns.
    /// </summary>
    internal unsafe static int QuickTallyQueryInterface(CQuickTally* p, _GUID* iid, void** ppvObject)
    {
        int result = bzg((void*)p, con(), iid, ppvObject);
        return result;
    }

    internal unsafe static void QuickTallyAddRef(CQuickTally* p)
    {
        // In the tally object, the part handed to bzf and bze sits at offset 24, not 4 as in the
        // item objects.
        bzf((ATL.cd*)((nint)p + 24));
    }

    internal unsafe static void QuickTallyRelease(CQuickTally* p)
    {
        bze((ATL.cd*)((nint)p + 24));
    }

    internal unsafe static ATL.ih* InitQuickTallyConnectionPointContainer(ATL.ih* p)
    {
        ccc((IConnectionPointContainer*)p);
        return p;
    }

    internal unsafe static void DestroyQuickTallyConnectionPoint(ii* p)
    {
        crw((ATL.ik*)p);
    }

    internal unsafe static ATL.ij* InitQuickTallyDispatchImpl(ATL.ij* p)
    {
        InitQuickTallyDispatch((IQuickTally*)p);
        return p;
    }

    /// <summary>
    /// Runs the base initialiser, which does nothing, then cgs on the dynamic array at offset 4.
    /// </summary>
    internal unsafe static ATL.ik* InitConnectionPoint(ATL.ik* p)
    {
        InitConnectionPointBase((ATL.il*)p);
        cgs((ATL.CComDynamicUnkArray*)((nint)p + 4));
        return p;
    }

    internal unsafe static IQuickTally* InitQuickTallyDispatch(IQuickTally* p)
    {
        byy((IDispatch*)p);
        return p;
    }

    internal unsafe static ATL.il* InitConnectionPointBase(ATL.il* p)
    {
        return p;
    }

    /// <summary>
    /// Creates an unnamed manual-reset event that starts non-signalled (CreateEventW arguments 1
    /// and 0) and stores it at offset 36. It then gives new empty dictionaries to the handle slots
    /// at 28 (volume ids) and 32 (tallies). Both slots must already hold initialised handles. Any
    /// exception here collapses to one generic failure HRESULT and is not logged.
    /// </summary>
    internal unsafe static int QuickTallyFinalConstruct(CQuickTally* p)
    {
        *(int*)((nint)p + 36) = (int)CreateEventW(null, 1, 0, null);
        int result;
        try
        {
            SetVolumeIds((iq*)((nint)p + 28), new Dictionary<string, IntPtr>());
            SetVolumeTallies((ir*)((nint)p + 32), new Dictionary<string, VolumeTally>());
            result = 0;
        }
        catch (Exception)
        {
            result = -2147467259;
        }
        return result;
    }

    /// <summary>
    /// Raises the add-tally notification through cpz on the connection point at offset 8. The
    /// category flag is narrowed to short.
    /// </summary>
    internal unsafe static int FireAddTally(CQuickTally* p, char* bstrUser, char* bstrVolume, WDBackupLibrary.Categories flags, long files, long bytes)
    {
        int result = cpz((ii*)((nint)p + 8), bstrUser, bstrVolume, (short)flags, files, bytes);
        return result;
    }

    /// <summary>
    /// p arrives 20 bytes past the object start, so every field access subtracts 20 first: p − 20 +
    /// 28 is the volume-ids slot and p − 20 + 32 the tallies slot. If a tally exists for
    /// "user+volume", it fires one notification per category in a fixed order and then optionally
    /// logs the figures. A missing key means no notifications and a return of 0.
    /// </summary>
    internal unsafe static int DoTally(CQuickTally* p, char* bstrUser, char* bstrVolume)
    {
        try
        {
            string text2 = Marshal.PtrToStringBSTR((IntPtr)bstrUser);
            string text = Marshal.PtrToStringBSTR((IntPtr)bstrVolume);
            // Example key: user "u1" and volume "D:" give "u1+D:". AddToTally, GetHasTally and
            // this method build the key identically, so they all address the same entry.
            string text3 = string.Format("{0}+{1}", text2, text);
            VolumeTally volumeTally = null;
            // The volume-ids dictionary is the lock object for the tallies dictionary. Every read
            // or write of the tallies in this code takes this same monitor.
            Monitor.Enter(GetVolumeIds((iq*)((nint)p - 20 + 28)));
            try
            {
                GetVolumeTallies((ir*)((nint)p - 20 + 32)).TryGetValue(text3, out volumeTally);
            }
            finally
            {
                Monitor.Exit(GetVolumeIds((iq*)((nint)p - 20 + 28)));
            }
            // The notifications are fired after the monitor is released, so sink callbacks run
            // without the lock held.
            if (volumeTally != null)
            {
                FireAddTally((CQuickTally*)((nint)p - 20), bstrUser, bstrVolume, WDBackupLibrary.Categories.Documents, volumeTally.Documents.Files, volumeTally.Documents.Bytes);
                FireAddTally((CQuickTally*)((nint)p - 20), bstrUser, bstrVolume, WDBackupLibrary.Categories.Mail, volumeTally.Mail.Files, volumeTally.Mail.Bytes);
                FireAddTally((CQuickTally*)((nint)p - 20), bstrUser, bstrVolume, WDBackupLibrary.Categories.Movies, volumeTally.Movies.Files, volumeTally.Movies.Bytes);
                FireAddTally((CQuickTally*)((nint)p - 20), bstrUser, bstrVolume, WDBackupLibrary.Categories.Music, volumeTally.Music.Files, volumeTally.Music.Bytes);
                FireAddTally((CQuickTally*)((nint)p - 20), bstrUser, bstrVolume, WDBackupLibrary.Categories.Other, volumeTally.Other.Files, volumeTally.Other.Bytes);
                FireAddTally((CQuickTally*)((nint)p - 20), bstrUser, bstrVolume, WDBackupLibrary.Categories.Pictures, volumeTally.Pictures.Files, volumeTally.Pictures.Bytes);
                // The per-category log lines are written only when the tally trace switch is
                // enabled.
                if (DebugTraceSwitches.appSwitchLogTally.Enabled)
                {
                    EventLogger.Singleton.LogInformation("Tally    ", string.Format("User: {0}     Volume: {1}", text2, text));
                    EventLogger.Singleton.LogInformation("Documents", string.Format("Files: {0}    Bytes: {1}", volumeTally.Documents.Files, volumeTally.Documents.Bytes));
                    EventLogger.Singleton.LogInformation("Mail     ", string.Format("Files: {0}    Bytes: {1}", volumeTally.Mail.Files, volumeTally.Mail.Bytes));
                    EventLogger.Singleton.LogInformation("Movies   ", string.Format("Files: {0}    Bytes: {1}", volumeTally.Movies.Files, volumeTally.Movies.Bytes));
                    EventLogger.Singleton.LogInformation("Music    ", string.Format("Files: {0}    Bytes: {1}", volumeTally.Music.Files, volumeTally.Music.Bytes));
                    EventLogger.Singleton.LogInformation("Other    ", string.Format("Files: {0}    Bytes: {1}", volumeTally.Other.Files, volumeTally.Other.Bytes));
                    EventLogger.Singleton.LogInformation("Pictures ", string.Format("Files: {0}    Bytes: {1}", volumeTally.Pictures.Files, volumeTally.Pictures.Bytes));
                }
            }
        }
        catch (Exception exception)
        {
            EventLogger.Singleton.LogError("CQuickTally::DoTally", exception.Message);
            return Marshal.GetHRForException(exception);
        }
        return 0;
    }

    internal unsafe static int FireOpenTally(CQuickTally* p, char* bstrUser, char* bstrVolume, short isActive)
    {
        int result = cqa((ii*)((nint)p + 8), bstrUser, bstrVolume, isActive);
        return result;
    }

    /// <summary>
    /// Sets the event created in QuickTallyFinalConstruct. Because p is again 20 bytes in, the
    /// handle lives at p − 20 + 36. SetEvent's result is ignored, and 0 is always returned.
    /// </summary>
    internal unsafe static int SignalTallyEvent(CQuickTally* p)
    {
        SetEvent((void*)*(int*)((nint)p - 20 + 36));
        return 0;
    }

    /// <summary>
    /// Here p is the object start, so offsets 28 and 32 are used without the −20 adjustment. An
    /// absent key leaves the dictionary unchanged.
    /// </summary>
    internal unsafe static void RemoveTallyKey(CQuickTally* p, string key)
    {
        Monitor.Enter(GetVolumeIds((iq*)((nint)p + 28)));
        try
        {
            if (GetVolumeTallies((ir*)((nint)p + 32)).ContainsKey(key))
            {
                GetVolumeTallies((ir*)((nint)p + 32)).Remove(key);
            }
        }
        finally
        {
            Monitor.Exit(GetVolumeIds((iq*)((nint)p + 28)));
        }
    }

    /// <summary>
    /// Runs csf, then frees the memory only when bit 0 of flags is set; p is returned either way.
    /// </summary>
    internal unsafe static void* SimpleArrayDeletingDestructor(ATL.im* p, uint flags)
    {
        csf(p);
        if ((flags & 1u) != 0u)
        {
            delete((void*)p);
        }
        return p;
    }

    /// <summary>
    /// The answer comes from cpf, called with the object start (p − 20), and is reported as -1 or
    /// 0.
    /// </summary>
    internal unsafe static int GetIsTallying(CQuickTally* p, char* bstrUser, char* bstrVolume, short* pVal)
    {
        int result;
        if (pVal == null)
        {
            result = -2147467261;
        }
        else
        {
            try
            {
                if (cpf((CQuickTally*)((nint)p - 20), bstrUser, bstrVolume))
                {
                    *pVal = -1;
                }
                else
                {
                    *pVal = 0;
                }
                result = 0;
            }
            catch (Exception exception)
            {
                EventLogger.Singleton.LogError("CQuickTally::get_IsTalling", exception.Message);
                result = Marshal.GetHRForException(exception);
            }
        }
        return result;
    }

    /// <summary>
    /// Reports -1 whenever the key exists, even if all its counters are still zero, because
    /// AddToTally creates the entry before adding anything.
    /// </summary>
    internal unsafe static int GetHasTally(CQuickTally* p, char* bstrUser, char* bstrVolume, short* pVal)
    {
        if (pVal == null)
        {
            return -2147467261;
        }
        try
        {
            string text = Marshal.PtrToStringBSTR((IntPtr)bstrUser);
            string text2 = Marshal.PtrToStringBSTR((IntPtr)bstrVolume);
            string text3 = string.Format("{0}+{1}", text, text2);
            Monitor.Enter(GetVolumeIds((iq*)((nint)p - 20 + 28)));
            try
            {
                if (GetVolumeTallies((ir*)((nint)p - 20 + 32)).ContainsKey(text3))
                {
                    *pVal = -1;
                }
                else
                {
                    *pVal = 0;
                }
            }
            finally
            {
                Monitor.Exit(GetVolumeIds((iq*)((nint)p - 20 + 28)));
            }
        }
        catch (Exception exception)
        {
            EventLogger.Singleton.LogError("CQuickTally::get_HasTally", exception.Message);
            return Marshal.GetHRForException(exception);
        }
        return 0;
    }

    /// <summary>
    /// A new key first gets an empty VolumeTally. dwFileSize is then added to every category whose
    /// bit is set in dwFlags, so a file flagged with several categories counts in each. Example:
    /// Documents|Pictures with size 500 calls Add(500) on both, while flags of 0 create the entry
    /// and add nothing.
    /// </summary>
    internal unsafe static int AddToTally(CQuickTally* p, char* bstrUser, char* bstrVolume, uint dwFlags, long dwFileSize)
    {
        try
        {
            string text2 = Marshal.PtrToStringBSTR((IntPtr)bstrUser);
            string text3 = Marshal.PtrToStringBSTR((IntPtr)bstrVolume);
            string text = string.Format("{0}+{1}", text2, text3);
            Monitor.Enter(GetVolumeIds((iq*)((nint)p - 20 + 28)));
            try
            {
                if (!GetVolumeTallies((ir*)((nint)p - 20 + 32)).ContainsKey(text))
                {
                    GetVolumeTallies((ir*)((nint)p - 20 + 32)).Add(text, new VolumeTally());
                }
                VolumeTally volumeTally = null;
                if (GetVolumeTallies((ir*)((nint)p - 20 + 32)).TryGetValue(text, out volumeTally) && volumeTally != null)
                {
                    WDBackupLibrary.Categories categories = (WDBackupLibrary.Categories)dwFlags;
                    if ((categories & WDBackupLibrary.Categories.Documents) != 0)
                    {
                        volumeTally.Documents.Add(dwFileSize);
                    }
                    if ((categories & WDBackupLibrary.Categories.Mail) != 0)
                    {
                        volumeTally.Mail.Add(dwFileSize);
                    }
                    if ((categories & WDBackupLibrary.Categories.Movies) != 0)
                    {
                        volumeTally.Movies.Add(dwFileSize);
                    }
                    if ((categories & WDBackupLibrary.Categories.Music) != 0)
                    {
                        volumeTally.Music.Add(dwFileSize);
                    }
                    if ((categories & WDBackupLibrary.Categories.Other) != 0)
                    {
                        volumeTally.Other.Add(dwFileSize);
                    }
                    if ((categories & WDBackupLibrary.Categories.Pictures) != 0)
                    {
                        volumeTally.Pictures.Add(dwFileSize);
                    }
                }
            }
            finally
            {
                Monitor.Exit(GetVolumeIds((iq*)((nint)p - 20 + 28)));
            }
        }
        catch (Exception exception)
        {
            EventLogger.Singleton.LogError("CQuickTally::AddToTally", exception.Message);
            return Marshal.GetHRForException(exception);
        }
        return 0;
    }

    /// <summary>
    /// Sets the first word, which holds the SAFEARRAY pointer, to 0, meaning no array yet.
    /// </summary>
    internal unsafe static ATL.io* InitSafeArray(ATL.io* p)
    {
        *(int*)p = 0;
        return p;
    }

    internal unsafe static void DestroySafeArray(ATL.io* p)
    {
        ReleaseSafeArray(p);
    }

    /// <summary>
    /// Unlocks the array and hands it to the caller, who then owns its destruction. Clearing the
    /// word stops ReleaseSafeArray from destroying it. The unlock result is ignored.
    /// </summary>
    internal unsafe static tagSAFEARRAY* DetachSafeArray(ATL.io* p)
    {
        UnlockSafeArray(p);
        tagSAFEARRAY* ptr = (tagSAFEARRAY*)*(int*)p;
        *(int*)p = 0;
        return ptr;
    }

    /// <summary>
    /// Appends one string element. If no array exists yet, cpv(p, 0, 0) runs first, and its failure
    /// is returned.
    /// </summary>
    internal unsafe static int AddToSafeArray(ATL.io* p, char** t, int bCopy)
    {
        int num;
        if (*(int*)p == 0)
        {
            num = cpv(p, 0u, 0);
            if (num < 0)
            {
                return num;
            }
        }
        int num2 = ctc(p, 0u);
        // cqu gets the value cqs reports plus one, along with num2. The element is then stored by
        // cta at index cqs − 1 + num2, where cqs is read again after cqu. Example: if cqs then
        // gives 3 and num2 is 0, the element goes to index 2.
        num = cqu(p, cqs(p, 0u) + 1u, num2);
        if (num >= 0)
        {
            return cta(p, (int)cqs(p, 0u) - 1 + num2, t, bCopy);
        }
        return num;
    }

    internal unsafe static char* QuickTallyEmptyBstr()
    {
        return null;
    }

    internal unsafe static int GetQuickTallyTypeInfoCount(ATL.ij* p, uint* pctinfo)
    {
        int result;
        if (pctinfo == null)
        {
            result = -2147467261;
        }
        else
        {
            *(int*)pctinfo = 1;
            result = 0;
        }
        return result;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal unsafe static iq* InitVolumeIdsHandle(iq* p)
    {
        IntPtr value = GCHandle.ToIntPtr(GCHandle.Alloc(null));
        *(int*)p = (int)value.ToPointer();
        return p;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeVolumeIdsHandle(iq* p)
    {
        GCHandle gCHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)p));
        gCHandle.Free();
        *(int*)p = 0;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static iq* SetVolumeIds(iq* p, Dictionary<string, IntPtr> volumeIds)
    {
        GCHandle gCHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)p));
        gCHandle.Target = volumeIds;
        return p;
    }

    [SecuritySafeCritical]
    internal unsafe static Dictionary<string, IntPtr> GetVolumeIds(iq* p)
    {
        GCHandle gCHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)p));
        return (Dictionary<string, IntPtr>)gCHandle.Target;
    }

    [SecuritySafeCritical]
    internal unsafe static Dictionary<string, IntPtr> GetVolumeIdsValue(iq* p)
    {
        GCHandle gCHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)p));
        return (Dictionary<string, IntPtr>)gCHandle.Target;
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal unsafe static ir* InitVolumeTalliesHandle(ir* p)
    {
        IntPtr value = GCHandle.ToIntPtr(GCHandle.Alloc(null));
        *(int*)p = (int)value.ToPointer();
        return p;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void FreeVolumeTalliesHandle(ir* p)
    {
        GCHandle gCHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)p));
        gCHandle.Free();
        *(int*)p = 0;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static ir* SetVolumeTallies(ir* p, Dictionary<string, VolumeTally> volumeTallies)
    {
        GCHandle gCHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)p));
        gCHandle.Target = volumeTallies;
        return p;
    }

    [SecuritySafeCritical]
    internal unsafe static Dictionary<string, VolumeTally> GetVolumeTallies(ir* p)
    {
        GCHandle gCHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)p));
        return (Dictionary<string, VolumeTally>)gCHandle.Target;
    }

    internal unsafe static int CreateQuickTallyInstance(void* pv, _GUID* riid, void** ppv)
    {
        int result;
        if (pv == null)
        {
            result = cqy(null, riid, ppv);
        }
        else
        {
            result = cqz(pv, riid, ppv);
        }
        return result;
    }

    /// <summary>
    /// Element type constant for this wrapper; CreateSafeArray passes the same constant to
    /// SafeArrayCreate.
    /// </summary>
    internal unsafe static ushort GetSafeArrayVarType(ATL.io* p)
    {
        return 8;
    }

    /// <summary>
    /// Refuses to replace an existing array and rejects missing bounds or zero dimensions, each
    /// with a different failure code. A null result from SafeArrayCreate gives a third code. On
    /// success the array is left locked, and ReleaseSafeArray and DetachSafeArray unlock before
    /// destroying or handing it over.
    /// </summary>
    internal unsafe static int CreateSafeArray(ATL.io* p, tagSAFEARRAYBOUND* pBound, uint uDims)
    {
        int result;
        if (*(int*)p != 0)
        {
            result = -2147467259;
        }
        else if (pBound == null || uDims == 0u)
        {
            result = -2147024809;
        }
        else
        {
            *(int*)p = (int)SafeArrayCreate(8, uDims, pBound);
            if (*(int*)p == 0)
            {
                result = -2147024882;
            }
            else
            {
                result = LockSafeArray(p);
            }
        }
        return result;
    }

    /// <summary>
    /// An empty wrapper returns 0. The pointer is cleared only when both unlock and destroy
    /// succeed, so after a failure the wrapper still refers to the array.
    /// </summary>
    internal unsafe static int ReleaseSafeArray(ATL.io* p)
    {
        int num = 0;
        if (*(int*)p != 0)
        {
            num = UnlockSafeArray(p);
            if (num >= 0)
            {
                num = SafeArrayDestroy((tagSAFEARRAY*)*(int*)p);
                if (num >= 0)
                {
                    *(int*)p = 0;
                }
            }
        }
        return num;
    }

    internal unsafe static int LockSafeArray(ATL.io* p)
    {
        int result = SafeArrayLock((tagSAFEARRAY*)*(int*)p);
        return result;
    }

    internal unsafe static int UnlockSafeArray(ATL.io* p)
    {
        int result = SafeArrayUnlock((tagSAFEARRAY*)*(int*)p);
        return result;
    }

    /// <summary>
    /// SafeArrayRedim needs an unlocked array, so this unlocks, resizes and relocks. The relock is
    /// attempted even if the resize fails; the resize error is returned in that case, otherwise the
    /// relock result. When crt(p) is false, a generic failure is returned without touching the
    /// array.
    /// </summary>
    internal unsafe static int RedimSafeArray(ATL.io* p, tagSAFEARRAYBOUND* pBound)
    {
        int num;
        if (!crt(p))
        {
            num = -2147467259;
        }
        else
        {
            num = UnlockSafeArray(p);
            if (num >= 0)
            {
                num = SafeArrayRedim((tagSAFEARRAY*)*(int*)p, pBound);
                int num2 = LockSafeArray(p);
                if (num >= 0)
                {
                    num = num2;
                }
            }
        }
        return num;
    }

    internal unsafe static uint QuickTallyObjectAddRef(ATL.iw* p)
    {
        uint result = bzf((ATL.cd*)((nint)p + 24));
        return result;
    }

    internal unsafe static int QuickTallyObjectQueryInterface(ATL.iw* p, _GUID* iid, void** ppvObject)
    {
        int result = QuickTallyQueryInterface((CQuickTally*)p, iid, ppvObject);
        return result;
    }

    /// <summary>
    /// The inner part is found at 8 + 24 = 32 here, because of the tally object's layout; the outer
    /// part is still at 4.
    /// </summary>
    internal unsafe static int QuickTallyAggObjectInitialConstruct(ATL.ix* p)
    {
        int result = bxu((ATL.cd*)((nint)p + 8 + 24));
        if (result >= 0)
        {
            result = bxu((ATL.cd*)((nint)p + 4));
        }
        return result;
    }

    /// <summary>
    /// Calls byi on the base at offset 4, then runs QuickTallyFinalConstruct on the object at
    /// offset 8. That creates the event and the dictionaries.
    /// </summary>
    internal unsafe static int QuickTallyAggObjectFinalConstruct(ATL.ix* p)
    {
        byi((ATL.CComObjectRootBase*)((nint)p + 4));
        int result = QuickTallyFinalConstruct((CQuickTally*)((nint)p + 8));
        return result;
    }

    internal unsafe static uint QuickTallyAggObjectAddRef(ATL.ix* p)
    {
        uint result = bzf((ATL.cd*)((nint)p + 4));
        return result;
    }

    internal unsafe static uint QuickTallyContainedAddRef(ATL.iy* p)
    {
        // Contained AddRef, Release and QueryInterface all use the base at offset 24.
        uint result = bxs((ATL.CComObjectRootBase*)((nint)p + 24));
        return result;
    }

    internal unsafe static uint QuickTallyContainedRelease(ATL.iy* p)
    {
        uint result = bxr((ATL.CComObjectRootBase*)((nint)p + 24));
        return result;
    }

    internal unsafe static int QuickTallyContainedQueryInterface(ATL.iy* p, _GUID* iid, void** ppvObject)
    {
        int result = bxq((ATL.CComObjectRootBase*)((nint)p + 24), iid, ppvObject);
        return result;
    }

    internal unsafe static void QuickTallyContainedFinalRelease(ATL.iy* p)
    {
        crq((CQuickTally*)p);
    }

    internal unsafe static void QuickTallyAggObjectFinalRelease(ATL.ix* p)
    {
        bya((ATL.CComObjectRootBase*)((nint)p + 4));
        cpb((CQuickTally*)((nint)p + 8));
    }

    /// <summary>
    /// Zeroes four words: the data pointer at 0, the element count at 4 read by GetSimpleArraySize,
    /// and the words at 8 and 12.
    /// </summary>
    internal unsafe static ATL.im* InitSimpleArray(ATL.im* p)
    {
        *(int*)p = 0;
        *(int*)((nint)p + 4) = 0;
        *(int*)((nint)p + 8) = 0;
        *(int*)((nint)p + 12) = 0;
        return p;
    }

    internal unsafe static uint GetSimpleArraySize(ATL.im* p)
    {
        return (uint)(*(int*)((nint)p + 4));
    }

    /// <summary>
    /// The index is checked against the count at offset 4, and an out-of-range index is passed to
    /// dje with a failure code. The address is the data pointer plus 4 × index; for example, index
    /// 3 gives data + 12.
    /// </summary>
    internal unsafe static void** GetSimpleArrayElement(ATL.im* p, uint iElement)
    {
        if (iElement >= (uint)(*(int*)((nint)p + 4)))
        {
            dje(-2147024809);
        }
        return (void**)(*(int*)p + (int)(iElement * 4u));
    }

    /// <summary>
    /// Returns the raw data pointer from offset 0 with no bounds check; it is 0 for an array that
    /// is still empty after InitSimpleArray.
    /// </summary>
    internal unsafe static void** GetSimpleArrayData(ATL.im* p)
    {
        return (void**)*(int*)p;
    }
}
