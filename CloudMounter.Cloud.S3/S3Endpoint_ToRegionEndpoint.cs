/*
 * Translates an S3Region value into the SDK's RegionEndpoint through a fixed lookup table, and
 * yields null rather than failing for any region the table has no entry for.
 */
using System.Collections.Generic;
using Amazon;
using Amazon.S3;

namespace CloudMounter.Cloud.S3
{
    static class S3Endpoint_ToRegionEndpoint
    {
        /// <summary>
        /// Both EUW1 and EUWest1 map to RegionEndpoint.EUWest1, so either form of that region
        /// returned by a bucket location lookup resolves to the same endpoint.
        /// </summary>
        static readonly IDictionary<S3Region, RegionEndpoint> mapping = new Dictionary<S3Region, RegionEndpoint>
        {
            { S3Region.AFSouth1, RegionEndpoint.AFSouth1 },
            { S3Region.APEast1, RegionEndpoint.APEast1 },
            { S3Region.APNortheast1, RegionEndpoint.APNortheast1 },
            { S3Region.APNortheast2, RegionEndpoint.APNortheast2 },
            { S3Region.APNortheast3, RegionEndpoint.APNortheast3 },
            { S3Region.APSouth1, RegionEndpoint.APSouth1 },
            { S3Region.APSouth2, RegionEndpoint.APSouth2 },
            { S3Region.APSoutheast1, RegionEndpoint.APSoutheast1 },
            { S3Region.APSoutheast2, RegionEndpoint.APSoutheast2 },
            { S3Region.APSoutheast3, RegionEndpoint.APSoutheast3 },
            { S3Region.APSoutheast4, RegionEndpoint.APSoutheast4 },
            { S3Region.CACentral1, RegionEndpoint.CACentral1 },
            { S3Region.CAWest1, RegionEndpoint.CAWest1 },
            { S3Region.EUCentral1, RegionEndpoint.EUCentral1 },
            { S3Region.EUCentral2, RegionEndpoint.EUCentral2 },
            { S3Region.EUNorth1, RegionEndpoint.EUNorth1 },
            { S3Region.EUSouth1, RegionEndpoint.EUSouth1 },
            { S3Region.EUSouth2, RegionEndpoint.EUSouth2 },
            { S3Region.EUW1, RegionEndpoint.EUWest1 },
            { S3Region.EUWest1, RegionEndpoint.EUWest1 },
            { S3Region.EUWest2, RegionEndpoint.EUWest2 },
            { S3Region.EUWest3, RegionEndpoint.EUWest3 },
            { S3Region.ILCentral1, RegionEndpoint.ILCentral1 },
            { S3Region.MECentral1, RegionEndpoint.MECentral1 },
            { S3Region.MESouth1, RegionEndpoint.MESouth1 },
            { S3Region.SAEast1, RegionEndpoint.SAEast1 },
            { S3Region.USEast1, RegionEndpoint.USEast1 },
            { S3Region.USEast2, RegionEndpoint.USEast2 },
            { S3Region.USWest1, RegionEndpoint.USWest1 },
            { S3Region.USWest2, RegionEndpoint.USWest2 },
            { S3Region.CNNorth1, RegionEndpoint.CNNorth1 },
            { S3Region.CNNorthWest1, RegionEndpoint.CNNorthWest1 },
            { S3Region.USGovCloudEast1, RegionEndpoint.USGovCloudEast1 },
            { S3Region.USGovCloudWest1, RegionEndpoint.USGovCloudWest1 },
            { S3Region.USIsoEast1, RegionEndpoint.USIsoEast1 },
            { S3Region.USIsoWest1, RegionEndpoint.USIsoWest1 },
            { S3Region.USIsobEast1, RegionEndpoint.USIsobEast1 },
        };

        /// <summary>
        /// Called on the location returned for a bucket in Options.MakeClient, which assigns the
        /// result to the client config's RegionEndpoint as it is, including a null result.
        /// </summary>
        internal static RegionEndpoint ToRegionEndpoint(this S3Region region)
        {
            // Reads take a lock on the table itself; the shown code fills the table only in its
            // initializer and never changes it afterwards.
            lock (mapping)
            {
                // TryGetValue keeps an unmapped region from throwing KeyNotFoundException, so a
                // region outside the table gives null instead of an exception.
                return mapping.TryGetValue(region, out RegionEndpoint value) ? value : null;
            }
        }
    }
}
