/*
 * Looks up a bucket's region and opens an S3 client for a given region endpoint.
 */
using Amazon.S3;
using Amazon.S3.Model;

namespace CloudMounter.Cloud.S3
{
    interface IBucketResolver
    {
        S3Region GetBucketLocation(string bucket);
        AmazonS3Client Connect(Amazon.RegionEndpoint endpoint);
    }
}
