/*
 * Defines the XML shape of a share list with no XML namespace: a share_names root holding share
 * elements, each carrying share_name then usb_handle; NetworkSharesViaREST deserializes replies
 * into it.
 */
using Microsoft.Win32;
using System.Net.Cache;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WDNet
{
    [KnownType(typeof(share_names_share[]))]
    [CollectionDataContract(Name = "share_names", Namespace = "",ItemName="share")]
    public class share_names : System.Collections.Generic.List<share_names_share>
    {
    }

    [KnownType(typeof(share_names_share))]
    [DataContract(Name = "share", Namespace = "")]
    public class share_names_share
    {
        [DataMember(Name="share_name",Order=1)]
        public string share_name;
        [DataMember(Name="usb_handle",Order=2)]
        public string usb_handle;
    }
}
