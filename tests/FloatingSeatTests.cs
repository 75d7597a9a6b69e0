/*
 * Checks the floating seat store and the identity strings that key its sessions. The first test
 * takes a pool of two seats through granting, refusal, renewal, release, expiry and a full
 * release. The second test checks that identities are stable and do not contain the hardware id.
 */
using System;
using System.Linq;
using Xunit;

namespace LicenseServer.Tests
{
    public class FloatingSeatTests
    {
        [Fact]
        public void SeatsAreGrantedUpToTheMaximumRenewedAndReleased()
        {
            using (var site = new TestSite())
            {
                // a and b share hardware HW-1 but differ in the first argument, so they are
                // separate instances that take both seats; c on HW-2 is the third caller and is
                // refused.
                string a = FloatingLicenseUserIdentity.BuildCurrent(1, "HW-1", true, false);
                string b = FloatingLicenseUserIdentity.BuildCurrent(2, "HW-1", true, false);
                string c = FloatingLicenseUserIdentity.BuildCurrent(3, "HW-2", true, false);

                Assert.True(FloatingLicenseSessionStore.Acquire("pool", a, "HW-1", "127.0.0.1", 60, 2).Granted);
                Assert.True(FloatingLicenseSessionStore.Acquire("pool", b, "HW-1", "127.0.0.1", 60, 2).Granted);
                FloatingLicenseAcquireResult refused = FloatingLicenseSessionStore.Acquire("pool", c, "HW-2", "127.0.0.1", 60, 2);
                Assert.False(refused.Granted);
                Assert.True(refused.LimitReached);
                // Acquiring again for a, which already holds a seat, is granted although the pool
                // is full, so a repeated acquire does not take a second seat.
                Assert.True(FloatingLicenseSessionStore.Acquire("pool", a, "HW-1", "127.0.0.1", 60, 2).Granted);

                Assert.True(FloatingLicenseSessionStore.Renew("pool", a));
                Assert.False(FloatingLicenseSessionStore.Renew("pool", c));
                Assert.True(FloatingLicenseSessionStore.Release("pool", b));
                Assert.True(FloatingLicenseSessionStore.Acquire("pool", c, "HW-2", "127.0.0.1", 60, 2).Granted);
                Assert.Equal(new[] { a, c }.OrderBy(x => x), FloatingLicenseSessionStore.GetSnapshot("pool", 60, true).Sessions.Select(s => s.UniqueInstanceID).OrderBy(x => x));

                // After a 1.1 s sleep only a is renewed, and the snapshot uses a 1 s timeout. This
                // makes c, last touched more than a second earlier, the one expired session while
                // a remains.
                System.Threading.Thread.Sleep(1100);
                Assert.True(FloatingLicenseSessionStore.Renew("pool", a));
                FloatingLicenseSessionSnapshot snapshot = FloatingLicenseSessionStore.GetSnapshot("pool", 1, true);
                Assert.Equal(1, snapshot.RemovedExpiredCount);
                Assert.Equal(a, snapshot.Sessions.Single().UniqueInstanceID);
                // ReleaseAll returns 1 because the previous snapshot already dropped c. A pool
                // name that was never used reports that no database exists.
                Assert.Equal(1, FloatingLicenseSessionStore.ReleaseAll("pool"));
                Assert.Empty(FloatingLicenseSessionStore.GetSnapshot("pool", 60, false).Sessions);
                Assert.False(FloatingLicenseSessionStore.GetSnapshot("unused", 60, false).DatabaseExists);
            }
        }

        [Fact]
        public void IdentitiesAreStableAndHideTheHardwareId()
        {
            // With the flags false and true, the first argument makes no difference (42 and 7 give
            // the same string), and the hardware id changes the result without appearing in it.
            // With true and false, the first argument does change the result.
            string id = FloatingLicenseUserIdentity.BuildCurrent(42, "HW-SECRET", false, true);
            Assert.Equal(id, FloatingLicenseUserIdentity.BuildCurrent(7, "HW-SECRET", false, true));
            Assert.NotEqual(id, FloatingLicenseUserIdentity.BuildCurrent(42, "HW-OTHER", false, true));
            Assert.NotEqual(FloatingLicenseUserIdentity.BuildCurrent(1, "HW", true, false), FloatingLicenseUserIdentity.BuildCurrent(2, "HW", true, false));
            Assert.DoesNotContain("HW-SECRET", id);
            Assert.StartsWith("v2:", id);
        }
    }
}
