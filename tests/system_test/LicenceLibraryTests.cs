/*
 * Calls each LicenseManager method with made-up keys and requires every call to fail. The four
 * calls that pass a key and an instance get "license_key not found.", while validating with an
 * empty instance is refused as not activated and returns an empty product id.
 */
using SqueezeLicense;
using Xunit;

namespace system_test
{
    [Collection("services")]
    public class LicenceLibraryTests
    {
        [Fact]
        public async Task EveryLicenceCallIsRefusedByTheStandIn()
        {
            LicenseManager licence = new LicenseManager();

            var activated = await licence.ActivateLicenseAsync("some-key", "this-machine");
            var (deactivated, deactivateError) = await licence.DeactivateLicenseAsync("some-key", "some-instance");
            var (valid, _, validateError) = await licence.ValidateActivatedLicenseAsync("some-key", "some-instance");
            var (validWithout, _, validateWithoutError) = await licence.ValidateLicenseWithoutActivationLimitAsync("some-key");
            var (notActivated, productId, notActivatedError) = await licence.ValidateActivatedLicenseAsync("some-key", "");

            // One assertion covers all five success flags, so any one being true fails the test.
            Assert.False(activated.success || deactivated || valid || validWithout || notActivated);
            Assert.Null(activated.instance_id);
            Assert.All(new[] { activated.error, deactivateError, validateError, validateWithoutError }, e => Assert.Equal("license_key not found.", e));
            Assert.Equal("The license has not been activated", notActivatedError);
            Assert.Equal("", productId);
        }
    }
}
