/*
 * Holds the version, file size, SHA-256 hash and date of a newer release, read by data-contract
 * serialization from lowercase member names.
 */
using System;
using System.Runtime.Serialization;

namespace GalleRex
{
    /// <summary>
    /// 새 버전 정보의 형식.
    /// </summary>
    [DataContract]
    sealed class LatestInfo
    {
        [DataMember(Name = "version")] public string Version { get; set; }
        [DataMember(Name = "size")] public long Size { get; set; }
        [DataMember(Name = "sha256")] public string Sha256 { get; set; }
        [DataMember(Name = "date")] public string Date { get; set; }
    }
}
