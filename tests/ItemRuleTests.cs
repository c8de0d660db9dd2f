/*
 * Checks rules of the kit through its public statics and, where a rule sits in a private method,
 * through reflection: RegionItems keys, save records and uid parsing, ItemCatalog lines and the
 * private Spawnable filter, and EnemyDonor's view-id slots with the private PlaceOne. The object
 * tests build throwaway GameObjects under inactive holders and destroy the holders in finally
 * blocks, since the game and anything left in it are shared by the whole collection.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using OutwardConstructionKit.Runtime;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace OutwardConstructionKit.Tests
{
    // Region items in saves, the editor's item list, and the network identities of placed enemies.
    [Collection("Game")]
    public class ItemRuleTests
    {
        [Fact]
        public void ItemKeysFollowRegionItemAndRoundedSpotInAnyLocale()
        {
            var item = new RegionManifest.ItemReference { id = 4100010, position = new Vector3(1.5f, 0f, -2.0004f) };
            string key = RegionItems.Key("grove", item);
            // The key is Region.Hash of "region|id|x,y,z" as eight hex digits, each coordinate
            // rounded to thousandths: -2.0004 prints as -2, while 1.5 and 0 print as they are.
            Assert.Equal(Region.Hash("grove|4100010|1.5,0,-2").ToString("x8"), key);

            var culture = CultureInfo.CurrentCulture;
            try
            {
                // German culture writes 1,5 for 1.5, so an equal key shows the coordinates are
                // formatted independently of culture; the culture is put back in finally for the
                // other tests.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                Assert.Equal(key, RegionItems.Key("grove", item));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            // Spots closer than a thousandth share a key; the turn doesn't count; any other difference does.
            Assert.Equal(key, RegionItems.Key("grove", new RegionManifest.ItemReference
                { id = 4100010, position = new Vector3(1.5002f, 0f, -2f), rotation = new Vector3(0, 90, 0) }));
            // 1.502 is two thousandths from 1.5, so unlike 1.5002 it gets a key of its own.
            Assert.NotEqual(key, RegionItems.Key("grove", new RegionManifest.ItemReference { id = 4100010, position = new Vector3(1.502f, 0f, -2f) }));
            Assert.NotEqual(key, RegionItems.Key("cave", item));
            Assert.NotEqual(key, RegionItems.Key("grove", new RegionManifest.ItemReference { id = 4100020, position = item.position }));
        }

        [Fact]
        public void ItemRecordsReadBackWhatWasWrittenAndNothingElse()
        {
            string written = RegionItems.WriteRecord(new[] { "b2", "A1", "a1" });
            // Keys are sorted ordinally, so "A1" (capital A, code 65) comes before "a1" (97).
            Assert.Equal("ockitems:A1,a1,b2", written);
            Assert.Equal(new[] { "A1", "a1", "b2" }, RegionItems.ReadRecord(written).OrderBy(k => k, StringComparer.Ordinal));
            // Empty entries between or after commas are dropped; the order read back isn't
            // asserted, so the test sorts.
            Assert.Equal(new[] { "x", "y" }, RegionItems.ReadRecord("ockitems:x,,y,").OrderBy(k => k));
            foreach (string other in new[] { null, "", "ockitems:", "x,y", "OCKITEMS:x", "old map data" })
                Assert.Empty(RegionItems.ReadRecord(other));
            // An empty set still writes the prefix, which reads back as no keys.
            Assert.Equal("ockitems:", RegionItems.WriteRecord(new string[0]));
        }

        [Fact]
        public void PlacedItemUidsLeadBackToTheirKey()
        {
            string key = RegionItems.Key("grove", new RegionManifest.ItemReference { id = 4100010 });
            Assert.Equal(key, RegionItems.KeyOfUid("ockitem" + key + "-" + (string)UID.Generate()));
            // The key is the text between the "ockitem" prefix and the first dash, whatever
            // follows that dash.
            Assert.Equal("1a2b3c4d", RegionItems.KeyOfUid("ockitem1a2b3c4d-x-y"));
            foreach (string other in new[] { null, "", "ockitem", "ockitem-abc", "ockitem1a2b3c4d", "item1a2b3c4d-x", "Xockitem1a-x" })
                Assert.Null(RegionItems.KeyOfUid(other));
        }

        [Fact]
        public void CatalogLinesAreCleanAndListOnlySpawnableItems()
        {
            // Fields are trimmed, a '|' inside a field becomes '/', and the carriage return and
            // the line feed each become a space, so "Iron", a line break and "Sword " give two
            // spaces between the words.
            Assert.Equal("5 | Item | a/b | Iron  Sword", ItemCatalog.Line(5, "Item", " a|b ", "Iron\r\nSword "));
            // Null fields become empty text, and all four separators stay.
            Assert.Equal("7 |  | p | ", ItemCatalog.Line(7, null, "p", null));

            var spawnable = typeof(ItemCatalog).GetMethod("Spawnable", BindingFlags.NonPublic | BindingFlags.Static);
            var holder = new GameObject("OCK_TestItems");
            holder.SetActive(false);
            try
            {
                // Each made item hangs under the inactive holder; RequiredPType is set only on
                // Equipment.
                T Make<T>(bool pickable, PlayerSystem.PlayerTypes type = PlayerSystem.PlayerTypes.Undefined) where T : Item
                {
                    var go = new GameObject(typeof(T).Name);
                    go.transform.SetParent(holder.transform, false);
                    T made = go.AddComponent<T>();
                    made.IsPickable = pickable;
                    if (made is Equipment equipment) equipment.RequiredPType = type;
                    return made;
                }
                // Spawnable is private and static, so it is invoked through reflection.
                bool Listed(Item i) => (bool)spawnable.Invoke(null, new object[] { i });

                Assert.True(Listed(Make<Item>(true)));
                Assert.True(Listed(Make<Equipment>(true)));
                Assert.True(Listed(Make<Equipment>(true, PlayerSystem.PlayerTypes.AI)));
                // Skills and quests are left out even when pickable; so is Human-only equipment.
                Assert.False(Listed(Make<Skill>(true)));
                Assert.False(Listed(Make<Quest>(true)));
                Assert.False(Listed(Make<Equipment>(true, PlayerSystem.PlayerTypes.Human)));
                // A non-pickable item is left out, and null gives false rather than an exception.
                Assert.False(Listed(Make<Item>(false)));
                Assert.False(Listed(null));
            }
            finally
            {
                Object.DestroyImmediate(holder);
            }
        }

        [Fact]
        public void EnemiesGetFiftyViewIdsOfTheirOwnAndNoMore()
        {
            Assert.Equal(2110000050, EnemyDonor.ViewId(1, 0));
            Assert.Equal(2110000099, EnemyDonor.ViewId(1, 49));
            // The asserted values fit 2110000000 + 50 × enemy + slot: enemy 2, slot 0 is
            // 2110000100, one past enemy 1's last slot 2110000099.
            Assert.Equal(EnemyDonor.ViewId(1, 49) + 1, EnemyDonor.ViewId(2, 0));
            Assert.Equal(2110000150, EnemyDonor.ViewId(3, 0));

            var placeOne = typeof(EnemyDonor).GetMethod("PlaceOne", BindingFlags.NonPublic | BindingFlags.Static);
            var region = new Region();
            typeof(Region).GetProperty("Id").SetValue(region, "r1");
            var holder = new GameObject("OCK_TestEnemies");
            holder.SetActive(false);
            var parent = new GameObject("OCK_TestParent").transform;
            parent.gameObject.SetActive(false);
            try
            {
                GameObject Enemy(int views)
                {
                    var go = new GameObject("Wolf");
                    go.transform.SetParent(holder.transform, false);
                    go.AddComponent<Character>();
                    go.AddComponent<PhotonView>(); // id 0: left alone, uses no slot
                    var loot = new GameObject("Loot").AddComponent<Item>();
                    loot.transform.SetParent(go.transform, false);
                    loot.SetHolderUID(new UID("loot"));
                    // Each extra view gets a made-up id from 500 and owner 3, so the test can see
                    // both replaced.
                    for (int i = 0; i < views; i++)
                    {
                        var view = new GameObject("View" + i).AddComponent<PhotonView>();
                        view.transform.SetParent(go.transform, false);
                        view.viewID = 500 + i;
                        view.ownerId = 3;
                    }
                    return go;
                }
                var reference = new RegionManifest.EnemyReference { scene = "Monsoon", path = "Enemies/Wolf", position = new Vector3(1, 2, 3) };

                // Places a wolf with fifty numbered views as enemy 2 of region r1, under parent.
                placeOne.Invoke(null, new object[] { Enemy(50), reference, region, 2, holder.transform, parent });
                GameObject placed = parent.GetChild(0).gameObject;
                PhotonView[] got = placed.GetComponentsInChildren<PhotonView>(true);
                // The root view, id 0, comes first and stays 0; the fifty others take ViewId(2, 0)
                // to ViewId(2, 49) and lose their owner.
                Assert.Equal(0, got[0].viewID);
                Assert.Equal(Enumerable.Range(0, 50).Select(s => EnemyDonor.ViewId(2, s)), got.Skip(1).Select(v => v.viewID));
                Assert.All(got.Skip(1), v => Assert.Equal(0, v.ownerId));
                Assert.Equal("r1_Wolf_ock_r1_2", placed.GetComponent<Character>().HolderUID.Value);
                // The loot's holder UID "loot" gets "_ock_r1_2" appended: the region id and the
                // enemy number.
                Assert.Equal("loot_ock_r1_2", placed.GetComponentInChildren<Item>(true).HolderUID.Value);

                // A fifty-first view would take the next enemy's first id.
                var thrown = Assert.Throws<TargetInvocationException>(() =>
                    placeOne.Invoke(null, new object[] { Enemy(51), reference, region, 3, holder.transform, parent }));
                // Invoke wraps the method's exception in TargetInvocationException; the refusal
                // itself is the inner one.
                Assert.IsType<InvalidOperationException>(thrown.InnerException);
            }
            finally
            {
                Object.DestroyImmediate(holder);
                // Destroying both holders removes the made wolves and every placed copy.
                Object.DestroyImmediate(parent.gameObject);
            }
        }
    }
}
