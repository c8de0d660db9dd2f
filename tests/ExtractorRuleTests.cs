/*
 * Drives BundleBuilder on the fixture's installed level files and on altered copies of level3,
 * checking each refusal by exception type, message and the lack of an output file. AlteredMonsoon
 * loads level3 from a byte copy, lets a test rewrite assets in memory and writes the result to the
 * scratch folder. That path then goes to the builder in place of "level3". Read rebuilds an
 * asset's field tree from the file's own type tree. The last test reaches AssetCache's private
 * FileFor by reflection and drives the .failed marker beside a cached piece.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using AssetsTools.NET;
using AssetsTools.NET.Extra;
using OutwardConstructionKit.Extractor;
using OutwardConstructionKit.Runtime;
using Xunit;

namespace OutwardConstructionKit.Tests
{
    // What BundleBuilder refuses, and how the asset cache keeps its folder, on the stand-in game's installed
    // files (Monsoon is level3). Altered levels are copies beside the test, never the install itself.
    [Collection("Game")]
    public class ExtractorRuleTests : IDisposable
    {
        private readonly GameFixture m_game;
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own random folder, created
        /// here and removed by Dispose.
        /// </summary>
        private readonly string m_scratch = Path.Combine(Path.GetTempPath(), "ock_extractor_" + Path.GetRandomFileName());

        public ExtractorRuleTests(GameFixture game)
        {
            m_game = game;
            Directory.CreateDirectory(m_scratch);
        }

        public void Dispose()
        {
            Directory.Delete(m_scratch, true);
        }

        // Monsoon's level, changed, written to a file of its own.
        private string AlteredMonsoon(string name, Action<AssetsFile> change)
        {
            string source = Path.Combine(m_game.DataPath, "level3");
            // Reading through a MemoryStream leaves the installed level3 untouched; only the
            // in-memory copy is changed and then written out.
            AssetsFile file = new AssetsManager().LoadAssetsFile(new MemoryStream(File.ReadAllBytes(source)), source, false).file;
            change(file);
            string path = Path.Combine(m_scratch, name);
            using (var writer = new AssetsFileWriter(path))
                file.Write(writer);
            return path;
        }

        private static AssetTypeValueField Read(AssetsFile file, AssetFileInfo info)
        {
            var template = new AssetTypeTemplateField();
            // TypeIdOrIndex picks the asset's entry in the file's own type tree list.
            template.FromTypeTree(file.Metadata.TypeTreeTypes[info.TypeIdOrIndex]);
            return template.MakeValue(file.Reader, info.GetAbsoluteByteOffset(file));
        }

        [Fact]
        public void WhatTheLevelLacksIsRefusedAndNothingIsWritten()
        {
            var builder = new BundleBuilder(m_game.DataPath);
            string output = Path.Combine(m_scratch, "out");

            // All calls share one output path, so the File.Exists check at the end covers every
            // refused build.
            Assert.Contains("'Props/NoSuchRock' isn't in level3",
                Assert.Throws<InvalidDataException>(() => builder.Build("level3", "Props/NoSuchRock", output)).Message);
            // A path starts at a root of the scene.
            Assert.Throws<InvalidDataException>(() => builder.Build("level3", "Rock", output));
            // The first segment must be a root: an extra leading segment is refused just like a
            // missing root.
            Assert.Throws<InvalidDataException>(() => builder.Build("level3", "Elsewhere/Props/Rock", output));
            // MissingClasses reports an absent path as the single entry "not found" instead of
            // throwing.
            Assert.Equal(new[] { "not found" }, builder.MissingClasses("level3", "Props/NoSuchRock"));
            Assert.Throws<InvalidDataException>(() => builder.BuildPruned("level3", "NoEnvironment", EnvironmentDonor.KeepChildren, "Season", output));
            Assert.Contains("nothing holding a NoSuchScript",
                Assert.Throws<InvalidDataException>(() => builder.BuildScriptHolder("level3", "NoSuchScript", true, output)).Message);
            // Texture names match whole and exactly: same length, last letter different.
            Assert.Contains("No texture called tex_ground_grass_x",
                Assert.Throws<InvalidDataException>(() => builder.BuildTexturePointer("level3", "tex_ground_grass_x", output)).Message);
            // Matching is case-sensitive: the upper-case spelling of an existing name is refused.
            Assert.Throws<InvalidDataException>(() => builder.BuildTexturePointer("level3", "TEX_GROUND_GRASS_D", output));
            Assert.Contains("No shader called Custom/Water/Missing",
                Assert.Throws<InvalidDataException>(() => builder.BuildShaderPointer("Custom/Water/Missing", output)).Message);
            Assert.False(File.Exists(output));
        }

        [Fact]
        public void ClassesTheTemplateLacksAreNamedAndRefused()
        {
            var builder = new BundleBuilder(m_game.DataPath);
            // Unaltered, nothing is missing for Rock, so the renumbered class alone causes the
            // refusal below.
            Assert.Empty(builder.MissingClasses("level3", "Props/Rock"));

            // The mesh renderers of the copy become a class nobody describes.
            string level = AlteredMonsoon("level3_class999", file =>
            {
                // Class 23 is MeshRenderer in Unity's numbering; retyping the type-tree entries
                // makes every such asset read as class 999.
                foreach (TypeTreeType type in file.Metadata.TypeTreeTypes.Where(t => t.TypeId == 23)) type.TypeId = 999;
            });
            // Build refuses an unknown class with NotSupportedException, not the
            // InvalidDataException used for what the level lacks.
            Assert.Equal(new[] { "class 999" }, builder.MissingClasses(level, "Props/Rock"));
            string output = Path.Combine(m_scratch, "rock");
            Assert.Contains("can't describe yet: 999",
                Assert.Throws<NotSupportedException>(() => builder.Build(level, "Props/Rock", output)).Message);
            Assert.False(File.Exists(output));
        }

        [Fact]
        public void ScriptsWhoseDescriptionMisreadsTheirDataAreRefused()
        {
            var builder = new BundleBuilder(m_game.DataPath);
            string output = Path.Combine(m_scratch, "source");
            // The unaltered level builds with scripts, so the refusal below comes from the
            // padding; deleting the output lets the last check see only the failed build.
            Assert.True(builder.BuildScriptHolder("level3", "WaterSource", false, output).Scripts > 0);
            File.Delete(output);

            // Four more bytes after each script's data than its fields account for.
            string level = AlteredMonsoon("level3_padded", file =>
            {
                // Class 114 is MonoBehaviour. The reader is placed at each script's absolute
                // offset, its ByteSize bytes are read and four zero bytes appended, so a 40-byte
                // script becomes 44 while its description still reads 40.
                foreach (AssetFileInfo info in file.AssetInfos.Where(i => i.TypeId == 114))
                {
                    file.Reader.Position = info.GetAbsoluteByteOffset(file);
                    info.SetNewData(file.Reader.ReadBytes((int)info.ByteSize).Concat(new byte[4]).ToArray());
                }
            });
            Assert.Contains("A script's description gives",
                Assert.Throws<NotSupportedException>(() => builder.BuildScriptHolder(level, "WaterSource", false, output)).Message);
            Assert.False(File.Exists(output));
        }

        [Fact]
        public void ObjectOneBelongsToTheBundleRecord()
        {
            // The game's files leave id 1 free, as Unity's levels keep it for settings; in the copy, the last
            // component of Rock takes it, with the pointer from its GameObject.
            string level = AlteredMonsoon("level3_one", file =>
            {
                AssetFileInfo rock = file.AssetInfos.Single(i => i.TypeId == 1 && Read(file, i)["m_Name"].AsString == "Rock");
                AssetTypeValueField value = Read(file, rock);
                // The PPtr in the last entry of the GameObject's component list; its old path id
                // is still in place here.
                AssetTypeValueField last = value["m_Component.Array"].Children.Last()["component.m_PathID"];
                // The component asset is found and renumbered by the old id first, and only then
                // is the pointer set to 1, so the GameObject still points at its component.
                file.AssetInfos.Single(i => i.PathId == last.AsLong).PathId = 1;
                last.AsLong = 1;
                rock.SetNewData(value.WriteToByteArray());
            });

            string output = Path.Combine(m_scratch, "one");
            Assert.Contains("holds object 1",
                Assert.Throws<NotSupportedException>(() => new BundleBuilder(m_game.DataPath).Build(level, "Props/Rock", output)).Message);
            Assert.False(File.Exists(output));
        }

        [Fact]
        public void AKeptHolderUnderAnotherKeptHolderStaysUnderIt()
        {
            // In the copy, Summer hangs under Winter; its season comes first in the level's list.
            string level = AlteredMonsoon("level3_nested", file =>
            {
                // Class 4 is Transform; transformOf follows each transform's m_GameObject pointer
                // to its GameObject and picks the one with the name, so each name must sit on
                // exactly one transform.
                Func<string, AssetFileInfo> transformOf = name => file.AssetInfos.Where(i => i.TypeId == 4).Single(i =>
                    Read(file, file.AssetInfos.Single(g => g.PathId == Read(file, i)["m_GameObject.m_PathID"].AsLong))["m_Name"].AsString == name);
                AssetFileInfo summer = transformOf("Summer"), winter = transformOf("Winter"), seasons = transformOf("Seasons");
                AssetTypeValueField value = Read(file, summer);
                // The move is kept consistent on all three sides: Summer's m_Father, the Seasons
                // child list it leaves and the Winter child list it joins.
                value["m_Father.m_PathID"].AsLong = winter.PathId;
                summer.SetNewData(value.WriteToByteArray());
                value = Read(file, seasons);
                AssetTypeValueField moved = value["m_Children.Array"].Children.Single(c => c["m_PathID"].AsLong == summer.PathId);
                value["m_Children.Array"].Children.Remove(moved);
                seasons.SetNewData(value.WriteToByteArray());
                value = Read(file, winter);
                value["m_Children.Array"].Children.Add(moved);
                winter.SetNewData(value.WriteToByteArray());
            });

            string output = Path.Combine(m_scratch, "nested");
            new BundleBuilder(m_game.DataPath).BuildPruned(level, "Environment", EnvironmentDonor.KeepChildren, "Season", output);
            // The root lists the kept children and Winter, and Summer only through Winter.
            var manager = new AssetsManager();
            BundleFileInstance bundle = manager.LoadBundleFile(output);
            AssetsFile built = manager.LoadAssetsFileFromBundle(bundle, bundle.file.BlockAndDirInfo.DirectoryInfos[0].Name).file;
            // The root is the one transform whose father's path id is 0; Single fails if the
            // bundle holds more than one.
            AssetTypeValueField root = built.AssetInfos.Where(i => i.TypeId == 4).Select(i => Read(built, i)).Single(t => t["m_Father.m_PathID"].AsLong == 0);
            // With, say, three names in KeepChildren the root must list four children; Summer hung
            // directly under the root as well would make it five.
            Assert.Equal(EnvironmentDonor.KeepChildren.Length + 1, root["m_Children.Array"].Children.Count);
        }

        private static string CacheFile(string scene, string path)
        {
            // FileFor is private and static, so it is called by name through reflection.
            return (string)typeof(AssetCache).GetMethod("FileFor", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { scene, path });
        }

        [Fact]
        public void FailedPieceIsNotTriedAgainWhileItsMarkerStays()
        {
            Assert.NotEmpty(Region.All);
            RegionManifest.PropReference door = Region.All[0].Manifest.doorModel ?? RegionManifest.DefaultDoorModel;
            string file = CacheFile(door.scene, door.path);
            string marker = file + ".failed";
            try
            {
                if (File.Exists(file)) File.Delete(file);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // The piece is removed and a marker with known text is left at the piece's path
                // plus ".failed".
                File.WriteAllText(marker, "an earlier failure");
                AssetCache.BuildMissing();
                Assert.False(File.Exists(file));
                // The marker keeps its text, so BuildMissing neither retried the piece nor rewrote
                // the marker.
                Assert.Equal("an earlier failure", File.ReadAllText(marker));
                Assert.False(AssetCache.Has(door.scene, door.path));

                // Without its marker the piece is tried again.
                File.Delete(marker);
                AssetCache.BuildMissing();
                // Either outcome is accepted: the piece builds, or it fails again and a marker
                // appears.
                Assert.True(File.Exists(file) || File.Exists(marker));
            }
            finally
            {
                // The game is shared by the whole collection, so a missing piece is rebuilt here,
                // with no marker in the way, for the tests that follow.
                if (!File.Exists(file))
                {
                    if (File.Exists(marker)) File.Delete(marker);
                    AssetCache.BuildMissing();
                }
            }
        }
    }
}
