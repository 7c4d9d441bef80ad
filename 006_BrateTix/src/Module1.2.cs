internal partial class Module1 {
    internal static unsafe int StatisticsGetEmptyValue(CBackupStatistics* p, short* pVal) {
        int result;
        // A null out pointer is refused with a negative failure code and nothing is written;
        // otherwise the value written is 0 and the method succeeds.
        if (pVal == null) {
            result = -2147467261;
        } else {
            *pVal = 0;
            result = 0;
        }
        return result;
    }

    internal static unsafe int StatisticsSubscribe(CBackupStatistics* p, char* bstrUser, char* bstrSource, char* bstrDestination) {
        int result;
        // The offset arithmetic p - 20 + 28 works out to p + 8, and the same address feeds bwh and
        // bwi. The object bwh returns is the lock, so every caller that reaches this list through
        // the same address is serialized. Enter sits outside the try, so the finally's Exit runs
        // only once the lock is held.
        System.Threading.Monitor.Enter((object)bwh((ay*)((byte*)p - 20 + 28)));
        try {
            string user = System.Runtime.InteropServices.Marshal.PtrToStringBSTR((System.IntPtr)(void*)bstrUser);
            string source = System.Runtime.InteropServices.Marshal.PtrToStringBSTR((System.IntPtr)(void*)bstrSource);
            string destination = System.Runtime.InteropServices.Marshal.PtrToStringBSTR((System.IntPtr)(void*)bstrDestination);
            // The three strings are joined into one key with '*' between them. For user "u",
            // source "C:" and destination "D:", the key is "u*C:*D:".
            string subscription = string.Format("{0}*{1}*{2}", (object)user, (object)source, (object)destination);
            // BinarySearch returns the match position when the key is present. Otherwise it
            // returns the bitwise complement of the insertion point, so a negative index means the
            // key is new. This relies on the list returned by bwi already being sorted.
            int index = bwi((ay*)((byte*)p - 20 + 28)).BinarySearch(subscription);
            if (index < 0) {
                // Inserting at ~index keeps the list sorted, which later BinarySearch calls depend
                // on. A duplicate subscription is not added again, and the call still returns 0.
                bwi((ay*)((byte*)p - 20 + 28)).Insert(~index, subscription);
            }
            result = 0;
        } catch (System.Exception ex) {
            MIVIRIO.EventLogger.Singleton.LogError("BackupStatistics::Subscribe", ex.Message);
            result = System.Runtime.InteropServices.Marshal.GetHRForException(ex);
        } finally {
            System.Threading.Monitor.Exit((object)bwh((ay*)((byte*)p - 20 + 28)));
        }
        return result;
    }

    internal static unsafe char* StatisticsGetObjectDescription() {
        // No description string is provided; the caller receives a null pointer.
        return null;
    }

    internal static unsafe int StatisticsGetTypeInfoCount(ATL.en* p, uint* pctinfo) {
        int result;
        // A null pointer gets a negative failure code. Otherwise the count written is 1.
        if (pctinfo == null) {
            result = -2147467261;
        } else {
            *pctinfo = 1u;
            result = 0;
        }
        return result;
    }

    internal static unsafe int StatisticsCreateInstance(void* pv, _GUID* riid, void** ppv) {
        int result;
        // A null pv sends the request down the cdg path, and a non-null pv is passed on to cdh.
        // Both receive the same riid and ppv and return their HRESULT unchanged.
        if (pv == null) {
            result = cdg(null, riid, ppv);
        } else {
            result = cdh(pv, riid, ppv);
        }
        return result;
    }

    internal static unsafe uint PointsEnumAddRef(ATL.es* p) {
        // The AddRef works on the member at offset 24 inside the enumerator, not on p itself.
        uint result = bxz((ATL.cc*)((byte*)p + 24));
        return result;
    }

    internal static unsafe int PointsEnumQueryInterface(ATL.es* p, _GUID* iid, void** ppvObject) {
        int result = PointsEnumInternalQueryInterface((ATL.ew*)p, iid, ppvObject);
        return result;
    }

    internal static unsafe int PointsEnumReset(ATL.et* p) {
        *(int*)((byte*)p + 16) = *(int*)((byte*)p + 8);
        return 0;
    }

    internal static unsafe int PointsEnumInternalQueryInterface(ATL.ew* p, _GUID* iid, void** ppvObject) {
        // The actual interface lookup is done by bzg, using the table returned by ceh and the
        // object's own address.
        int result = bzg((void*)p, ceh(), iid, ppvObject);
        return result;
    }

    internal static unsafe uint StatisticsComAddRef(ATL.ex* p) {
        uint result = bzf((ATL.cd*)((byte*)p + 24));
        return result;
    }

    internal static unsafe int StatisticsComQueryInterface(ATL.ex* p, _GUID* iid, void** ppvObject) {
        int result = cbs((CBackupStatistics*)p, iid, ppvObject);
        return result;
    }

    internal static unsafe int StatisticsAggInitialConstruct(ATL.ey* p) {
        // Two constructions run in order: first bxu on the member at p + 32, then on the one at p
        // + 4. The second is skipped if the first returns a negative HRESULT, and that failure is
        // returned.
        int result = bxu((ATL.cd*)((byte*)p + 8 + 24));
        if (result >= 0) {
            result = bxu((ATL.cd*)((byte*)p + 4));
        }
        return result;
    }

    internal static unsafe int StatisticsAggFinalConstruct(ATL.ey* p) {
        // byi runs on the part at offset 4 before the inner object at offset 8 gets its own final
        // construction through ccg. The result from ccg is what the caller receives.
        byi((ATL.CComObjectRootBase*)((byte*)p + 4));
        int result = ccg((CBackupStatistics*)((byte*)p + 8));
        return result;
    }

    internal static unsafe uint StatisticsAggAddRef(ATL.ey* p) {
        uint result = bzf((ATL.cd*)((byte*)p + 4));
        return result;
    }

    internal static unsafe uint StatisticsContainedAddRef(ATL.ez* p) {
        // AddRef, Release and QueryInterface of this wrapper all forward to the part at offset 24,
        // so the three stay consistent on the same count and lookup.
        uint result = bxs((ATL.CComObjectRootBase*)((byte*)p + 24));
        return result;
    }

    internal static unsafe uint StatisticsContainedRelease(ATL.ez* p) {
        uint result = bxr((ATL.CComObjectRootBase*)((byte*)p + 24));
        return result;
    }

    internal static unsafe int StatisticsContainedQueryInterface(ATL.ez* p, _GUID* iid, void** ppvObject) {
        int result = bxq((ATL.CComObjectRootBase*)((byte*)p + 24), iid, ppvObject);
        return result;
    }

    internal static unsafe IEnumConnectionPoints* AddRefConnectionPointsEnum(IEnumConnectionPoints* p) {
        // The pointer passed in is returned unchanged after dif runs on it, so a call can be
        // chained into an assignment.
        dif((IUnknown*)p);
        return p;
    }

    internal static unsafe void StatisticsContainedDestroy(ATL.ez* p) {
        cee((CBackupStatistics*)p);
    }

    internal static unsafe void StatisticsAggFinalRelease(ATL.ey* p) {
        // This mirrors final construction: bya on the part at offset 4, then cch on the inner
        // object at offset 8.
        bya((ATL.CComObjectRootBase*)((byte*)p + 4));
        cch((CBackupStatistics*)((byte*)p + 8));
    }

    internal static unsafe int PointsEnumNext(ATL.et* p, uint celt, IConnectionPoint** rgelt, uint* pceltFetched) {
        // The fetched count is zeroed before any check, so the caller sees 0 on each early
        // failure.
        if (pceltFetched != null) {
            *pceltFetched = 0u;
        }
        // A null array is refused. So is a request for more than one element without a place to
        // report how many came back, because the caller could not tell how many slots were filled.
        if (rgelt == null || celt > 1u && pceltFetched == null) {
            return -2147467261;
        }
        // A zero begin, end or current pointer means the enumerator holds no usable range, and a
        // different failure code is returned.
        if (*(int*)((byte*)p + 8) == 0 || *(int*)((byte*)p + 12) == 0 || *(int*)((byte*)p + 16) == 0) {
            return -2147467259;
        }
        // Elements are 4-byte pointers, so the byte distance from current to end is shifted right
        // by 2. For example, 12 bytes remaining gives 3 available elements.
        uint available = (uint)(*(int*)((byte*)p + 12) - *(int*)((byte*)p + 16) >> 2);
        int result = 0;
        // Asking for more than remains still succeeds but returns 1 instead of 0. For example,
        // celt 5 with 3 available copies 3 and returns 1.
        if (available < celt) {
            result = 1;
        }
        uint count;
        // count is the smaller of celt and available.
        if (celt < available) {
            count = celt;
        } else {
            count = available;
        }
        if (pceltFetched != null) {
            *pceltFetched = count;
        }
        IConnectionPoint** destination = rgelt;
        while (count-- != 0u) {
            // cfa fills one output slot from the element at the current position. A negative
            // HRESULT aborts the whole call.
            int hr = cfa(destination, (IConnectionPoint**)*(int*)((byte*)p + 16));
            if (hr < 0) {
                // On failure, cfc is called on every slot already filled, from the start of rgelt
                // up to the failing one. The fetched count goes back to 0, so the caller is left
                // with no partially returned elements. The current position is not advanced past
                // the failed element.
                while (rgelt < destination) {
                    cfc(rgelt);
                    rgelt = (IConnectionPoint**)((byte*)rgelt + 4);
                }
                if (pceltFetched != null) {
                    *pceltFetched = 0u;
                }
                return hr;
            }
            // Both the output slot and the current position advance by one 4-byte element only
            // after a successful copy.
            destination = (IConnectionPoint**)((byte*)destination + 4);
            *(int*)((byte*)p + 16) = *(int*)((byte*)p + 16) + 4;
        }
        return result;
    }

    internal static unsafe int PointsEnumSkip(ATL.et* p, uint celt) {
        // As in Next, the number remaining is the byte distance divided by 4.
        uint available = (uint)(*(int*)((byte*)p + 12) - *(int*)((byte*)p + 16) >> 2);
        uint skipped;
        // The skip is clamped to what remains, so the position never passes end. For example, celt
        // 5 with 2 remaining moves 2 elements and returns 1.
        if (celt > available) {
            skipped = available;
        } else {
            skipped = celt;
        }
        *(int*)((byte*)p + 16) = *(int*)((byte*)p + 16) + (int)skipped * 4;
        int result;
        if (celt == skipped) {
            result = 0;
        } else {
            result = 1;
        }
        return result;
    }

    internal static unsafe uint ConnectionsEnumAddRef(ATL.fa* p) {
        uint result = bxz((ATL.cc*)((byte*)p + 24));
        return result;
    }

    internal static unsafe int ConnectionsEnumQueryInterface(ATL.fa* p, _GUID* iid, void** ppvObject) {
        int result = ConnectionsEnumInternalQueryInterface((ATL.fb*)p, iid, ppvObject);
        return result;
    }

    internal static unsafe int ConnectionsEnumInternalQueryInterface(ATL.fb* p, _GUID* iid, void** ppvObject) {
        int result = bzg((void*)p, cfg(), iid, ppvObject);
        return result;
    }

    internal static unsafe int ConnectionsEnumReset(ATL.fc* p) {
        *(int*)((byte*)p + 16) = *(int*)((byte*)p + 8);
        return 0;
    }

    /// <summary>
    /// Nothing is done to the slot before a copy.
    /// </summary>
    internal static unsafe void InitConnectionPointCopy(IConnectionPoint** p) {
    }

    internal static unsafe IEnumConnections* AddRefConnectionsEnum(IEnumConnections* p) {
        dif((IUnknown*)p);
        return p;
    }

    internal static unsafe int ConnectionsEnumNext(ATL.fc* p, uint celt, tagCONNECTDATA* rgelt, uint* pceltFetched) {
        if (pceltFetched != null) {
            *pceltFetched = 0u;
        }
        // The same argument checks as the connection-point Next: a null array, or more than one
        // element requested with no fetched-count pointer, is refused.
        if (rgelt == null || celt > 1u && pceltFetched == null) {
            return -2147467261;
        }
        if (*(int*)((byte*)p + 8) == 0 || *(int*)((byte*)p + 12) == 0 || *(int*)((byte*)p + 16) == 0) {
            return -2147467259;
        }
        // Each element here is 8 bytes, so the byte distance is shifted right by 3. For example,
        // 24 bytes remaining means 3 elements.
        uint available = (uint)(*(int*)((byte*)p + 12) - *(int*)((byte*)p + 16) >> 3);
        int result = 0;
        if (available < celt) {
            result = 1;
        }
        uint count;
        if (celt < available) {
            count = celt;
        } else {
            count = available;
        }
        if (pceltFetched != null) {
            *pceltFetched = count;
        }
        tagCONNECTDATA* destination = rgelt;
        while (count-- != 0u) {
            // cgh copies one 8-byte element into the output. On a negative result, cgi is called
            // on each slot already filled and the fetched count is reset to 0 before returning
            // that HRESULT.
            int hr = cgh(destination, (tagCONNECTDATA*)*(int*)((byte*)p + 16));
            if (hr < 0) {
                while (rgelt < destination) {
                    cgi(rgelt);
                    rgelt = (tagCONNECTDATA*)((byte*)rgelt + 8);
                }
                if (pceltFetched != null) {
                    *pceltFetched = 0u;
                }
                return hr;
            }
            destination = (tagCONNECTDATA*)((byte*)destination + 8);
            *(int*)((byte*)p + 16) = *(int*)((byte*)p + 16) + 8;
        }
        return result;
    }

    internal static unsafe int ConnectionsEnumSkip(ATL.fc* p, uint celt) {
        // The remaining count uses 8-byte elements. The skip is clamped to it, and 1 is returned
        // when fewer than celt elements could be skipped.
        uint available = (uint)(*(int*)((byte*)p + 12) - *(int*)((byte*)p + 16) >> 3);
        uint skipped;
        if (celt > available) {
            skipped = available;
        } else {
            skipped = celt;
        }
        *(int*)((byte*)p + 16) = *(int*)((byte*)p + 16) + (int)skipped * 8;
        int result;
        if (celt == skipped) {
            result = 0;
        } else {
            result = 1;
        }
        return result;
    }

    internal static unsafe void InitConnectDataCopy(tagCONNECTDATA* p) {
    }

    internal static unsafe uint UnkArrayFind(ATL.CComDynamicUnkArray* p, IUnknown** ppFind) {
        // Cookies are 1-based positions in the array, and 0 is returned when the pointer or its
        // target is null or no entry matches. For example, a match in the third slot returns 3.
        // Matching compares the interface pointers themselves.
        if (ppFind != null && *ppFind != null) {
            uint cookie = 1u;
            for (IUnknown** item = UnkArrayBegin(p); item < UnkArrayEnd(p); item = (IUnknown**)((byte*)item + 4)) {
                if (*item == *ppFind) {
                    return cookie;
                }
                cookie = cookie + 1u;
            }
        }
        return 0u;
    }

    internal static unsafe IUnknown* UnkArrayGetUnknown(ATL.CComDynamicUnkArray* p, uint dwCookie) {
        IUnknown* result;
        // Cookie 0 and any cookie greater than the size at offset 4 give null. A valid cookie n
        // reads slot n - 1 through cgp, so cookie 3 reads index 2.
        if (dwCookie != 0u && dwCookie <= (uint)(*(int*)((byte*)p + 4))) {
            result = cgp(p, (int)dwCookie - 1);
        } else {
            result = null;
        }
        return result;
    }

    internal static unsafe IUnknown** UnkArrayEnd(ATL.CComDynamicUnkArray* p) {
        // Layout: offset 0 holds the data pointer and offset 4 the element count. The end is data
        // + count * 4, one past the last 4-byte slot.
        IUnknown** result = (IUnknown**)(*(int*)p + *(int*)((byte*)p + 4) * 4);
        return result;
    }

    internal static unsafe IUnknown** UnkArrayBegin(ATL.CComDynamicUnkArray* p) {
        IUnknown** result = (IUnknown**)*(int*)p;
        return result;
    }

    internal static unsafe int UnkArrayGetSize(ATL.CComDynamicUnkArray* p) {
        int result = *(int*)((byte*)p + 4);
        return result;
    }

    internal static unsafe void UnkArrayDestroy(ATL.CComDynamicUnkArray* p) {
        // The buffer is freed only when the count is positive. The count and pointer are not reset
        // here.
        if (*(int*)((byte*)p + 4) > 0) {
            free((void*)*(int*)p);
        }
    }

    internal static unsafe ATL.CComDynamicUnkArray* UnkArrayInit(ATL.CComDynamicUnkArray* p) {
        *(int*)((byte*)p + 4) = 0;
        *(int*)p = 0;
        return p;
    }

    /// <summary>
    /// These lock hooks do nothing, so code that brackets work with them gets no mutual exclusion
    /// from them.
    /// </summary>
    internal static unsafe void FakeLock(ATL.cd* p) {
    }

    internal static unsafe void FakeUnlock(ATL.cd* p) {
    }

    internal static unsafe int BackupStoreUpdateRegistry(int bRegister) {
        // Each class passes its own constant to dip together with abf and the bRegister flag: 110
        // here, 111 for the collection class and 117 for the item class.
        int result = dip(abf, 110u, bRegister, 0);
        return result;
    }

    internal static unsafe int BackupStoreInternalQueryInterface(CBackupStore* p, _GUID* iid, void** ppvObject) {
        int result = bzg((void*)p, cgx(), iid, ppvObject);
        return result;
    }

    internal static unsafe void BackupStoreLock(CBackupStore* p) {
        // Lock and Unlock call bzf and bze on the member at offset 4, the same member the
        // ComAddRef methods use with bzf.
        bzf((ATL.cd*)((byte*)p + 4));
    }

    internal static unsafe void BackupStoreUnlock(CBackupStore* p) {
        bze((ATL.cd*)((byte*)p + 4));
    }

    internal static unsafe ATL.gc* BackupStoreInterfaceInit(ATL.gc* p) {
        // The interface pointer is passed to AddRefBackupStore, which calls byy on it as an
        // IDispatch, and then returned.
        AddRefBackupStore((IBackupStore*)p);
        return p;
    }

    internal static unsafe IBackupStore* AddRefBackupStore(IBackupStore* p) {
        byy((IDispatch*)p);
        return p;
    }

    internal static unsafe int BackupStoreFinalConstruct(CBackupStore* p) {
        // There is no extra setup, and 0 is returned, so construction never fails at this step.
        return 0;
    }

    internal static unsafe void BackupStoreFinalRelease(CBackupStore* p) {
    }

    internal static unsafe int BackupStoreGetMachine(CBackupStore* p, char** pVal) {
        int result;
        // A null out pointer is refused before any string work is done.
        if (pVal == null) {
            result = -2147467261;
        } else {
            try {
                // The string comes from the managed handle at offset 8. The getters below read
                // offsets 12, 16 and 20 the same way, one handle per property. StringToBSTR
                // allocates a new BSTR, which under COM out-parameter rules the caller must free.
                System.IntPtr bstr = System.Runtime.InteropServices.Marshal.StringToBSTR(ManagedStringHandleGet((ge*)((byte*)p + 8)));
                *pVal = (char*)bstr.ToPointer();
                result = 0;
            } catch (System.Exception ex) {
                MIVIRIO.EventLogger.Singleton.LogError("CBackupStore::get_Machine", ex.Message);
                result = System.Runtime.InteropServices.Marshal.GetHRForException(ex);
            }
        }
        return result;
    }

    internal static unsafe int BackupStoreGetStorePath(CBackupStore* p, char** pVal) {
        int result;
        if (pVal == null) {
            result = -2147467261;
        } else {
            try {
                System.IntPtr bstr = System.Runtime.InteropServices.Marshal.StringToBSTR(ManagedStringHandleGet((ge*)((byte*)p + 12)));
                *pVal = (char*)bstr.ToPointer();
                result = 0;
            } catch (System.Exception ex) {
                MIVIRIO.EventLogger.Singleton.LogError("CBackupStore::get_StorePath", ex.Message);
                result = System.Runtime.InteropServices.Marshal.GetHRForException(ex);
            }
        }
        return result;
    }

    internal static unsafe int BackupStoreGetVolume(CBackupStore* p, char** pVal) {
        int result;
        if (pVal == null) {
            result = -2147467261;
        } else {
            try {
                System.IntPtr bstr = System.Runtime.InteropServices.Marshal.StringToBSTR(ManagedStringHandleGet((ge*)((byte*)p + 16)));
                *pVal = (char*)bstr.ToPointer();
                result = 0;
            } catch (System.Exception ex) {
                MIVIRIO.EventLogger.Singleton.LogError("CBackupStore::get_Volume", ex.Message);
                result = System.Runtime.InteropServices.Marshal.GetHRForException(ex);
            }
        }
        return result;
    }

    internal static unsafe int BackupStoreGetDriveName(CBackupStore* p, char** pVal) {
        int result;
        if (pVal == null) {
            result = -2147467261;
        } else {
            try {
                System.IntPtr bstr = System.Runtime.InteropServices.Marshal.StringToBSTR(ManagedStringHandleGet((ge*)((byte*)p + 20)));
                *pVal = (char*)bstr.ToPointer();
                result = 0;
            } catch (System.Exception ex) {
                MIVIRIO.EventLogger.Singleton.LogError("CBackupStore::get_DriveName", ex.Message);
                result = System.Runtime.InteropServices.Marshal.GetHRForException(ex);
            }
        }
        return result;
    }

    internal static unsafe char* BackupStoreGetObjectDescription() {
        return null;
    }

    internal static unsafe int BackupStoreGetTypeInfoCount(ATL.gc* p, uint* pctinfo) {
        int result;
        if (pctinfo == null) {
            result = -2147467261;
        } else {
            *pctinfo = 1u;
            result = 0;
        }
        return result;
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecuritySafeCritical]
    internal static unsafe ge* ManagedStringHandleInit(ge* p) {
        // The handle is allocated with a null target and stored as a 32-bit integer in the native
        // slot, so this must run before ManagedStringHandleGet reads it.
        System.IntPtr handle = (System.IntPtr)System.Runtime.InteropServices.GCHandle.Alloc((object)null);
        *(int*)p = (int)handle.ToPointer();
        return p;
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static unsafe void ManagedStringHandleFree(ge* p) {
        // The integer in the slot is turned back into a GCHandle and freed. The slot is then
        // zeroed so the stale value is not kept.
        System.IntPtr pointer = new System.IntPtr(*(int*)p);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)pointer;
        handle.Free();
        *(int*)p = 0;
    }

    [System.Security.SecuritySafeCritical]
    internal static unsafe string ManagedStringHandleGet(ge* p) {
        // The same conversion as in Free, but only the target is read. A slot that still holds the
        // initial null target yields a null string.
        System.IntPtr pointer = new System.IntPtr(*(int*)p);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)pointer;
        return (string)handle.Target;
    }

    internal static unsafe int BackupStoreCreateInstance(void* pv, _GUID* riid, void** ppv) {
        int result;
        if (pv == null) {
            result = chs(null, riid, ppv);
        } else {
            result = cht(pv, riid, ppv);
        }
        return result;
    }

    internal static unsafe uint BackupStoreComAddRef(ATL.gi* p) {
        uint result = bzf((ATL.cd*)((byte*)p + 4));
        return result;
    }

    internal static unsafe int BackupStoreComQueryInterface(ATL.gi* p, _GUID* iid, void** ppvObject) {
        // The COM-level QueryInterface forwards to the internal lookup on the same address; only
        // the pointer type changes.
        int result = BackupStoreInternalQueryInterface((CBackupStore*)p, iid, ppvObject);
        return result;
    }

    internal static unsafe int BackupStoreAggInitialConstruct(ATL.gj* p) {
        // The constructions run in order, first at p + 12 and then at p + 4, and the chain stops
        // at the first negative HRESULT.
        int result = bxu((ATL.cd*)((byte*)p + 8 + 4));
        if (result >= 0) {
            result = bxu((ATL.cd*)((byte*)p + 4));
        }
        return result;
    }

    internal static unsafe int BackupStoreAggFinalConstruct(ATL.gj* p) {
        // byi runs on the part at offset 4, and then BackupStoreFinalConstruct on the inner store
        // at offset 8, whose result is returned.
        byi((ATL.CComObjectRootBase*)((byte*)p + 4));
        int result = BackupStoreFinalConstruct((CBackupStore*)((byte*)p + 8));
        return result;
    }

    internal static unsafe uint BackupStoreAggAddRef(ATL.gj* p) {
        uint result = bzf((ATL.cd*)((byte*)p + 4));
        return result;
    }

    internal static unsafe uint BackupStoreContainedAddRef(ATL.gk* p) {
        uint result = bxs((ATL.CComObjectRootBase*)((byte*)p + 4));
        return result;
    }

    internal static unsafe uint BackupStoreContainedRelease(ATL.gk* p) {
        uint result = bxr((ATL.CComObjectRootBase*)((byte*)p + 4));
        return result;
    }

    internal static unsafe int BackupStoreContainedQueryInterface(ATL.gk* p, _GUID* iid, void** ppvObject) {
        int result = bxq((ATL.CComObjectRootBase*)((byte*)p + 4), iid, ppvObject);
        return result;
    }

    internal static unsafe void BackupStoreContainedDestroy(ATL.gk* p) {
        // Destruction is handed to cik with the same address viewed as the store.
        cik((CBackupStore*)p);
    }

    internal static unsafe void BackupStoreAggFinalRelease(ATL.gj* p) {
        // bya runs on the part at offset 4, then BackupStoreFinalRelease on the inner store at
        // offset 8, mirroring final construction.
        bya((ATL.CComObjectRootBase*)((byte*)p + 4));
        BackupStoreFinalRelease((CBackupStore*)((byte*)p + 8));
    }

    internal static unsafe int BackupStoresUpdateRegistry(int bRegister) {
        int result = dip(abf, 111u, bRegister, 0);
        return result;
    }

    internal static unsafe int BackupStoresInternalQueryInterface(CBackupStores* p, _GUID* iid, void** ppvObject) {
        int result = bzg((void*)p, cis(), iid, ppvObject);
        return result;
    }

    internal static unsafe void BackupStoresLock(CBackupStores* p) {
        bzf((ATL.cd*)((byte*)p + 4));
    }

    internal static unsafe void BackupStoresUnlock(CBackupStores* p) {
        bze((ATL.cd*)((byte*)p + 4));
    }

    internal static unsafe int BackupStoresFinalConstruct(CBackupStores* p) {
        return 0;
    }

    internal static unsafe void BackupStoresFinalRelease(CBackupStores* p) {
    }

    internal static unsafe ATL.gm* BackupStoresInterfaceInit(ATL.gm* p) {
        AddRefBackupStores((IBackupStores*)p);
        return p;
    }

    internal static unsafe void StoreArrayOwnerDestroy(ATL.gn* p) {
        // The owner wrapper shares its address with the array, so destroying the owner destroys
        // the array in place.
        StoreArrayDestroy((ATL.gy*)p);
    }

    internal static unsafe IBackupStores* AddRefBackupStores(IBackupStores* p) {
        byy((IDispatch*)p);
        return p;
    }

    internal static unsafe void StorePtrRelease(ATL.go* p) {
        // Releasing one stored element is delegated to djf with the same address.
        djf((ATL.gs*)p);
    }

    internal static unsafe int BackupStoresGetCount(CBackupStores* p, ushort* pVal) {
        int result;
        if (pVal == null) {
            result = -2147467261;
        } else {
            *(short*)pVal = (short)StoreArrayGetSize((ATL.gy*)((byte*)p + 8));
            result = 0;
        }
        return result;
    }

    internal static unsafe int BackupStoresGetNewEnum(CBackupStores* p, IUnknown** pVal) {
        // Enumeration is not provided: a failure code is returned and pVal is not written.
        return -2147467263;
    }

    internal static unsafe void StoreElementDestroy(ATL.gp* p) {
        StorePtrRelease((ATL.go*)p);
    }

    internal static unsafe char* BackupStoresGetObjectDescription() {
        return null;
    }

    internal static unsafe int BackupStoresGetTypeInfoCount(ATL.gm* p, uint* pctinfo) {
        int result;
        if (pctinfo == null) {
            result = -2147467261;
        } else {
            *pctinfo = 1u;
            result = 0;
        }
        return result;
    }

    internal static unsafe ATL.gn* StoreArrayOwnerInit(ATL.gn* p) {
        // Initializes the array in place at the owner's address, giving it zero data pointer,
        // size, capacity and grow-by.
        StoreArrayInit((ATL.gy*)p);
        return p;
    }

    internal static unsafe int BackupStoresCreateInstance(void* pv, _GUID* riid, void** ppv) {
        int result;
        if (pv == null) {
            result = cjn(null, riid, ppv);
        } else {
            result = cjo(pv, riid, ppv);
        }
        return result;
    }

    internal static unsafe uint BackupStoresComAddRef(ATL.gv* p) {
        uint result = bzf((ATL.cd*)((byte*)p + 4));
        return result;
    }

    internal static unsafe int BackupStoresComQueryInterface(ATL.gv* p, _GUID* iid, void** ppvObject) {
        int result = BackupStoresInternalQueryInterface((CBackupStores*)p, iid, ppvObject);
        return result;
    }

    internal static unsafe int BackupStoresAggInitialConstruct(ATL.gw* p) {
        // Same two-step construction as the other classes: p + 12 first, then p + 4, stopping at a
        // negative HRESULT.
        int result = bxu((ATL.cd*)((byte*)p + 8 + 4));
        if (result >= 0) {
            result = bxu((ATL.cd*)((byte*)p + 4));
        }
        return result;
    }

    internal static unsafe int BackupStoresAggFinalConstruct(ATL.gw* p) {
        byi((ATL.CComObjectRootBase*)((byte*)p + 4));
        int result = BackupStoresFinalConstruct((CBackupStores*)((byte*)p + 8));
        return result;
    }

    internal static unsafe uint BackupStoresAggAddRef(ATL.gw* p) {
        uint result = bzf((ATL.cd*)((byte*)p + 4));
        return result;
    }

    internal static unsafe uint BackupStoresContainedAddRef(ATL.gx* p) {
        uint result = bxs((ATL.CComObjectRootBase*)((byte*)p + 4));
        return result;
    }

    internal static unsafe uint BackupStoresContainedRelease(ATL.gx* p) {
        uint result = bxr((ATL.CComObjectRootBase*)((byte*)p + 4));
        return result;
    }

    internal static unsafe int BackupStoresContainedQueryInterface(ATL.gx* p, _GUID* iid, void** ppvObject) {
        int result = bxq((ATL.CComObjectRootBase*)((byte*)p + 4), iid, ppvObject);
        return result;
    }

    internal static unsafe void BackupStoresContainedDestroy(ATL.gx* p) {
        ckf((CBackupStores*)p);
    }

    internal static unsafe void BackupStoresAggFinalRelease(ATL.gw* p) {
        bya((ATL.CComObjectRootBase*)((byte*)p + 4));
        BackupStoresFinalRelease((CBackupStores*)((byte*)p + 8));
    }

    /// <summary>
    /// The array layout is: offset 0 data pointer, 4 size, 8 capacity, 12 grow-by amount. Zeroing
    /// all four gives an empty array whose growth step is chosen automatically.
    /// </summary>
    internal static unsafe ATL.gy* StoreArrayInit(ATL.gy* p) {
        *(int*)p = 0;
        *(int*)((byte*)p + 4) = 0;
        *(int*)((byte*)p + 8) = 0;
        *(int*)((byte*)p + 12) = 0;
        return p;
    }

    internal static unsafe uint StoreArrayGetSize(ATL.gy* p) {
        uint result = (uint)(*(int*)((byte*)p + 4));
        return result;
    }

    internal static unsafe uint StoreArrayAdd(ATL.gy* p, IBackupStore* element) {
        // The new element's index is the current size. Growth is only requested when the size has
        // reached capacity, and then to hold exactly one more element.
        uint index = (uint)(*(int*)((byte*)p + 4));
        if (index >= (uint)(*(int*)((byte*)p + 8))) {
            bool grown = StoreArrayGrow(p, index + 1u);
            if (!grown) {
                // When growth fails, dje is called with an out-of-memory style failure code.
                dje(-2147024882);
            }
        }
        // PlacementNew just returns the target address. The slot is the 4-byte position at data +
        // index * 4, and dji stores the element there.
        ATL.gp* slot = (ATL.gp*)PlacementNew(4u, (void*)(*(int*)p + (int)(index * 4u)));
        if (slot != null) {
            dji(slot, element);
        }
        *(int*)((byte*)p + 4) = *(int*)((byte*)p + 4) + 1;
        return index;
    }

    internal static unsafe ATL.gp* StoreArrayGetAt(ATL.gy* p, uint iElement) {
        // An index at or past the size calls dje with a failure code instead of reading past the
        // elements in use.
        if (iElement >= (uint)(*(int*)((byte*)p + 4))) {
            dje(-2147024809);
        }
        ATL.gp* result = (ATL.gp*)(*(int*)p + (int)(iElement * 4u));
        return result;
    }

    internal static unsafe void StoreArrayDestroy(ATL.gy* p) {
        // Every element up to the size is destroyed before the buffer is freed. Nothing is done
        // when no buffer was ever allocated.
        if (*(int*)p != 0) {
            DestroyStoreElements((ATL.gp*)*(int*)p, (uint)(*(int*)((byte*)p + 4)));
            free((void*)*(int*)p);
        }
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool StoreArrayGrow(ATL.gy* p, uint nNewSize) {
        // Growth happens only when the requested size exceeds the current capacity. Otherwise the
        // method succeeds without changing anything.
        if (nNewSize > (uint)(*(int*)((byte*)p + 8))) {
            if (*(int*)p == 0) {
                int initialSize;
                // For the first allocation, the capacity is the larger of the grow-by field and
                // the requested size. calloc zeroes the new slots, and a null result returns false
                // without touching capacity.
                if ((uint)(*(int*)((byte*)p + 12)) > nNewSize) {
                    initialSize = *(int*)((byte*)p + 12);
                } else {
                    initialSize = (int)nNewSize;
                }
                uint capacity = (uint)initialSize;
                *(int*)p = (int)calloc(capacity, 4u);
                if (*(int*)p == 0) {
                    return false;
                }
                *(int*)((byte*)p + 8) = (int)capacity;
            } else {
                uint growBy = (uint)(*(int*)((byte*)p + 12));
                if (growBy == 0u) {
                    // With no grow-by set, the step is one eighth of the current size, clamped to
                    // between 4 and 1024. For example, size 40 gives a step of 5, and size 16
                    // gives 2, raised to 4.
                    growBy = (uint)(*(int*)((byte*)p + 4)) / 8u;
                    if (growBy < 4u) {
                        growBy = 4u;
                    } else if (growBy > 1024u) {
                        growBy = 1024u;
                    }
                }
                uint newCapacity;
                // The new capacity is capacity plus step, or the requested size if that is larger.
                // For example, capacity 40, step 5 and request 41 gives 45.
                if (nNewSize < (uint)(*(int*)((byte*)p + 8) + (int)growBy)) {
                    newCapacity = (uint)(*(int*)((byte*)p + 8)) + growBy;
                } else {
                    newCapacity = nNewSize;
                }
                ATL.gp* newElements = (ATL.gp*)calloc(newCapacity, 4u);
                if (newElements == null) {
                    return false;
                }
                // The existing elements are copied into the new zeroed buffer before the old
                // buffer is freed. Capacity is updated only after the swap, so a failed calloc
                // leaves the array as it was.
                CopyStoreElements(newElements, (ATL.gp*)*(int*)p, (uint)(*(int*)((byte*)p + 4)));
                free((void*)*(int*)p);
                *(int*)p = (int)newElements;
                *(int*)((byte*)p + 8) = (int)newCapacity;
            }
        }
        return true;
    }

    internal static unsafe void DestroyStoreElements(ATL.gp* pElements, uint nElements) {
        for (uint i = 0u; i < nElements; i++) {
            // Flags 0 runs the element's cleanup but not delete, because the element's memory
            // belongs to the array buffer that the caller frees afterwards.
            StoreElementScalarDelete((ATL.gp*)((byte*)pElements + (int)(i * 4u)), 0u);
        }
    }

    internal static unsafe void* StoreElementScalarDelete(ATL.gp* p, uint flags) {
        StoreElementDestroy(p);
        // Bit 0 of flags decides whether the element's own storage is also deleted after its
        // cleanup.
        if ((flags & 1u) != 0u) {
            delete((void*)p);
        }
        return (void*)p;
    }

    internal static unsafe void CopyStoreElements(ATL.gp* pDest, ATL.gp* pSrc, uint nElements) {
        // djj gets the byte size of both the destination and the source, which is 4 bytes per
        // element.
        djj((void*)pDest, nElements * 4u, (void*)pSrc, nElements * 4u);
    }

    internal static unsafe void* PlacementNew(uint size, void* where) {
        return where;
    }

    internal static unsafe int ItemUpdateRegistry(int bRegister) {
        int result = dip(abf, 117u, bRegister, 0);
        return result;
    }

    internal static unsafe int ItemInternalQueryInterface(CItem* p, _GUID* iid, void** ppvObject) {
        int result = bzg((void*)p, ckv(), iid, ppvObject);
        return result;
    }

    internal static unsafe void ItemLock(CItem* p) {
        bzf((ATL.cd*)((byte*)p + 4));
    }

    internal static unsafe void ItemUnlock(CItem* p) {
        bze((ATL.cd*)((byte*)p + 4));
    }

    internal static unsafe ATL.ha* ItemInterfaceInit(ATL.ha* p) {
        AddRefItem((IItem*)p);
        return p;
    }

    internal static unsafe IItem* AddRefItem(IItem* p) {
        byy((IDispatch*)p);
        return p;
    }

    internal static unsafe int ItemFinalConstruct(CItem* p) {
        return 0;
    }

    internal static unsafe void ItemFinalRelease(CItem* p) {
    }

    internal static unsafe int ItemGetName(CItem* p, char** pVal) {
        int result;
        if (pVal == null) {
            result = -2147467261;
        } else {
            try {
                // The item's data comes from the object clq returns for the member at offset 8.
                // Each getter reads one property of it: Name, FullName, Size or Attributes.
                System.IntPtr bstr = System.Runtime.InteropServices.Marshal.StringToBSTR(clq((hc*)((byte*)p + 8)).Name);
                *pVal = (char*)bstr.ToPointer();
                result = 0;
            } catch (System.Exception ex) {
                MIVIRIO.EventLogger.Singleton.LogError("CItem::get_Name", ex.Message);
                result = System.Runtime.InteropServices.Marshal.GetHRForException(ex);
            }
        }
        return result;
    }

    internal static unsafe int ItemGetFullName(CItem* p, char** pVal) {
        int result;
        if (pVal == null) {
            result = -2147467261;
        } else {
            try {
                System.IntPtr bstr = System.Runtime.InteropServices.Marshal.StringToBSTR(clq((hc*)((byte*)p + 8)).FullName);
                *pVal = (char*)bstr.ToPointer();
                result = 0;
            } catch (System.Exception ex) {
                MIVIRIO.EventLogger.Singleton.LogError("CItem::get_FullName", ex.Message);
                result = System.Runtime.InteropServices.Marshal.GetHRForException(ex);
            }
        }
        return result;
    }

    internal static unsafe int ItemGetBytes(CItem* p, ulong* pVal) {
        int result;
        if (pVal == null) {
            result = -2147467261;
        } else {
            try {
                *(long*)pVal = (long)clq((hc*)((byte*)p + 8)).Size;
                result = 0;
            } catch (System.Exception ex) {
                MIVIRIO.EventLogger.Singleton.LogError("CItem::get_Bytes", ex.Message);
                result = System.Runtime.InteropServices.Marshal.GetHRForException(ex);
            }
        }
        return result;
    }

    internal static unsafe int ItemGetAttributes(CItem* p, uint* pVal) {
        int result;
        if (pVal == null) {
            result = -2147467261;
        } else {
            try {
                *(int*)pVal = (int)clq((hc*)((byte*)p + 8)).Attributes;
                result = 0;
            } catch (System.Exception ex) {
                MIVIRIO.EventLogger.Singleton.LogError("CItem::get_Attributes", ex.Message);
                result = System.Runtime.InteropServices.Marshal.GetHRForException(ex);
            }
        }
        return result;
    }
}
