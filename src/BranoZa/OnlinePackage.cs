/*
 * Data contracts for reading an online package catalog: the response wraps a list of packages, and
 * each package field binds to the serialized member name given in its DataMember attribute.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BranoZa
{
    [DataContract]
    internal sealed class OnlineCatalogResponse
    {
        /// <summary>
        /// Stays null when the key is absent, because the data contract serializer does not run
        /// constructors or field initializers.
        /// </summary>
        [DataMember(Name = "packages")] public List<OnlinePackage> Packages;
    }

    [DataContract]
    internal sealed class OnlinePackage
    {
        [DataMember(Name = "id")] public string Id;
        [DataMember(Name = "releaseId")] public string ReleaseId;
        [DataMember(Name = "name")] public string Name;
        [DataMember(Name = "type")] public string Type;
        /// <summary>
        /// Unlike the other identifiers, the target id is numeric.
        /// </summary>
        [DataMember(Name = "targetId")] public int TargetId;
        [DataMember(Name = "targetName")] public string TargetName;
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "channel")] public string Channel;
        [DataMember(Name = "author")] public string Author;
        [DataMember(Name = "dffUrl")] public string DffUrl;
        [DataMember(Name = "txdUrl")] public string TxdUrl;
        [DataMember(Name = "dffSha256")] public string DffSha256;
        [DataMember(Name = "txdSha256")] public string TxdSha256;
        /// <summary>
        /// Both sizes are long, so values above the int range still bind.
        /// </summary>
        [DataMember(Name = "dffSize")] public long DffSize;
        [DataMember(Name = "txdSize")] public long TxdSize;
    }
}
