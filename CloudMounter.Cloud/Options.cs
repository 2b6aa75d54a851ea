using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace CloudMounter.Cloud;

/// <summary>
/// Settings of one cloud drive, stored in drives.json by DataContractJsonSerializer.
/// </summary>
[DataContract]
public abstract class BasicOptions
{
    [DataMember(Name = "id")]
    public string Id { get; set; }

    [DataMember(Name = "userName")]
    public string User { get; set; }

    [DataMember(Name = "account")]
    public string Account { get; set; }

    public DriveInfo DriveSpace { get; set; }

    /// <summary>
    /// The model clears the password of such options before it stores them.
    /// </summary>
    [DataMember(Name = "dontSavePassword")]
    public bool DontSavePassword { get; set; }

    /// <summary>
    /// Kind and id together tell one connection from all others.
    /// </summary>
    public string ConnectionId => $"{GetCloud().Kind}.{Id}";

    public virtual string CredentialUser { get => User; set => User = value; }
    public virtual string CredentialPassword { get => null; set { } }

    public virtual bool IsConfigured => !string.IsNullOrEmpty(Id);

    public abstract List<Tuple<string, string>> ShareMenuItems(bool isFolder);

    public abstract bool IsExpiredWritable { get; }

    public abstract ICloud GetCloud();

    public abstract Task<ICloudConnection> ConnectAsync(bool refresh = false);

    protected virtual IEnumerable<bool> TempFilesMatchRules(string name) => [];
}

/// <summary>
/// Options of a cloud that signs in before it connects.
/// </summary>
[DataContract]
public abstract class CloudOptions : BasicOptions
{
    public override bool IsConfigured => true;

    public override Task<ICloudConnection> ConnectAsync(bool refresh = false) => ConnectToCloudAsync(!refresh);

    protected abstract Task<ICloudConnection> ConnectToCloudAsync(bool silent = false);
}
