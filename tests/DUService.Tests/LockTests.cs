/*
 * Exercises the service's lock action through a client from the shared fixture, checking each
 * call's return code (0 granted, -1 refused) and, through Locked, the product list saved in the
 * lock file. The tests assert two separate effects: a product entry in the saved list, and a
 * single physical lock that only one product can hold at a time. The "Service" collection runs
 * them one after another against the same service, so each test unlocks what it locked before it
 * ends.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using RENVITIX.Common.Model;
using Xunit;

namespace DUService.Tests
{
    /// <summary>
    /// LOCKUNLOCKPRODUCT: il blocco logico (la lista salvata in Lock.config) e quello fisico (DUS/lock aperto).
    /// </summary>
    [Collection("Service")]
    public class LockTests
    {
        /// <summary>
        /// Shared by every test in the "Service" collection; each test opens its own client from
        /// it.
        /// </summary>
        private readonly ServiceFixture service;

        public LockTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// Deserializes the lock file as a List&lt;DUSLockProduct&gt; and returns only the product
        /// codes, in file order; File.OpenRead throws if the file is absent, so it is only called
        /// after a LOCK.
        /// </summary>
        private List<string> Locked()
        {
            using (var reader = File.OpenRead(service.ServiceUtils.LockFullName.ToString()))
            {
                return ((List<DUSLockProduct>)new XmlSerializer(typeof(List<DUSLockProduct>)).Deserialize(reader)).ConvertAll(p => p.ProductCode);
            }
        }

        [Fact]
        public void LockKeepAliveAndUnlockAProduct()
        {
            using (var client = service.NewClient())
            {
                // A granted LOCK writes the product to the saved list straight away: here the list
                // is exactly { "PL" }.
                Assert.Equal(0, client.Lock("LOCK", "PL"));
                Assert.Equal(new[] { "PL" }, Locked());
                Assert.Equal(0, client.Lock("KEEPALIVE", "PL"));
                Assert.Equal(0, client.Lock("UNLOCK", "PL"));
                // UNLOCK of the locked product removes its entry, leaving the list empty.
                Assert.Empty(Locked());
            }
        }

        /// <summary>
        /// Only one product can be held at a time: locking A again or locking B while A is held
        /// both return -1, and B succeeds only after A is unlocked.
        /// </summary>
        [Fact]
        public void OneProductAtATimeAndNotTwice()
        {
            using (var client = service.NewClient())
            {
                Assert.Equal(0, client.Lock("LOCK", "A"));
                Assert.Equal(-1, client.Lock("LOCK", "A"));
                Assert.Equal(-1, client.Lock("LOCK", "B"));
                Assert.Equal(0, client.Lock("UNLOCK", "A"));
                Assert.Equal(0, client.Lock("LOCK", "B"));
                Assert.Equal(0, client.Lock("UNLOCK", "B"));
            }
        }

        /// <summary>
        /// UNLOCK of Z, a product never locked, still returns 0 and releases the physical lock, so
        /// C can then be locked; A's saved entry stays, so locking A again is refused.
        /// </summary>
        [Fact]
        public void UnlockOfAnotherProductFreesTheFileLockButNotTheProduct()
        {
            using (var client = service.NewClient())
            {
                Assert.Equal(0, client.Lock("LOCK", "A"));
                Assert.Equal(0, client.Lock("UNLOCK", "Z"));
                Assert.Equal(-1, client.Lock("LOCK", "A"));
                Assert.Equal(0, client.Lock("LOCK", "C"));
                Assert.Equal(0, client.Lock("UNLOCK", "C"));
                Assert.Equal(0, client.Lock("UNLOCK", "A"));
            }
        }

        /// <summary>
        /// A and B are each locked with the limit 4, and UNLOCK of Z releases the physical lock
        /// after each. A is kept alive at 2.5 s, so at 5 s it is still within the limit and LOCK A
        /// is refused. B is untouched for 5 s, is past the limit, and can be locked again.
        /// </summary>
        [Fact]
        public void ALockExpiresAtTheNextLockUnlessKeptAlive()
        {
            using (var client = service.NewClient())
            {
                Assert.Equal(0, client.Lock("LOCK", "A", 4));
                Assert.Equal(0, client.Lock("UNLOCK", "Z"));
                Assert.Equal(0, client.Lock("LOCK", "B", 4));
                Assert.Equal(0, client.Lock("UNLOCK", "Z"));
                Thread.Sleep(2500);
                Assert.Equal(0, client.Lock("KEEPALIVE", "A"));
                Thread.Sleep(2500);
                Assert.Equal(-1, client.Lock("LOCK", "A"));
                Assert.Equal(0, client.Lock("LOCK", "B"));
                Assert.Equal(0, client.Lock("UNLOCK", "B"));
                Assert.Equal(0, client.Lock("UNLOCK", "A"));
            }
        }
    }
}
