namespace CloudMounter.Cloud.Box
{
    /// <summary>
    /// What a Box error means to the drive: an expired refresh token asks for a new sign-in.
    /// </summary>
    public enum BoxStatusCode
    {
        Unknown,
        RefreshExpired,
    }
}
