/*
 * Each test drives one helper directly with fixed inputs and checks its output, without any
 * device, port or file.
 */
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;
using Pritatro.IMPRESReprogrammer.DeviceLib;
using Xunit;

namespace Pritatro.IMPRESReprogrammer.Tests
{
    /// <summary>
    /// Rules the jobs rest on: the frames' CRC, the message queue's order, and how long an
    /// unanswered request is kept.
    /// </summary>
    public class RulesTests
    {
        [Fact]
        public void CrcMatchesTheFramesGen2AdapterSends()
        {
            // GEN2Adapter.SetReprogrammingMode's mode frame and the answer it expects.
            Assert.Equal(0x29, CRCCalculate.CalculateCRC(new byte[] { 0x01, 0x00, 0x06, 0x00, 0xFF }, 5));
            // In both calls the second argument equals the array length, so the CRC covers the
            // whole frame.
            Assert.Equal(0xBA, CRCCalculate.CalculateCRC(new byte[] { 0x00, 0x01, 0x07, 0x00, 0x01, 0xFF }, 6));
        }

        [Fact]
        public void QueueGivesTheHighestLevelFirstThenNull()
        {
            // The priority comes first in the type arguments. Equal priorities come out in
            // insertion order, and an empty queue returns null rather than throwing.
            var queue = new PriorityQueue<int, string>();
            queue.Enqueue(1, "low");
            queue.Enqueue(5, "high first");
            queue.Enqueue(5, "high second");

            Assert.Equal("high first", queue.Dequeue());
            Assert.Equal("high second", queue.Dequeue());
            Assert.Equal("low", queue.Dequeue());
            Assert.Null(queue.Dequeue());
        }

        [Fact]
        public void DictionaryCanBeWalkedWhileItChanges()
        {
            var table = new ThreadSafeDictionary<int, int>();
            table.Add(1, 1);
            table.Add(2, 2);

            foreach (var pair in table.AsEnumerable())
            {
                // Adding keys during the walk must not throw; key 12 shows that the walk reached
                // the second entry after the first addition.
                table.Add(pair.Key + 10, 0);
            }

            Assert.True(table.ContainKey(12));
        }

        [Fact]
        public void UnansweredResultIsDroppedWithItsSessionOnTheThirdTick()
        {
            // With TTL 2, the session and its result survive two ticks of UpdateTTL and Update,
            // and the third tick removes them.
            var token = new SessionToken { TTL = 2 };
            SessionManager sessions = SessionManager.CreateInstance();
            AsyncResultManager results = AsyncResultManager.CreateInstance();
            sessions.Add(token, new ProgramingEvent(SitePointHelper.TheSite, SitePointHelper.AnySite));
            results.Add(token, new DefaultAsyncRemoteResult());

            for (int tick = 1; tick <= 2; tick++)
            {
                // Sessions are aged before results on every tick, the same order used on the third
                // tick.
                sessions.UpdateTTL();
                results.Update();
                Assert.NotNull(results.TryGetValue(token));
            }
            // On the third tick the TTL is spent, and the result goes together with its session.
            sessions.UpdateTTL();
            results.Update();

            Assert.Null(sessions.TryGetToken(token));
            Assert.Null(results.TryGetValue(token));
        }
    }
}
