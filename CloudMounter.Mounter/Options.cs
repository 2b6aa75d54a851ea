using System.Runtime.Serialization;
using CloudMounter.Cloud;

namespace CloudMounter.Mounter
{
    /// <summary>
    /// One drive of the list in drives.json: the cloud's options and how to mount them.
    /// </summary>
    [DataContract]
    public sealed class Options
    {
        [DataMember(Name = "cloud")]
        public BasicOptions CloudOptions { get; set; }

        [DataMember(Name = "label")]
        public string? Label { get; set; }

        [DataMember(Name = "letter")]
        public string? Letter { get; set; }

        [DataMember(Name = "mount")]
        public bool ShouldMount { get; set; }

        public Options(BasicOptions cloudOptions)
        {
            CloudOptions = cloudOptions;
            Label = cloudOptions.User;
        }
    }
}
