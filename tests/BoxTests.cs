using Box.Sdk.Gen;
using CloudMounter.Cloud.Box;
using Xunit;

namespace CloudMounter.Tests;

public class BoxTests
{
    [Fact]
    public void Box_errors_are_sorted_by_their_message()
    {
        var expired = BoxException.TryGetException(new BoxApiException("""{"error":"invalid_grant","message":"Refresh token has expired"}"""));
        Assert.Equal((BoxStatusCode.RefreshExpired, "Refresh token has expired"), (expired.ErrorCode, expired.Message));
        var other = BoxException.TryGetException(new BoxApiException("not json"));
        Assert.Equal((BoxStatusCode.Unknown, "not json"), (other.ErrorCode, other.Message));
    }
}
