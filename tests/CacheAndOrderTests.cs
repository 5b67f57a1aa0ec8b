/*
 * Tests KeyManager expiry and replacement, SentCache add-or-replace and clause matching, and
 * MediaInfoComparer ordering by several fields, all without a session or server. Each lookup uses
 * a fresh identifier object holding the same Guid, so entries are matched by Guid, not by object.
 */
using System;
using System.Linq;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.ClientServer.CommonData.Search;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Sdx.Common;
using Xunit;

namespace Obrabex.Sdx.EsiLibrary.Tests
{
    public class CacheAndOrderTests
    {
        [Fact]
        public void KeyManager_RefusesAnExpiredKeyAndReplacesAnEarlierOne()
        {
            var keys = new KeyManager();
            var id = new KeyIdentifier(KeyType.Instance, Guid.NewGuid());

            // Restrictions that ran out a minute ago make the key unavailable straight away.
            keys.CacheKey(id, new Secret(new byte[] { 1 }), new KeyRestrictions(DateTime.UtcNow.AddMinutes(-1)), null);
            Assert.Null(keys.GetKey(new KeyIdentifier(KeyType.Instance, id.Guid)));

            // Caching again under the same id with an expiry a minute ahead leaves a single entry
            // with the new bytes, which the test expects to be persistent.
            keys.CacheKey(id, new Secret(new byte[] { 2 }), new KeyRestrictions(DateTime.UtcNow.AddMinutes(1)), null);
            var kept = keys.GetKey(new KeyIdentifier(KeyType.Instance, id.Guid));
            Assert.Equal(new byte[] { 2 }, kept.Key.GetBytes());
            Assert.True(kept.IsPersistent);
            Assert.Single(keys.Items);
        }

        [Fact]
        public void SentCache_UpdateAddsOrReplacesAndSearchMatchesEveryClause()
        {
            var sent = new SentCache();
            var id = new MediaId { MediaGuid = Guid.NewGuid() };
            sent.Update(new MediaInfo { Id = id, PendingAccessRequests = 0 });
            // The same Guid in a new MediaId object replaces the first record, so three updates
            // leave two items.
            sent.Update(new MediaInfo { Id = new MediaId { MediaGuid = id.MediaGuid }, PendingAccessRequests = 2 });
            sent.Update(new MediaInfo { Id = new MediaId { MediaGuid = Guid.NewGuid() } });

            Assert.Equal(2, sent.Items.Length);
            // A value of 1 matches the record holding two pending requests but not those holding
            // none. Adding a clause for 0 empties the result, so every clause must match. A
            // LookupSearchClause matches nothing here.
            var pending = new IntMatchClause("HasPendingAccessRequests", 1);
            Assert.Equal(id.MediaGuid, Assert.Single(sent.SearchMedia(new Query(new Expression(pending)), MediaInfoComponents.All)).Id.MediaGuid);
            Assert.Empty(sent.SearchMedia(new Query(new Expression(pending, new IntMatchClause("HasPendingAccessRequests", 0))), MediaInfoComponents.All));
            Assert.Empty(sent.SearchMedia(new Query(new Expression(pending, new LookupSearchClause())), MediaInfoComponents.All));
        }

        [Fact]
        public void MediaInfoComparer_OrdersByEachFieldInTurn()
        {
            MediaInfo Media(string name, string description, DateTime? burning)
            {
                return new MediaInfo
                {
                    Contents = new MediaContents { MediaLabel = name },
                    Properties = new MediaProperties { Description = description, BurningUtc = burning }
                };
            }
            var media = new[]
            {
                Media("b-new", "b", new DateTime(2026, 2, 1)),
                Media("b-none", "b", null),
                Media("a", "a", null),
                Media("empty", "", new DateTime(2026, 1, 1)),
                Media("b-old", "b", new DateTime(2026, 1, 1))
            };

            Array.Sort(media, new MediaInfoComparer(new[]
            {
                new SortField { Name = "Description", Direction = SortDirection.Ascending },
                new SortField { Name = "BurningUtc", Direction = SortDirection.Descending }
            }));

            // The empty description sorts ahead of "a". Among the three "b" records, the later
            // burning time comes first and the earlier one next. The record with no time comes
            // last, so in descending order a missing time ranks after any time.
            Assert.Equal(new[] { "empty", "a", "b-new", "b-old", "b-none" }, media.Select(m => m.Contents.MediaLabel));
        }
    }
}
