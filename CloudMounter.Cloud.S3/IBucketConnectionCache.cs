/*
 * Supplies an S3 client for a given bucket name and is itself disposable.
 */
using System;
using Amazon.S3;
using Amazon.S3.Model;

namespace CloudMounter.Cloud.S3
{
    interface IBucketConnectionCache: IDisposable
    {
        AmazonS3Client GetBucketConnection(string bucket);
    }
}
