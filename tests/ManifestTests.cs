/*
 * Tests that RegionManifest.Parse turns pipe-separated text lines into typed records, skipping
 * comments and blanks, reading numbers the same under any culture, accepting older short record
 * forms, and logging and dropping each line it can't read. It also tests DonorScenes, which lists
 * the scenes a region's records draw from, once each and in a fixed order by record kind. A scene
 * leaves that list only when the cache callback reports every piece that scene supplies. Culture
 * and console are swapped inside try/finally so the other tests in the "Game" collection see them
 * restored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using OutwardConstructionKit.Runtime;
using UnityEngine;
using Xunit;

namespace OutwardConstructionKit.Tests
{
    // RegionManifest: what each record reads into, and which donor scenes a region still needs.
    [Collection("Game")]
    public class ManifestTests
    {
        [Fact]
        public void ParseReadsEveryRecordAndTheOldFormsInAnyLocale()
        {
            // The lines mix full and short forms of each record kind, and the repeated kinds show
            // which ones accumulate (returndoor, prop, item, water) and which ones overwrite.
            var lines = new[]
            {
                "# a comment",
                "",
                "environment | Monsoon",
                "region | grove | The Grove",
                "door | CierzoNewTerrain | 1.5,0,-2 | 90.5",
                "doormodel | Monsoon | Props/Door | 0,90,0 | 1.5",
                "returndoor | 4,5,6 | 180",
                "returndoor | 7,8,9 | 0",
                "game | ABC123",
                "shader | Custom/Water | water_old",
                "shader | Custom/Water | water_new",
                "prop | Monsoon | Props/Rock | 1.5,0,-2 | 10,20,30 | Rock | 2.5",
                "prop | Monsoon | Props/Tree | 0,0,0 | 45",
                "prop | Monsoon | Props/Bush | 0,0,0 | 0 | Bush",
                "item | 4100010 | 1,0,1 | 90",
                "item | 4100020 | 1,0,1 | 0,45,0",
                "enemy | Monsoon | Enemies/Bandit | 3,0,3 | 270",
                "ground | Monsoon | Grass | tex_d | tex_n",
                "water | Monsoon | 0,-1,0 | 10,1,10 | 15 | sea",
                "water | Monsoon | 0,-1,0 | 10,1,10 | 0",
            };
            RegionManifest m;
            var culture = CultureInfo.CurrentCulture;
            try
            {
                // A comma-decimal locale must not change how numbers read.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                // Parse runs while the comma-decimal culture is set, so values such as 1.5 and
                // 90.5 coming back exact show that numbers are read the same way in any culture.
                m = RegionManifest.Parse(lines);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            Assert.Equal("Monsoon", m.environmentDonor);
            Assert.Equal("grove", m.regionId);
            Assert.Equal("The Grove", m.displayName);
            Assert.Equal("CierzoNewTerrain", m.doorScene);
            // The door position stays as the raw text "1.5,0,-2", unlike the prop and return-door
            // positions, which are read into vectors.
            Assert.Equal("1.5,0,-2", m.doorPosition);
            Assert.Equal(90.5f, m.doorRotationY);
            Assert.Equal("Props/Door", m.doorModel.path);
            Assert.Equal(new Vector3(0, 90, 0), m.doorModel.rotation);
            Assert.Equal(1.5f, m.doorModel.scale);
            // Both returndoor lines are kept, in file order.
            Assert.Equal(new[] { new Vector3(4, 5, 6), new Vector3(7, 8, 9) }, m.returnDoors.Select(d => d.position));
            Assert.Equal(180f, m.returnDoors[0].rotationY);
            Assert.Equal("ABC123", m.gameFingerprint);
            // Both shader lines share the key Custom/Water, so the dictionary holds one entry and
            // the later value wins.
            Assert.Equal("water_new", Assert.Single(m.embeddedShaders).Value);

            Assert.Equal(3, m.props.Count);
            var rock = m.props[0];
            // A full prop line reads scene, path, position, rotation triple, check name and scale,
            // in that order.
            Assert.Equal(("Monsoon", "Props/Rock", "Rock", 2.5f), (rock.scene, rock.path, rock.check, rock.scale));
            Assert.Equal(new Vector3(1.5f, 0, -2), rock.position);
            Assert.Equal(new Vector3(10, 20, 30), rock.rotation);
            // Old manifests: a yaw alone, no check and no scale.
            Assert.Equal(new Vector3(0, 45, 0), m.props[1].rotation);
            Assert.Null(m.props[1].check);
            Assert.Equal(1f, m.props[1].scale);
            // A check with no scale after it still gets the default scale of 1.
            Assert.Equal(("Bush", 1f), (m.props[2].check, m.props[2].scale));

            // An item's rotation may be a lone yaw (90 reads as 0,90,0) or a full triple.
            Assert.Equal(new[] { 4100010, 4100020 }, m.items.Select(i => i.id));
            Assert.Equal(new Vector3(0, 90, 0), m.items[0].rotation);
            Assert.Equal(new Vector3(0, 45, 0), m.items[1].rotation);
            var enemy = Assert.Single(m.enemies);
            Assert.Equal(("Enemies/Bandit", new Vector3(3, 0, 3), 270f), (enemy.path, enemy.position, enemy.rotationY));
            var ground = Assert.Single(m.groundLayers);
            Assert.Equal(("Monsoon", "Grass", "tex_d", "tex_n"), (ground.scene, ground.layer, ground.diffuse, ground.normal));
            Assert.Equal(2, m.water.Count);
            Assert.Equal((new Vector3(0, -1, 0), new Vector3(10, 1, 10), 15f, "sea"),
                (m.water[0].position, m.water[0].size, m.water[0].rotationY, m.water[0].waterType));
            // The trailing water type is optional and reads as null when it is left out.
            Assert.Null(m.water[1].waterType);
        }

        [Fact]
        public void ParseLogsAndSkipsEachLineItCantRead()
        {
            // Each line breaks a different rule: a two-part vector, a zero scale, a word for a
            // rotation, item id 0 and a non-numeric id, too few fields for door, water and
            // returndoor, a negative door model scale, an extra field on environment, and an
            // unknown record kind.
            var bad = new[]
            {
                "prop | Monsoon | Props/Rock | 1,2 | 0",
                "prop | Monsoon | Props/Rock | 0,0,0 | 0 | Rock | 0",
                "prop | Monsoon | Props/Rock | 0,0,0 | sideways",
                "item | 0 | 0,0,0 | 0",
                "item | 12x | 0,0,0 | 0",
                "door | CierzoNewTerrain | 1,2,3",
                "doormodel | Monsoon | Props/Door | 0,0,0 | -1",
                "enemy | Monsoon | Enemies/Bandit | 3,0,3 | north",
                "water | Monsoon | 0,0,0 | 1,1,1",
                "returndoor | 1,2,3",
                "environment | Monsoon | extra",
                "teleporter | Monsoon",
            };
            // Parse's log lines reach Console.Out, so the test redirects the console into a
            // StringWriter to read them.
            var output = new StringWriter();
            var console = Console.Out;
            RegionManifest m;
            try
            {
                Console.SetOut(output);
                m = RegionManifest.Parse(new[] { "# fine", "" }.Concat(bad).Concat(new[] { "environment | Monsoon" }));
            }
            finally
            {
                Console.SetOut(console);
            }

            // Splitting on '\n' and trimming '\r' below lets the match work with either line
            // ending.
            var logged = output.ToString().Split('\n').Where(l => l.Contains("Can't read manifest line: ")).ToList();
            // Exactly one log line per bad input line.
            Assert.Equal(bad.Length, logged.Count);
            foreach (string line in bad) Assert.Contains(logged, l => l.TrimEnd('\r').EndsWith("Can't read manifest line: " + line));
            // Nothing of a bad line is kept, and a good line after them still counts.
            Assert.Empty(m.props);
            Assert.Empty(m.items);
            Assert.Empty(m.enemies);
            Assert.Empty(m.water);
            Assert.Empty(m.returnDoors);
            // The door line has no turn, so no door scene is set from it.
            Assert.Null(m.doorScene);
            Assert.Null(m.doorModel);
            Assert.Equal("Monsoon", m.environmentDonor);
        }

        [Fact]
        public void DonorScenesListEachNeededSceneOnceInRecordOrderLeavingOutWhatIsCached()
        {
            var m = RegionManifest.Parse(new[]
            {
                "water | Abrassar | 0,0,0 | 1,1,1 | 0",
                "ground | Enmerkar | Sand | tex_s | tex_sn",
                "ground | Hallowed | Grass | tex_g |",
                "enemy | Berg | Enemies/Wolf | 0,0,0 | 0",
                "enemy | Chersonese | Enemies/Bandit | 0,0,0 | 0",
                "prop | Cierzo | Props/Rock | 0,0,0 | 0",
                "prop | Berg | Props/Tree | 0,0,0 | 0",
                "prop | Cierzo | Props/Crate | 0,0,0 | 0",
                "environment | Monsoon",
            });
            // The environment donor comes first even though its line is last, followed by the
            // prop, enemy, ground and water scenes; each scene appears at its first use, so Cierzo
            // and Berg show up once each.
            Assert.Equal(new[] { "Monsoon", "Cierzo", "Berg", "Chersonese", "Enmerkar", "Hallowed", "Abrassar" }, m.DonorScenes());

            // Keys are scene|piece: the environment's pieces are AudioManager, Main Camera and
            // #environment, textures are #texture:name, and water is #water plus #watersource.
            // Monsoon still lacks Main Camera here, and Enmerkar lacks tex_sn, while Hallowed's
            // ground has an empty normal and needs only tex_g.
            var cached = new HashSet<string>
            {
                "Monsoon|AudioManager", "Monsoon|#environment",
                "Cierzo|Props/Rock", "Cierzo|Props/Crate", "Berg|Props/Tree",
                "Chersonese|Enemies/Bandit",
                "Enmerkar|#texture:tex_s", "Hallowed|#texture:tex_g",
                "Abrassar|#water", "Abrassar|#watersource",
            };
            // The environment is needed until all three of its parts are cached; a ground layer until both
            // its textures are; Berg stays for its enemy though its prop is cached.
            Assert.Equal(new[] { "Monsoon", "Berg", "Enmerkar" }, m.DonorScenes((s, p) => cached.Contains(s + "|" + p)));
            // Adding the three missing pieces empties the list.
            cached.Add("Monsoon|Main Camera");
            cached.Add("Enmerkar|#texture:tex_sn");
            cached.Add("Berg|Enemies/Wolf");
            Assert.Empty(m.DonorScenes((s, p) => cached.Contains(s + "|" + p)));

            // No environment named: nothing empty is listed, and the cache isn't asked about it.
            Assert.Equal(new[] { "Cierzo" }, RegionManifest.Parse(new[] { "prop | Cierzo | Props/Rock | 0,0,0 | 0" })
                .DonorScenes((s, p) => s == null ? throw new ArgumentNullException(nameof(s)) : false));
        }

        [Fact]
        public void GroundWithoutNormalMapIsNeededOnlyForItsDiffuse()
        {
            // The format writes a missing normal map as "-" (RegionManifest.cs, "<normal or ->").
            var m = RegionManifest.Parse(new[] { "ground | Hallowed | Grass | tex_g | -" });
            // TextureKey builds the piece name the cache is asked about; caching tex_g alone is
            // enough because "-" means there is no normal map.
            Assert.Empty(m.DonorScenes((s, p) => s == "Hallowed" && p == RegionManifest.TextureKey("tex_g")));
        }

        [Fact]
        public void WaterIsNeededUntilItsSourceIsCachedToo()
        {
            // The cache builds a water's plane and its source as two pieces; either may fail on its own.
            var m = RegionManifest.Parse(new[] { "water | Abrassar | 0,0,0 | 1,1,1 | 0" });
            // Caching either water key alone still leaves Abrassar listed.
            Assert.Equal(new[] { "Abrassar" }, m.DonorScenes((s, p) => p == RegionManifest.WATER_KEY));
            Assert.Equal(new[] { "Abrassar" }, m.DonorScenes((s, p) => p == RegionManifest.WATER_SOURCE_KEY));
        }
    }
}
