/*
 * Tests the fixed rules that regions depend on without needing a region pack: the FNV-1a hash and
 * the area ids drawn from it, where a region's entrance comes from, what a save in a removed
 * region is sent to, where a defeat returns the player, how co-op signatures match, and how
 * vectors are read and written. Several asserts pin exact outputs because stored data keys on
 * them.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using OutwardConstructionKit.Runtime;
using UnityEngine;
using Xunit;

namespace OutwardConstructionKit.Tests
{
    // The rules regions, doors, defeats, co-op and saves rest on, reachable without a region pack.
    [Collection("Game")]
    public class RegionRuleTests
    {
        [Fact]
        public void HashIsFnv1aOverUtf16AndAreaIdsStayInTheirRange()
        {
            // Saves and overworld links key on these numbers, so they must never change.
            Assert.Equal(2166136261u, Region.Hash(""));
            // The empty string returns the hash's starting value untouched, and "é€" covers
            // characters outside ASCII.
            Assert.Equal(3826002220u, Region.Hash("a"));
            Assert.Equal(0xbf9cf968u, Region.Hash("foobar"));
            Assert.Equal(4257878328u, Region.Hash("é€"));
            // A hash past int's range still lands in 100000..999999.
            Assert.Equal(202220, Region.AreaIdFor("a"));
            Assert.Equal(975928, Region.AreaIdFor("grove"));
            Assert.Equal(100000 + (int)(Region.Hash("") % 900000u), Region.AreaIdFor(""));
        }

        [Fact]
        public void EntranceFallsBackToTheManifestUntilTheDoorIsPlaced()
        {
            // Each run binds to its own temp config file, and the finally block deletes it.
            string path = Path.Combine(Path.GetTempPath(), "ock_entrance_" + Path.GetRandomFileName() + ".cfg");
            try
            {
                var config = new ConfigFile(path);
                var region = new Region
                {
                    DoorScene = config.Bind("Region r", "DoorScene", "", ""),
                    DoorPosition = config.Bind("Region r", "DoorPosition", "", ""),
                    DoorRotationY = config.Bind("Region r", "DoorRotationY", 0f, ""),
                };
                // Manifest is set through reflection; its door record gives scene Monsoon,
                // position text 1,2,3 and turn 45.
                typeof(Region).GetProperty("Manifest").SetValue(region, RegionManifest.Parse(new[] { "door | Monsoon | 1,2,3 | 45" }));
                Assert.Equal(("Monsoon", "1,2,3", 45f), (region.EntranceScene, region.EntrancePosition, region.EntranceRotationY));

                // A position or turn without a scene isn't a placed door: all three still come from the manifest.
                region.DoorPosition.Value = "7,8,9";
                region.DoorRotationY.Value = 180f;
                Assert.Equal(("Monsoon", "1,2,3", 45f), (region.EntranceScene, region.EntrancePosition, region.EntranceRotationY));

                // Once DoorScene is non-empty, all three entrance values come from config,
                // including the position and turn set earlier.
                region.DoorScene.Value = "CierzoNewTerrain";
                Assert.Equal(("CierzoNewTerrain", "7,8,9", 180f), (region.EntranceScene, region.EntrancePosition, region.EntranceRotationY));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void SavesInRemovedRegionsGoToALiveEntranceOrCierzo()
        {
            // installed lists the live scenes, and entrances maps each region scene to the scene
            // its entrance stood in.
            var installed = new[] { "OCK_B", "Monsoon" };
            var entrances = new Dictionary<string, string> { { "OCK_A", "OCK_C" }, { "OCK_D", "OCK_B" }, { "OCK_E", "Monsoon" } };

            // Scenes still there, and the game's own scenes, are left alone.
            Assert.Null(MissingRegionGuard.Replacement("OCK_B", installed, entrances));
            Assert.Null(MissingRegionGuard.Replacement("Chersonese", installed, entrances));
            Assert.Null(MissingRegionGuard.Replacement(null, installed, entrances));
            Assert.Null(MissingRegionGuard.Replacement("", installed, entrances));
            // The worked cases: a gone chained entrance, a live region entrance, a game scene, none recorded.
            Assert.Equal("CierzoNewTerrain", MissingRegionGuard.Replacement("OCK_A", installed, entrances));
            Assert.Equal("OCK_B", MissingRegionGuard.Replacement("OCK_D", installed, entrances));
            Assert.Equal("Monsoon", MissingRegionGuard.Replacement("OCK_E", installed, entrances));
            Assert.Equal("CierzoNewTerrain", MissingRegionGuard.Replacement("OCK_F", installed, entrances));
        }

        [Fact]
        public void DefeatReturnsWhereThePlayerCameFromElseTheEntranceElseCierzo()
        {
            // The first argument wins when it is non-empty, then the second, then
            // CierzoNewTerrain; null and "" count alike.
            Assert.Equal("Monsoon", DeathReturn.Destination("Monsoon", "CierzoNewTerrain"));
            Assert.Equal("Berg", DeathReturn.Destination(null, "Berg"));
            Assert.Equal("Berg", DeathReturn.Destination("", "Berg"));
            Assert.Equal("CierzoNewTerrain", DeathReturn.Destination(null, null));
            Assert.Equal("CierzoNewTerrain", DeathReturn.Destination("", ""));
        }

        [Fact]
        public void CoopDescriptionsMatchWholeSignaturesOnly()
        {
            // Describe joins the signatures with ';'.
            string described = CoopGuard.Describe(new[] { "grove=123", "cave=45" });
            Assert.Equal("grove=123;cave=45", described);
            Assert.True(CoopGuard.Has(described, "grove=123"));
            Assert.True(CoopGuard.Has(described, "cave=45"));
            // Another version, a part of a signature, or nothing said at all, count as lacking it.
            Assert.False(CoopGuard.Has(described, "grove=12"));
            Assert.False(CoopGuard.Has(described, "grove"));
            Assert.False(CoopGuard.Has(described, "123;cave"));
            Assert.False(CoopGuard.Has(null, "grove=123"));
            // An empty description holds no entries, not even an empty one.
            Assert.False(CoopGuard.Has(CoopGuard.Describe(new string[0]), ""));
        }

        [Fact]
        public void VectorsReadAndWriteAsInvariantTriples()
        {
            var culture = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                // Spaces around each part and exponent notation are accepted, and '.' stays the
                // decimal mark even under de-DE.
                Assert.True(KitPlugin.TryParseVector(" 1.5 , -2 ,3e2 ", out Vector3 v));
                Assert.Equal(new Vector3(1.5f, -2f, 300f), v);
                // FormatVector rounds to three decimals and drops trailing zeros: 1.23456 gives
                // 1.235, and 1000 stays 1000.
                Assert.Equal("1.235,-0.5,1000", KitPlugin.FormatVector(new Vector3(1.23456f, -0.5f, 1000f)));
                Assert.True(KitPlugin.TryParseVector(KitPlugin.FormatVector(new Vector3(-3.25f, 0.125f, 42f)), out v));
                Assert.Equal(new Vector3(-3.25f, 0.125f, 42f), v);

                // Anything but three numbers fails and leaves zero, even when some parts read.
                foreach (string bad in new[] { null, "", "1,2", "1,2,3,4", "1,x,3", "1;2;3", "1,2,3 4" })
                {
                    // Passing bad as the message names the failing input if an assert trips.
                    Assert.False(KitPlugin.TryParseVector(bad, out v), bad);
                    Assert.Equal(Vector3.zero, v);
                }
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
