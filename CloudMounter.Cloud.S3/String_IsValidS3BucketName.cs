/*
 * A bucket name counts as valid unless it is blank, whitespace or a lone slash.
 */
namespace CloudMounter.Cloud.S3
{
	public static class String_IsValidS3BucketName
	{
		public static bool IsValidS3BucketName(this string @this) => !string.IsNullOrWhiteSpace(@this) && @this != "/";
	}
}
