/*
 * Gives COM objects for session-based file retrieval and a Windows backup service a managed
 * implementation, plus a growable pointer array, HRESULT and BSTR/VARIANT helpers, and per-object
 * reference counting. A retrieve object keeps two GCHandle slots, the source session at byte
 * offset 8 and the destination session at offset 12. The Put*Session methods fill these slots,
 * Exists and CopyFile read them, and RetrieveFinalRelease clears them. The service side runs the
 * manager loop on a worker thread and routes control codes through HandlerEx. OnStop signals the
 * exit event, waits for that thread and then posts a quit message to the main thread.
 */
using System;
using System.Security;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Net;

using MIVIRIO;
using WDUtilities;
using ValteFen.Factories;
using ValteFen.Functions;

namespace BrateTix
{
    internal unsafe partial class Module1
    {
            /// <summary>
            /// Appends one pointer-sized element and returns the index it landed at, which is the
            /// element count before the call. When the array is full it first grows the buffer to
            /// at least nSize + 1 slots, and a failed growth is reported through dje with an error
            /// code.
            /// </summary>
            internal static uint ArrayAdd( ATL.im* p, void* element )
            {
                uint nIndex = (uint)p->nSize;
                // Reaching this test with nSize equal to nAllocSize means every allocated slot is
                // in use, so there is no room for the new element.
                if( nIndex >= (uint)p->nAllocSize )
                {
                    bool g = ArrayGrowBuffer( p, nIndex + 1 );
                    if( !g )
                    {
                        dje( -2147024882 );
                    }
                }

                // Slots are 4 bytes apart, so index 3 lives at byte offset 12. The pointer is
                // written through the placement result only when that result is non-null.
                void** q = (void**)@new( 4, (byte*)p->pElements + nIndex * 4 );
                if( q != null )
                    *q = element;

                // The count goes up only after the slot is written, so nSize never covers an
                // unwritten slot.
                p->nSize++;
                return nIndex;
            }
            /// <summary>
            /// Runs the per-element Destroy pass over the nSize live elements and then frees the
            /// buffer.
            /// </summary>
            internal static void ArrayFree( ATL.im* p )
            {
                if( p->pElements != null )
                {
                    Destroy( p->pElements, (uint)p->nSize );
                    free( p->pElements );
                }
            }
            /// <summary>
            /// Makes the buffer hold at least nNewSize slots and returns false only when calloc
            /// fails. When the capacity already suffices it changes nothing and returns true.
            /// </summary>
            internal static bool ArrayGrowBuffer( ATL.im* p, uint nNewSize )
            {
                if( nNewSize > (uint)p->nAllocSize )
                {
                    if( p->pElements == null )
                    {
                        // On the first allocation nGrowBy acts as a minimum capacity. For example,
                        // nGrowBy 16 with nNewSize 1 allocates 16 slots.
                        uint dw = Math.Max( (uint)p->nGrowBy, nNewSize );

                        p->pElements = (void**)calloc( dw, 4 );
                        if( p->pElements == null )
                        {
                            return false;
                        }
                        p->nAllocSize = (int)dw;
                    }
                    else
                    {
                        uint nGrowBy = (uint)p->nGrowBy;

                        // A zero nGrowBy means an adaptive step of one eighth of the current
                        // count, clamped to between 4 and 1024. For example, 40 elements give a
                        // step of 5, 10 elements give 4 and 20000 elements give 1024.
                        if( nGrowBy == 0 )
                        {
                            nGrowBy = (uint)p->nSize / 8;
                            nGrowBy = (nGrowBy < 4 ? 4 : ((nGrowBy > 1024) ? 1024 : nGrowBy));
                        }

                        // The new capacity is the old capacity plus the step unless the request is
                        // larger. For example, nAllocSize 40, step 5 and nNewSize 41 give 45,
                        // while nNewSize 60 gives 60.
                        uint dw = ((nNewSize < (uint)p->nAllocSize + nGrowBy) ?
                            ((uint)p->nAllocSize + nGrowBy) : nNewSize);

                        void** pNewElements = (void**)calloc( dw, 4 );

                        if( pNewElements == null )
                        {
                            return false;
                        }

                        // Only the nSize live elements are copied. calloc has already zeroed the
                        // new slots past them, and the old buffer is freed only after the copy.
                        Copy( pNewElements, p->pElements, (uint)p->nSize );
                        free( p->pElements );
                        p->pElements = pNewElements;
                        p->nAllocSize = (int)dw;
                    }
                }

                return true;
            }
            /// <summary>
            /// Visits each of the nElements slots and does no per-element work, so ArrayFree
            /// releases only the buffer itself.
            /// </summary>
            internal static void Destroy( void** pElements, uint nElements )
            {
                for( uint iElement = 0; iElement < nElements; iElement++ )
                {
                }
            }
            /// <summary>
            /// Hands djj the destination and source along with the same byte count, four bytes per
            /// element, for both.
            /// </summary>
            internal static void Copy( void** pDest, void** pSrc, uint nElements )
            {
                djj( (void*)pDest, nElements * 4, (void*)pSrc, nElements * 4 );
            }
            /// <summary>
            /// Fills in the element count and lower bound and returns the same pointer, so the call
            /// can be used inline.
            /// </summary>
            internal static ATL.CComSafeArrayBound* SafeArrayBoundInit( ATL.CComSafeArrayBound* p, uint ulCount, int lLowerBound )
            {
                p->cElements = ulCount;
                p->lLbound = lLowerBound;
                return p;
            }
            /// <summary>
            /// Maps an HRESULT that falls inside a fixed window to its offset from the window
            /// start, and returns 0 for anything outside it. For example, hr = -2147220987 is 5
            /// above the lower bound and yields 5, and the highest value in the window yields
            /// 65023.
            /// </summary>
            internal static ushort WCodeFromHResult( int hr )
            {
                if( hr >= -2147220992 && hr <= -2147155969 )
                    return (ushort)(hr - -2147220992);
                return 0;
            }
            internal static ushort ComErrorWCode( _com_error* p )
            {
                return WCodeFromHResult( p->hr );
            }
            /// <summary>
            /// Passes abf, the fixed value 112 and the register flag to dip, and returns its result
            /// unchanged.
            /// </summary>
            internal static int RetrieveUpdateRegistry( int bRegister )
            {
                return dip( abf, 112, bRegister, 0 );
            }
            /// <summary>
            /// Delegates to bzg with the object and the table returned by ctk.
            /// </summary>
            internal static int RetrieveQueryInterface( CRetrieve* p, _GUID* iid, void** ppvObject )
            {
                return bzg( (void*)p, ctk(), iid, ppvObject );
            }
            /// <summary>
            /// The reference-count state used here and in RetrieveInternalRelease sits 4 bytes into
            /// the object.
            /// </summary>
            internal static void RetrieveInternalAddRef( CRetrieve* p )
            {
                bzf( (ATL.cd*)((byte*)p + 4) );
            }
            internal static void RetrieveInternalRelease( CRetrieve* p )
            {
                bze( (ATL.cd*)((byte*)p + 4) );
            }
            internal static ATL.ji* RetrieveDispatchConstruct( ATL.ji* p )
            {
                RetrieveInterfaceConstruct( (IRetrieve*)p );
                return p;
            }
            internal static IRetrieve* RetrieveInterfaceConstruct( IRetrieve* p )
            {
                byy( (IDispatch*)p );
                return p;
            }
            /// <summary>
            /// There is no extra construction work, so construction always succeeds.
            /// </summary>
            internal static int RetrieveFinalConstruct( CRetrieve* p )
            {
                return 0;/*S_OK*/
            }
            /// <summary>
            /// Sets the source slot (offset 8) and the destination slot (offset 12) to null so the
            /// sessions are no longer reachable through them. The handles themselves stay allocated
            /// until SessionRootFree.
            /// </summary>
            internal static void RetrieveFinalRelease( CRetrieve* p )
            {
                SessionRootSet( (jo*)((byte*)p + 8), null );
                SessionRootSet( (jo*)((byte*)p + 12), null );
            }
            /// <summary>
            /// Turns the two BSTR arguments into strings, builds a session from them, stores it in
            /// the source slot and logs in when the session supports authentication. Returns 0 on
            /// success or the HRESULT of the innermost exception.
            /// </summary>
            internal static int PutSourceSession( CRetrieve* p, char* path, char* configPath ) /* put_SourceSession */
            {
                ISession sourceSession = null;/* ISession* */
                ISessionAuthentication  pAuthen = null;/* ISessionAuthentication* */
                Exception e = null;

                try
                {
                    string sessionPath    = Marshal.PtrToStringBSTR( (IntPtr)(void*)path );
                    string sessionConfigPath = Marshal.PtrToStringBSTR( (IntPtr)(void*)configPath );

                    /* Create ISession Source object */
                    SessionRootSet( (jo*)((byte*)p + 8), SessionFactory.GetSession( sessionPath, sessionConfigPath, (LocaleLookupDelegate)null ) );
                    // The session is read back from the slot so that the login runs on the stored
                    // instance.
                    sourceSession = SessionRootGet( (jo*)((byte*)p + 8) );

                    // A session that does not implement ISessionAuthentication needs no login and
                    // is kept as created.
                    pAuthen = sourceSession as ISessionAuthentication;
                    if( null != pAuthen )
                    {
                        pAuthen.Login();
                    }
                }
                catch( Exception pe )
                {
                    e = pe;
                    // Unwraps to the innermost exception so that both the logged message and the
                    // returned HRESULT describe the root failure rather than a wrapper.
                    while( e.InnerException != null )
                    {
                        e = e.InnerException;
                    }
                    // A failed creation or login clears the slot, so Exists and CopyFile never see
                    // a session that did not finish logging in.
                    SessionRootSet( (jo*)((byte*)p + 8), null );
                    EventLogger.Singleton.LogError( "CRetrieve::put_SourceSession", e.Message );
                    return Marshal.GetHRForException( e );

                }
                return 0;/* S_OK */
            }
            /// <summary>
            /// Works like PutSourceSession but fills the destination slot at offset 12, which
            /// Exists and CopyFile use as the target.
            /// </summary>
            internal static int PutDestinationSession( CRetrieve* p, char* path, char* configPath ) /* put_DestinationSession */
            {
                ISession destinationSession = null;/* ISession* */
                ISessionAuthentication  pAuthen = null;/* ISessionAuthentication* */
                Exception e = null;

                try
                {
                    string sessionPath    = Marshal.PtrToStringBSTR( (IntPtr)(void*)path );
                    string sessionConfigPath = Marshal.PtrToStringBSTR( (IntPtr)(void*)configPath );

                    /* Create ISession Destination object */
                    SessionRootSet( (jo*)((byte*)p + 12), SessionFactory.GetSession( sessionPath, sessionConfigPath, (LocaleLookupDelegate)null ) );
                    destinationSession = SessionRootGet( (jo*)((byte*)p + 12) );

                    pAuthen = destinationSession as ISessionAuthentication;
                    if( null != pAuthen )
                    {
                        pAuthen.Login();
                    }
                }
                catch( Exception pe )
                {
                    e = pe;
                    while( e.InnerException != null )
                    {
                        e = e.InnerException;
                    }
                    // Clears the destination slot on any failure, including a failed login after
                    // the session was stored.
                    SessionRootSet( (jo*)((byte*)p + 12), null );
                    EventLogger.Singleton.LogError( "CRetrieve::put_DestinationSession", e.Message );
                    return Marshal.GetHRForException( e );

                }
                return 0;/* S_OK */
            }
            /// <summary>
            /// Adds up the file and byte counts recorded in backup metadata on the destination
            /// folder, skipping backups whose recorded volume matches the source. Errors are logged
            /// and swallowed, so the return value is 0 whenever both out-pointers are valid, and
            /// any totals gathered before the error are left in place.
            /// </summary>
            internal static int OtherBackups( CRetrieve* p, char* src, char* dst, char* configPath, long* pFiles, long* pBytes ) /* OtherBackups */
            {
                // Both out-pointers must be valid before anything is written. They are then zeroed
                // so that they act as accumulators.
                if( ( null == pFiles ) || ( null == pBytes ) )
                {
                    return -2147467261;/* E_POINTER */
                }

                *pFiles = 0;
                *pBytes = 0;

                ISession destinationSession = null;/*  ISession* */
                ISessionAuthentication pAuthen2 = null;/* ISessionAuthentication* */

                Exception e3 = null;
                Dictionary<string, object> dic = null;

                string vol = null;

                try
                {
                    string source = Marshal.PtrToStringBSTR( (IntPtr)(void*)src );
                    string folder = Marshal.PtrToStringBSTR( (IntPtr)(void*)dst );
                    string config = Marshal.PtrToStringBSTR( (IntPtr)(void*)configPath );

                    // Uses its own short-lived session rather than the destination slot, so this
                    // call leaves the object's stored sessions unchanged.
                    destinationSession = SessionFactory.GetSession( folder, config, (LocaleLookupDelegate)null );

                    pAuthen2 = destinationSession as ISessionAuthentication;
                    if( null != (object)pAuthen2 )
                    {
                        pAuthen2.Login();
                    }

                    // When the destination or its folder does not exist, nothing is scanned and
                    // both totals stay 0.
                    if( destinationSession != null && destinationSession.Folder != null && destinationSession.Folder.Exists )
                    {
                        // The first pass collects the names of subfolders that hold the metadata
                        // file, with trailing slashes trimmed. The second pass looks one level
                        // deeper inside each of those folders.
                        List<string> backupVolumes = new List<string>();
                        IFolder bes = destinationSession.Folder.Folder( "DALMEVIA SmartWare.swstor\\" );
                        IItems<IItem> its = bes.Items( FilterBy.fbFoldersOnly, "*" );

                        foreach( IItem it in its )
                        {
                            if( it is IFolder )
                            {
                                if( ((IFolder)it).File( ".com.wdc.metadata.xml" ).Exists )
                                {
                                    backupVolumes.Add( it.Name.TrimEnd( '\\', '/' ) );
                                }
                            }
                        }

                        foreach( string backupVolume in backupVolumes )
                        {
                            string backupVolume2 = string.Format( "DALMEVIA SmartWare.swstor\\{0}\\", backupVolume );
                            IFolder backupVolume3 = destinationSession.Folder.Folder( backupVolume2 );
                            its = backupVolume3.Items( FilterBy.fbFoldersOnly, "*" );
                            foreach( IItem it2 in its )
                            {
                                if( it2 is IFolder )
                                {
                                    IFolder backupFolder = (IFolder)it2;
                                    IFile backupXml = backupFolder.File( ".com.wdc.metadata.xml" );
                                    if( backupXml.Exists )
                                    {
                                        // The metadata file is copied into memory in full so that
                                        // the stream can be closed in the finally block before
                                        // parsing starts.
                                        MemoryStream ms = new MemoryStream();
                                        dotNetStream fs = new dotNetStream( ms );
                                        IStream s = null;
                                        try
                                        {
                                            s = backupXml.OpenRead();
                                            fs.Write( s, System.Threading.CancellationToken.None );
                                        }
                                        finally
                                        {
                                            if( s != null )
                                            {
                                                s.Dispose();
                                                s = null;
                                            }
                                        }

                                        // Rewinds the stream to the start, because the copy left
                                        // the position at the end and the reader would otherwise
                                        // see nothing.
                                        ms.Seek( 0, SeekOrigin.Begin );

                                        StreamReader sr = new StreamReader( ms );
                                        dic = SerializableDictionary.FromString( sr.ReadToEnd() );

                                        if( dic.ContainsKey( "volume" ) )
                                        {
                                            vol = Convert.ToString( dic["volume"] );

                                            // The volume comparison ignores case, so a backup
                                            // whose volume differs from the source only in letter
                                            // case is treated as the source's own backup and
                                            // skipped.
                                            if( 0 != string.Compare( source, vol, true ) )
                                            {
                                                // Prefers totalBytes and falls back to bytes, so a
                                                // file that has both keys is counted once. The value
                                                // is parsed as unsigned and then cast to long.
                                                if( dic.ContainsKey( "totalBytes" ) )
                                                {
                                                    *pBytes = *pBytes + (long)Convert.ToUInt64( dic["totalBytes"] );
                                                }
                                                else if( dic.ContainsKey( "bytes" ) )
                                                {
                                                    *pBytes = *pBytes + (long)Convert.ToUInt64( dic["bytes"] );
                                                }
                                                // Files follow the same rule as bytes: totalFiles
                                                // first, then files, and nothing is added when
                                                // neither key is present.
                                                if( dic.ContainsKey( "totalFiles" ) )
                                                {
                                                    *pFiles = *pFiles + (long)Convert.ToUInt64( dic["totalFiles"] );
                                                }
                                                else if( dic.ContainsKey( "files" ) )
                                                {
                                                    *pFiles = *pFiles + (long)Convert.ToUInt64( dic["files"] );
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch( Exception ex )
                {
                    e3 = ex;
                    while( e3.InnerException != null )
                    {
                        e3 = e3.InnerException;
                    }
                    EventLogger.Singleton.LogError( "CRetrieve::OtherBackups", e3.Message );
                }
                finally
                {
                    // Drops the local session reference on every path, whether the scan succeeded
                    // or failed.
                    destinationSession = null;
                }
                return 0;
            }
            internal static void DestroyRetrieveObject( ATL.jj* p )
            {
                DestroyRetrieveObjectBase( (ATL.jk*)p );
            }
            internal static void DestroyRetrieveObjectBase( ATL.jk* p )
            {
                djr( (ATL.jq*)p );
            }
            /// <summary>
            /// Sets *pVal to VARIANT_TRUE (-1) or VARIANT_FALSE (0) according to whether the named
            /// file exists in the destination session's folder. The path is resolved relative to
            /// that folder.
            /// </summary>
            internal static int Exists( CRetrieve* p, char* dstFile, short* pVal ) /* Exists */
            {
                IFile gxfDstFile = null;
                Exception e = null;
                if( null == pVal )
                {
                    return -2147467261;/* E_POINTER */
                }

                try
                {
                    string destinationFile = Marshal.PtrToStringBSTR( (IntPtr)(void*)dstFile );
                    // Reads the destination slot (offset 12), so PutDestinationSession must have
                    // succeeded first. Otherwise the call fails inside the try and its HRESULT is
                    // returned.
                    gxfDstFile = SessionRootTarget( (jo*)((byte*)p + 12) ).Folder.File( destinationFile );

                    *pVal = ( gxfDstFile.Exists ) ? (short)(-1/*VARIANT_TRUE*/) : (short)(0/*VARIANT_FALSE*/);
                }
                catch( Exception pe )
                {
                    e = pe;
                    while( e.InnerException != null )
                    {
                        e = e.InnerException;
                    }
                    EventLogger.Singleton.LogError( "CRetrieve::Exists", e.Message );
                    return Marshal.GetHRForException( e );

                }
                return 0;/* S_OK */
            }
            /// <summary>
            /// Copies a file from the source session to the destination session, overwriting the
            /// target. It then copies attributes, the three UTC timestamps and, when present, the
            /// access control. Returns 0 or a mapped error HRESULT.
            /// </summary>
            internal static int CopyFile( CRetrieve* p, char* srcFile, char* dstFile ) /* Copy */
            {
                IFile gxfSrcFile = null;                    /* File*        */
                IFile gxfDstFile = null;                    /* File*        */
                Exception e = null;
                try
                {
                    string sourceFile      = Marshal.PtrToStringBSTR( (IntPtr)(void*)srcFile );
                    string destinationFile = Marshal.PtrToStringBSTR( (IntPtr)(void*)dstFile );
                    gxfSrcFile = SessionRootTarget( (jo*)((byte*)p + 8) ).Folder.File( sourceFile );
                    gxfDstFile = SessionRootTarget( (jo*)((byte*)p + 12) ).Folder.File( destinationFile );
                    // The destination parent folder is created from the source parent before the
                    // copy, so a missing target directory does not make the copy fail.
                    gxfDstFile.Parent.Create( gxfSrcFile.Parent );
                    // The true flag allows an existing destination file to be overwritten.
                    gxfDstFile.Copy( gxfSrcFile, true );

                    // Metadata is copied only after the content has been copied, because writing
                    // the content would otherwise change the destination timestamps again.
                    gxfDstFile.Attributes = gxfSrcFile.Attributes;
                    DateTime dtv = gxfSrcFile.CreationTimeUTC;
                    gxfDstFile.CreationTimeUTC = dtv;
                    dtv = gxfSrcFile.LastWriteTimeUTC;
                    gxfDstFile.LastWriteTimeUTC = dtv;
                    dtv = gxfSrcFile.LastAccessTimeUTC;
                    gxfDstFile.LastAccessTimeUTC = dtv;

                    // Failures while copying the access control are ignored, so a file whose
                    // content and timestamps arrived still counts as copied.
                    try
                    {
                        if( null != gxfSrcFile.AccessControl )
                        {
                            gxfDstFile.AccessControl = gxfSrcFile.AccessControl;
                        }
                    }
                    catch( Exception ) { }
                }
                catch( Exception pe )
                {
                    e = pe;
                    while( e.InnerException != null )
                    {
                        e = e.InnerException;
                    }
                    EventLogger.Singleton.LogError( "CRetrieve::Copy", e.Message );

                    // HTTP failures get their own mapping, based on the status code of the
                    // innermost WebException.
                    WebException we = e as WebException;
                    if( null != we )
                    {
                        HttpWebResponse res = we.Response as HttpWebResponse;
                        if( null != res )
                        {
                            // An HTTP 507 (Insufficient Storage) becomes the disk-full Win32
                            // HRESULT. Any other status is ORed into a fixed base, so a 404 gives
                            // that base with 404 in its low bits.
                            uint hr2 = (uint)(int)res.StatusCode;
                            if( 507 == hr2 )
                            {
                                return HRESULT_FROM_WIN32( 39/*ERROR_HANDLE_DISK_FULL*/ );
                            }
                            else
                                return (int)hr2 | -2147221504;
                        }
                    }
                    // Errors that are not HTTP, and WebExceptions without an HTTP response, fall
                    // back to the HRESULT the runtime assigns to the innermost exception.
                    return Marshal.GetHRForException( e );
                }
                return 0;/* S_OK */
            }
            internal static void DestroyObject( ATL.jl* p )
            {
                DestroyObjectBase( (ATL.jm*)p );
            }
            internal static void DestroyObjectBase( ATL.jm* p )
            {
                dju( (ATL.jr*)p );
            }
            internal static char* NullString()
            {
                return null;
            }
            /// <summary>
            /// Reports exactly one type information object. A null output pointer gives E_POINTER
            /// and nothing is written.
            /// </summary>
            internal static int GetTypeInfoCount( ATL.ji* p, uint* pctinfo )
            {
                if( null == pctinfo )
                    return -2147467261 /*E_POINTER*/;

                *pctinfo = 1;
                return (int)0x00000000;/*S_OK*/
            }
            /// <summary>
            /// Allocates an empty normal GCHandle and stores its integer value in the first four
            /// bytes at p. Every later Set, Get and Free call reopens the handle from that value.
            /// </summary>
            [SecuritySafeCritical()]
            [DebuggerStepThrough()]
            internal static jo* SessionRootInit( jo* p )
            {
                *(int*)p = ((IntPtr)GCHandle.Alloc( null )).ToInt32();
                return p;
            }
            [DebuggerStepThrough()]
            [SecurityCritical()]
            internal static void SessionRootFree( jo* p )
            {
                // Frees the handle and zeroes the stored value, so the slot no longer refers to a
                // live handle.
                GCHandle handle = (GCHandle)(new IntPtr( *(int*)p ));
                handle.Free();
                *(int*)p = 0;
            }
            [SecurityCritical()]
            [DebuggerStepThrough()]
            internal static jo* SessionRootSet( jo* p, ISession session )
            {
                // Swaps in a new target without reallocating the handle. Passing null releases the
                // previous session for collection.
                GCHandle handle = (GCHandle)(new IntPtr( *(int*)p ));
                handle.Target = session;
                return p;
            }
            [SecuritySafeCritical()]
            internal static ISession SessionRootGet( jo* p )
            {
                // Returns the stored session, or null if the slot was cleared or never set.
                GCHandle handle = (GCHandle)(new IntPtr( *(int*)p ));
                return (ISession)handle.Target;
            }
            [SecuritySafeCritical()]
            internal static ISession SessionRootTarget( jo* p )
            {
                GCHandle handle = (GCHandle)(new IntPtr( *(int*)p ));
                return (ISession)handle.Target;
            }
            /// <summary>
            /// Chooses cuq when pv is null and cur otherwise, passing riid and ppv through
            /// unchanged.
            /// </summary>
            internal static int QueryInterfaceHelper( void* pv, _GUID* riid, void** ppv )
            {
                int hr = ( null == pv ) ? cuq( null, riid, ppv ) : cur( pv, riid, ppv );
                return hr;
            }
            /// <summary>
            /// Follows the same handle-slot pattern as SessionRootSet, but the target is a string.
            /// </summary>
            [SecurityCritical()]
            [DebuggerStepThrough()]
            internal static ge* StringRootSet( ge* p, string t )
            {
                GCHandle handle = (GCHandle)(new IntPtr( *(int*)p ));
                handle.Target = t;
                return p;
            }
            /// <summary>
            /// Follows the same handle-slot pattern, but the target is an item collection.
            /// </summary>
            [SecurityCritical()]
            [DebuggerStepThrough()]
            internal static hu* ItemsRootSet( hu* p, IItems<IItem> t )
            {
                GCHandle handle = (GCHandle)(new IntPtr( *(int*)p ));
                handle.Target = t;
                return p;
            }
            internal static uint RetrieveObjectAddRef( ATL.ju* p )
            {
                return bzf( (ATL.cd*)((byte*)p + 4) );
            }
            
            internal static int RetrieveObjectQueryInterface( ATL.ju* p, _GUID* iid, void** ppvObject )
            {
                return RetrieveQueryInterface( (CRetrieve*)p, iid, ppvObject );
            }
            /// <summary>
            /// Runs bxu on the part at offset 12 first. The part at offset 4 is handled only when
            /// that call returns a success HRESULT (hr &gt;= 0), and the first failure is returned.
            /// </summary>
            internal static int AggregateFinalConstruct( ATL.jv* p )
            {
                int hr = bxu( (ATL.cd*)((byte*)p + 8 + 4) );
                if( hr >= 0 )
                {
                    hr = bxu( (ATL.cd*)((byte*)p + 4) );
                }
                return hr;/* HRESULT */
            }
            /// <summary>
            /// Runs the base step at offset 4 before RetrieveFinalConstruct on the retrieve part at
            /// offset 8.
            /// </summary>
            internal static int ObjectFinalConstruct( ATL.jv* p )
            {
                byi( (ATL.CComObjectRootBase*)((byte*)p + 4) );
                return RetrieveFinalConstruct( (CRetrieve*)((byte*)p + 8) );
            }
            internal static uint ObjectAddRef( ATL.jv* p )
            {
                return bzf( (ATL.cd*)((byte*)p + 4) );
            }
            internal static uint ContainedAddRef( ATL.jw* p )
            {
                return bxs( (ATL.CComObjectRootBase*)((byte*)p + 4) );
            }
            internal static uint ContainedRelease( ATL.jw* p )
            {
                return bxr( (ATL.CComObjectRootBase*)((byte*)p + 4) );
            }
            internal static int ContainedQueryInterface( ATL.jw* p, _GUID* iid, void** ppvObject )
            {
                return bxq( (ATL.CComObjectRootBase*)((byte*)p + 4), iid, ppvObject );
            }
            internal static void ContainedDestruct( ATL.jw* p )
            {
                cvi( (CRetrieve*)p );
            }
            /// <summary>
            /// Runs the base step at offset 4 and then clears both session slots of the retrieve
            /// part at offset 8.
            /// </summary>
            internal static void ObjectFinalRelease( ATL.jv* p )
            {
                bya( (ATL.CComObjectRootBase*)((byte*)p + 4) );
                RetrieveFinalRelease( (CRetrieve*)((byte*)p + 8) );
            }
            /// <summary>
            /// Any negative HRESULT is handed to _com_issue_error, and zero or positive values are
            /// ignored.
            /// </summary>
            internal static void ComCheckError( int hr )
            {
                if( hr < 0 )
                {
                    _com_issue_error( hr );
                }
            }
            [SpecialName()]
            internal static _bstr_t* BstrAssign( _bstr_t* p, _bstr_t* s )
            {
                *p = *s;
                // The struct copy makes p share s's data block, so the shared reference count is
                // raised to cover the extra holder. A null data pointer is skipped.
                BstrAddRef( p );
                return p;
            }
            internal static void BstrAddRef( _bstr_t* p )
            {
                if( p->m_pData != null )
                {
                    BstrDataAddRef( p->m_pData );
                }
            }
            /// <summary>
            /// The increment is interlocked so that holders on several threads do not lose updates.
            /// The count is read again afterwards for the return value.
            /// </summary>
            internal static uint BstrDataAddRef( _bstr_t.Data_t* p )
            {
                InterlockedIncrement( &p->m_RefCount );
                return (uint)p->m_RefCount;
            }
            /// <summary>
            /// Initializes the destination before copying because VariantCopy clears its
            /// destination first, and clearing uninitialized memory would be invalid. A failed copy
            /// is raised through ComCheckError.
            /// </summary>
            [SpecialName()]
            internal static _variant_t* VariantCopyConstruct( _variant_t* p, _variant_t* varSrc )
            {
                VariantInit( (tagVARIANT*)p );
                ComCheckError( VariantCopy( (tagVARIANT*)p, (tagVARIANT*)varSrc ) );
                return p;
            }
            internal static void InitLibId()
            {
                abd = LIBID_WDBackupServiceLib;
            }
            /// <summary>
            /// Same call shape as RetrieveUpdateRegistry, but with the value 102.
            /// </summary>
            internal static int ModuleUpdateRegistry( int bRegister )
            {
                return dip( abf, 102, bRegister, 0 );
            }
            internal static int ManagerQueryInterface( CWDBackupManager* p, _GUID* iid, void** ppvObject )
            {
                return bzg( (void*)p, cxj(), iid, ppvObject );
            }
            /// <summary>
            /// For the manager, the reference-count state sits 20 bytes into the object instead of
            /// 4.
            /// </summary>
            internal static void ManagerInternalAddRef( CWDBackupManager* p )
            {
                bzf( (ATL.cd*)((byte*)p + 20) );
            }
            internal static void ManagerInternalRelease( CWDBackupManager* p )
            {
                bze( (ATL.cd*)((byte*)p + 20) );
            }
            /// <summary>
            /// Forwards an unhandled exception event to ServiceHelper.
            /// </summary>
            internal static void ExceptionHandler( object __unnamed000, UnhandledExceptionEventArgs args )
            {
                ServiceHelper.HandleException( args );
            }
            internal static void DestroyService( ATL.vi* event_ )
            {
                dkh( (ATL.vj*)event_ );
            }
            /// <summary>
            /// Worker thread body: logs start, calls dcf, then runs the manager's Main with the
            /// exit event until Main returns. Exceptions are logged in full and the thread always
            /// returns 0.
            /// </summary>
            internal static uint ServiceLoopThreadProc( void* pvParam )
            {
                CWDBackupService* pCWDBackupService = (CWDBackupService*)pvParam;
                Exception x = null;
                try
                {
                    EventLogger.Singleton.LogInformation( "CWDBackupService::ServiceLoopThreadProc", "Starting" );

                    dcf();

                    // Main receives the same exit event that OnStop sets, and setting it is how a
                    // stop request reaches this loop.
                    cyq( &pCWDBackupService->m_cManager ).Main( cyl( &pCWDBackupService->m_pExitEvent ) );
                }
                catch( Exception e )
                {
                    x = e;
                    EventLogger.Singleton.LogError( "CWDBackupService::ServiceLoopThreadProc", x.ToString() );
                }
                finally
                {
                    EventLogger.Singleton.LogInformation( "CWDBackupService::ServiceLoopThreadProc", "Exiting" );
                }
                return 0;
            }
            internal static int InitializeSecurity( CWDBackupService* p )
            {
                return ServiceHelper.InitializeSecurity();
            }
            /// <summary>
            /// Native callback entry. The context pointer is not used to find the service; abf cast
            /// to CWDBackupService* is passed instead.
            /// </summary>
            internal static uint HandlerExCallback( uint dwOpcode, uint eventType, void* eventData, void* context )
            {
                return HandlerEx( (CWDBackupService*)abf, dwOpcode, eventType, eventData, context );
            }
            /// <summary>
            /// Handles service control codes and returns 0 for handled codes, including when a
            /// handler throws (the exception is logged). Unrecognized codes fall out of the switch
            /// and return 120.
            /// </summary>
            internal static uint HandlerEx( CWDBackupService* p, uint dwOpcode, uint eventType, void* eventData, void* context )
            {
                Exception e = null;
                try
                {
                    // Codes 1 and 5 both run the full OnStop sequence, codes 2 and 3 go to dkb and
                    // dkc, and code 13 is acknowledged without doing anything.
                    switch( dwOpcode )
                    {       /* Handle the requested control code */
                        case 1:
                        case 5:
                            EventLogger.Singleton.LogInformation( DebugTraceSwitches.appSwitchLogMiscellaneous, "CWDBackupService::HandlerEx", "SERVICE_CONTROL_STOP | SERVICE_CONTROL_SHUTDOWN" );

                            OnStop( p );
                            return 0;// S_OK
                        case 2:
                            dkb( (ATL.vi*)p );
                            return 0;// S_OK
                        case 3:
                            dkc( (ATL.vi*)p );
                            return 0;// S_OK
                        case 13:
                            return 0;/* S_OK */
                    }
                }
                catch( Exception ee )
                {
                    e = ee;
                    EventLogger.Singleton.LogError( "CWDBackupService::HandlerEx", e.ToString() );
                    return 0;
                }
                return 120;   /*ERROR_CALL_NOT_IMPLEMENTED     120 (0x78)*/
            }
            /// <summary>
            /// Both arguments are read as null-terminated wide strings and passed to the manager. A
            /// thrown exception is logged and turned into its HRESULT.
            /// </summary>
            internal static int BackupDestinationNow( CWDBackupService* p, char* szSource, char* szDestination )
            {
                Exception e = null;
                try
                {
                    cyq( &p->m_cManager ).OnBackupNow( new string( szSource ), new string( szDestination ) );
                }
                catch( Exception x )
                {
                    e = x;
                    EventLogger.Singleton.LogError( "CWDBackupService::BackupDestinationNow", e.Message );
                    return Marshal.GetHRForException( e );
                }
                return 0;/* S_OK */
            }
            /// <summary>
            /// Writes 1 when the scheduler reports an active backup for the destination and 0
            /// otherwise.
            /// </summary>
            internal static int GetBackupStatus( CWDBackupService* p, char* szDestination, short* vbActive )
            {
                Exception e = null;
                try
                {
                    *vbActive = (short)(cyv( &p->m_cScheduler ).GetBackupStatus( new string( szDestination ) ) ? 1 : 0);
                }
                catch( Exception x )
                {
                    e = x;
                    EventLogger.Singleton.LogError( "CWDBackupService::GetBackupStatus", e.Message );
                    return Marshal.GetHRForException( e );
                }
                return 0;/* S_OK */
            }
            /// <summary>
            /// Stop sequence: set the exit event, report stop pending, wait for the worker thread,
            /// then post WM_QUIT to the main thread's message loop. The order matters, because the
            /// worker's Main exits only after the event is set.
            /// </summary>
            internal static void OnStop( CWDBackupService* p )
            {
                uint dwTimeOutIntervalMS = 1000;

                // The event is set only when it exists, which guards against a stop arriving
                // before the event was created.
                if( cyl( &p->m_pExitEvent ) != null )
                {
                    cym( &p->m_pExitEvent ).Set();
                }

                /* Start the thread pump down */
                p->m_dwNumIterations = 0;
                // The iteration count is reset so that the termination threshold applies to this
                // stop request alone.
                p->m_dwTimeOutInterval = 1000;
                dkg( (ATL.vi*)p, 3/*SERVICE_STOP_PENDING*/ );

                /* Wait for the service thread to complete */
                if( p->m_hServiceThread != 0 )
                {
                    uint dwWaitStatus;
                    bool bWaitCompleted = true;

                    // The loop ends only when the wait returns 0, meaning the thread handle was
                    // signaled.
                    while( bWaitCompleted )
                    {
                        dwWaitStatus = WaitForSingleObject( p->m_hServiceThread, dwTimeOutIntervalMS );
                        switch( dwWaitStatus )
                        {
                            case 0:
                                bWaitCompleted = false;
                                break;
                            // Each one-second timeout bumps the counter and reports stop pending
                            // again, so the service controller keeps seeing progress while
                            // shutdown runs.
                            case 258:/* WAIT_TIMEOUT */
                                p->m_dwNumIterations++;
                                dkg( (ATL.vi*)p, 3/*SERVICE_STOP_PENDING*/ );
                                break;
                        }

                        // After more than 900 one-second timeouts, roughly 15 minutes, the worker
                        // thread is terminated forcibly and the event is logged.
                        if( (uint)p->m_dwNumIterations > 900 )
                        {
                            TerminateThread( p->m_hServiceThread, 0 );
                            EventLogger.Singleton.LogError( "CWDBackupService::OnStop", "TerminateThread(m_hServiceThread, 0)" );
                        }
                    }
                    // The thread handle is closed only after the wait loop has left.
                    CloseHandle( p->m_hServiceThread );
                }

                // Runs after the worker thread has been handled, so the main message loop quits
                // last.
                PostThreadMessageW( (uint)p->m_nServiceMainThreadId, 18/*WM_QUIT*/, 0, 0 );/* Kill the service's message loop */
                /* Finished shutting down */
                EventLogger.Singleton.LogInformation( "CWDBackupService::OnStop", "Stopped" );
            }
    }
}
