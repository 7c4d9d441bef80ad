// Stand-in for the MSHTML primary interop assembly (Windows' HTML engine, behind the WPF
// WebBrowser), which no package serves: the five COM interfaces the purchase page (Buy) uses,
// with the engine's interface ids. The engine exists only on Windows.
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.CustomMarshalers;

namespace mshtml
{
    /// <summary>
    /// Told by the engine when a document it was registered with changes.
    /// </summary>
    [ComImport, Guid("3050F64A-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IHTMLChangeSink
    {
        void Notify();
    }

    /// <summary>
    /// A document's markup: change sinks register here. The first two slots (OwningDoc from
    /// IMarkupContainer, CreateChangeLog) are kept for the vtable order.
    /// </summary>
    [ComImport, Guid("3050F648-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMarkupContainer2
    {
        void OwningDoc([MarshalAs(UnmanagedType.IUnknown)] out object ppDoc);

        void CreateChangeLog(IHTMLChangeSink pChangeSink, [MarshalAs(UnmanagedType.IUnknown)] out object ppChangeLog, int fForward, int fBackward);

        void RegisterForDirtyRange(IHTMLChangeSink pChangeSink, out uint pdwCookie);

        void UnRegisterForDirtyRange(uint dwCookie);
    }

    /// <summary>
    /// An element of the page.
    /// </summary>
    [ComImport, Guid("3050F1FF-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLElement
    {
        [DispId(-2147417610)]
        object getAttribute(string strAttributeName, int lFlags);

        [DispId(-2147417085)]
        string innerText { get; }
    }

    /// <summary>
    /// The elements a query returns; enumerating gives each IHTMLElement.
    /// </summary>
    [ComImport, Guid("3050F21F-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLElementCollection : IEnumerable
    {
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(EnumeratorToEnumVariantMarshaler))]
        new IEnumerator GetEnumerator();
    }

    /// <summary>
    /// The page the WebBrowser shows (its Document).
    /// </summary>
    [ComImport, Guid("3050F55F-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface HTMLDocument
    {
        [DispId(1025)]
        string url { get; }

        [DispId(1087)]
        IHTMLElementCollection getElementsByTagName(string v);
    }
}
