/*
 * Checks that the imported Sukuna model replaces the mercenary look on the body and on the menu
 * display. It also checks that a missing or broken model file rolls back to the mercenary, and
 * covers the Heian arm servo, the Heian stature, the blade trails and the ability visuals. Most
 * tests run in process through Session.Start and read the shared Session.Log. Tests that need
 * different asset files use RunHost instead, which starts a separate host process on a temporary
 * copy of the plug-in folder and returns its standard output. Bone looks a transform up by name,
 * inactive children included, and the other tests use it to reach parts of the rig.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Sukuna.Visuals;
using GojoSatoruMod.Visuals;
using RoR2;
using SukunaHost;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Sukuna.Tests
{
    public class ModelTests
    {
        [Fact]
        public void PlaceholderModelReplacesTheMercLookWithOneSkinPerOutfit()
        {
            // The rig line is written while the session starts, so it is already in the log here;
            // its renderers=6 matches the six base renderer infos checked below.
            Session session = Session.Start();
            Assert.Contains("model: rig applied prefab=RyomenSukunaBody bones=88 renderers=6 meshParts=6 anim=native_mixamo", Session.Log);
            Transform model = session.Player.modelLocator.modelTransform;
            // The mercenary mesh is disabled but left in place, so Bone still finds it and its
            // renderer can be inspected.
            Assert.False(Bone(model, "MercMesh").GetComponent<SkinnedMeshRenderer>().enabled);
            GameObject imported = Bone(model, "SukunaImportedModel").gameObject;
            Assert.NotNull(imported.GetComponent<SukunaHeianArms>());
            Assert.NotNull(imported.GetComponent<SukunaBladeTrail>());
            Assert.Equal(6, model.GetComponent<CharacterModel>().baseRendererInfos.Length);
            // Skin order matters: PassiveTests expects currentSkinIndex 2 once Heian is taken,
            // which is skinSukunaHEIAN in this list.
            Assert.Equal(new[] { "skinSukunaDEFAULT", "skinSukunaSHIRTLESS", "skinSukunaHEIAN", "skinSukunaSHINJUKU", "skinSukunaSENDAI" },
                model.GetComponent<ModelSkinController>().skins.Select(s => s.name));
        }

        [Fact]
        public void MenuDisplayWearsTheImportedModel()
        {
            Session.Start();
            // The display prefab comes from the survivor catalog, and its rig line names
            // RyomenSukunaDisplay rather than the body prefab.
            GameObject display = SurvivorCatalog.FindSurvivorDef("RyomenSukuna").displayPrefab;
            Assert.Contains("model: rig applied prefab=RyomenSukunaDisplay", Session.Log);
            Assert.NotNull(Bone(display.transform, "SukunaImportedModel"));
            Assert.False(Bone(display.transform, "MercMesh").GetComponent<SkinnedMeshRenderer>().enabled);
            Assert.NotNull(display.GetComponent<NoItemDisplaysController>());
        }

        [Fact]
        public void MissingModelFileFallsBackToTheMercOnBodyAndDisplay()
        {
            // Only sukuna.model is deleted from the copy; the rest of the assets stay, so the
            // warning and the two per-prefab fallback lines come from that one missing file.
            string log = RunHost(assets => File.Delete(Path.Combine(assets, "sukuna.model")), "tap primary\nwait 1\nstatus\n");
            Assert.Contains("[Warning:Satoru Gojo] model: data file missing", log);
            Assert.Contains("model: data load failed prefab=RyomenSukunaBody fallback=Mercenary", log);
            Assert.Contains("model: data load failed prefab=RyomenSukunaDisplay fallback=Mercenary", log);
            Assert.DoesNotContain("rig applied", log);
            // After falling back on both prefabs, the plug-in still reports itself loaded.
            Assert.Contains("Ryomen Sukuna 1.4.4 loaded", log);
            Assert.DoesNotContain("enemy 80/80", log);
        }

        [Theory]
        [InlineData("version", "InvalidDataException: Unsupported Sukuna model version 3.")]
        [InlineData("texture", "InvalidDataException: Sukuna texture could not be decoded: bad.png")]
        [InlineData("vertex", "InvalidDataException: Sukuna mesh Body has an unsafe vertex 1.")]
        public void BrokenModelIsRolledBackAndLogged(string fault, string reason)
        {
            // Each fault changes one argument of Model. "version" writes version 3 and gives
            // "Unsupported Sukuna model version 3". "vertex" puts the second corner at x = 25
            // instead of 1, so vertex index 1 is the unsafe one. "texture" names bad.png, which is
            // written as plain text and cannot be decoded.
            string log = RunHost(assets =>
            {
                File.WriteAllBytes(Path.Combine(assets, "sukuna.model"), Model("mixamorig:Hips", fault == "texture" ? "bad.png" : "",
                    fault == "version" ? 3 : 2, fault == "vertex" ? 25f : 1f));
                File.WriteAllText(Path.Combine(assets, "sukuna", "bad.png"), "not an image");
            }, "status\n");
            Assert.Contains("[Error  :Satoru Gojo] model: build failed ex=System.IO." + reason, log);
            // Split returns one more piece than there are matches, so this requires exactly two
            // build failures; the missing-file test likewise logs one line for the body and one
            // for the display.
            Assert.Equal(2, log.Split("model: build failed").Length - 1);
            Assert.DoesNotContain("rig applied", log);
            // The blade trail is never built once the model is rolled back.
            Assert.DoesNotContain("blade trail: built", log);
            Assert.Contains("Ryomen Sukuna 1.4.4 loaded", log);
        }

        [Fact]
        public void SkinIconThatFailsToDecodeGivesTheMercLookBack()
        {
            // The broken icon is written into the shared output folder rather than a RunHost copy,
            // so finally must delete it before later tests load the skins.
            string icon = Path.Combine(Path.GetDirectoryName(typeof(Session).Assembly.Location), "assets", "sukuna", "skin-default.png");
            File.WriteAllText(icon, "not an image");
            try
            {
                Session.Start();
                // A fresh clone of MercBody gives Apply a body that the session has not already
                // converted; Apply returns false when the build throws.
                GameObject body = R2API.PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/MercBody"), "IconTestBody");
                Assert.False(SukunaImportedModel.Apply(body));
                Assert.Contains("model: build failed ex=System.IO.InvalidDataException: Sukuna texture could not be decoded: skin-default.png", Session.Log);
                Transform model = body.GetComponent<ModelLocator>().modelTransform;
                Assert.True(Bone(model, "MercMesh").GetComponent<SkinnedMeshRenderer>().enabled);
                // After the rollback, every base renderer info must still point at a live
                // renderer; Unity's bool conversion is false for a destroyed one.
                Assert.All(model.GetComponent<CharacterModel>().baseRendererInfos, info => Assert.True(info.renderer));
            }
            finally
            {
                File.Delete(icon);
            }
        }

        [Fact]
        public void HeianArmsFollowTheUpperArmsOnlyInTheHeianOutfitAndTheRecipeOfEachState()
        {
            Session session = Session.Start();
            // The log reports every finger on both the imported and the host rig as linked, out of
            // 30, with six poses and one host pose.
            Assert.Contains("heian: servo linked arms=8 fingers=30/30 hostFingers=30/30 poses=6 hostPoses=1", Session.Log);
            Transform upper = Bone(session.Player.transform, "mixamorig:LeftArm");
            Transform lower = Bone(session.Player.transform, "heian:ArmB.L");
            Quaternion rest = lower.rotation;
            // The upper arm is turned 60 degrees about z. Outside the Heian outfit the lower arm
            // must stay at rest, to one decimal place of a degree.
            upper.localRotation *= Quaternion.Euler(0f, 0f, 60f);
            session.Execute("wait 0.5");
            Assert.Equal(0f, Quaternion.Angle(rest, lower.rotation), 1);
            session.Execute("console jjk_heian now");
            // With the 0.15 gain, a 60 degree turn of the upper arm gives 9 degrees on the lower
            // pair, hence the 8 to 10 window.
            session.Execute("wait 0.5");
            // Standing, the lower pair hangs and follows the upper arms with a gain of 0.15.
            Assert.InRange(Quaternion.Angle(rest, lower.rotation), 8f, 10f);

            // Casts are made free so that no skill below is refused for lack of cursed energy.
            session.Player.GetComponent<CursedEnergyController>().FreeCasts = true;
            // Status marks the log length, runs the commands and then a status query, and returns
            // only the log text written since the mark.
            string Status(params string[] commands)
            {
                int from = Session.Log.Length;
                foreach (string command in commands.Append("console jjk_heian_arms status")) session.Execute(command);
                return Session.Log.Substring(from);
            }
            // An explicit status is issued before "bold", so the slice holds two Run lines: one
            // with the Hang attractor and one with Run/bold and Guard.
            string log = Status("press W", "wait 0.5", "console jjk_heian_arms status", "console jjk_heian_arms bold", "wait 0.1");
            Assert.Contains("pose=Run recipe=[Run mode=clone attractor=Hang", log);
            Assert.Contains("pose=Run recipe=[Run/bold mode=clone attractor=Guard", log);
            // "wild" is rejected with the usage message, and "safe" returns to the default recipe;
            // after releasing W, the primary tap shows Punch with the Rest attractor.
            log = Status("console jjk_heian_arms wild", "console jjk_heian_arms safe", "release W", "tap primary", "wait 0.1");
            Assert.Contains("jjk_heian_arms: give safe, bold or status", log);
            Assert.Contains("pose=Punch recipe=[Punch mode=clone attractor=Rest", log);
            // Each skill is expected to switch the recipe from clone mode to hold mode, with its
            // own table name.
            Assert.Contains("pose=Cleave recipe=[Cleave mode=hold table=Channel", Status("wait 1.5", "tap secondary", "wait 0.2"));
            Assert.Contains("pose=Fuga recipe=[Fuga mode=hold table=Kindle", Status("wait 1", "tap special", "wait 0.5"));
            Assert.Contains("pose=Domain recipe=[Domain mode=hold table=Shrine", Status("wait 3", "tap V", "wait 0.5"));
        }

        [Theory]
        [InlineData("heian-poses.txt", "", "heian: poses missing file=heian-poses.txt fallback=clone_all")]
        [InlineData("heian-host.txt", "", "heian: host poses missing file=heian-host.txt fallback=host_plays_clip")]
        [InlineData("heian-poses.txt", "Hang heian:ArmB.L 0 0 0 1", "heian: table missing name=Hang use=Rest rows=37/38")]
        public void MissingPoseFileOrIncompleteTableIsSetAsideWithAWarning(string file, string droppedLine, string warning)
        {
            // An empty droppedLine deletes the file. Otherwise the file is rewritten without that
            // exact line, so one of 38 Hang rows goes missing (37/38) and Hang falls back to Rest.
            string log = RunHost(assets =>
            {
                string path = Path.Combine(assets, "sukuna", file);
                if (droppedLine == "") File.Delete(path);
                else File.WriteAllLines(path, File.ReadAllLines(path).Where(line => line != droppedLine));
            }, "wait 0.5\n");
            Assert.Contains("[Warning:Satoru Gojo] " + warning, log);
            // In each case the servo still binds to the body.
            Assert.Contains("heian: servo bound root=RyomenSukunaBody", log);
        }

        [Fact]
        public void HeianStatureScalesOnlyTheHeianOutfitAndAtMostTwice()
        {
            Session session = Session.Start();
            Transform imported = Bone(session.Player.transform, "SukunaImportedModel");
            // The config value is static and shared by all tests, so it is saved here and restored
            // in finally.
            float scale = JujutsuConfig.SukunaHeianScale.Value;
            try
            {
                // With 5 requested, the scale stays at 1.27 outside Heian. In Heian it is 2.54,
                // which is 1.27 × 2, the two-fold cap. Switching back with jjk_meguna returns it
                // to 1.27.
                JujutsuConfig.SukunaHeianScale.Value = 5f;
                session.Execute("wait 0.1");
                Assert.Equal(1.27f, imported.localScale.y, 3);
                session.Execute("console jjk_heian now");
                session.Execute("wait 0.1");
                Assert.Equal(2.54f, imported.localScale.y, 3);
                session.Execute("console jjk_meguna");
                session.Execute("wait 0.1");
                Assert.Equal(1.27f, imported.localScale.y, 3);
            }
            finally
            {
                JujutsuConfig.SukunaHeianScale.Value = scale;
            }
        }

        [Fact]
        public void BladeTrailLightsWithTheSkateChargeAndGoesOutWhenStill()
        {
            Session session = Session.Start();
            // The search includes inactive children, so the trails are counted even while they are
            // hidden.
            TrailRenderer[] trails = session.Player.GetComponentsInChildren<TrailRenderer>(true);
            Assert.Equal(6, trails.Length);
            // C enters the stance and W starts skating. At 0.2 s no trail emits yet, and all six
            // do by 1.2 s.
            session.Execute("tap C");
            session.Execute("press W");
            session.Execute("wait 0.2");
            Assert.DoesNotContain(trails, t => t.emitting);
            session.Execute("wait 1");
            Assert.All(trails, t => Assert.True(t.emitting));
            // At full charge the haze is 2.3 times the full width, in world units whatever the rig's scale.
            session.Execute("wait 2.5");
            // 0.1725 divided by 2.3 gives a full width of 0.075 world units.
            Assert.Equal(0.1725f, trails.Max(t => t.widthMultiplier), 3);
            session.Execute("release W");
            session.Execute("wait 1.5");
            Assert.DoesNotContain(trails, t => t.emitting);
        }

        [Fact]
        public void AbilityVisualsAreBuiltAndRetiredWithoutError()
        {
            Session session = Session.Start();
            // The final check looks only at log text written after this mark.
            int from = Session.Log.Length;
            session.Execute("console jjk_heian now");
            session.Execute("tap special");
            session.Execute("wait 0.5");
            // One Fuga projectile is in flight at 0.5 s. By 2 s explosions and a single pillar
            // exist, and by 14 s every explosion visual is gone.
            Assert.Single(Object.FindObjectsOfType<RuntimeFugaProjectileVisual>());
            session.Execute("wait 1.5");
            Assert.NotEmpty(Object.FindObjectsOfType<RuntimeFugaExplosionVisual>());
            Assert.Single(Object.FindObjectsOfType<RuntimeFugaPillar>());
            session.Execute("wait 12");
            Assert.Empty(Object.FindObjectsOfType<RuntimeFugaExplosionVisual>());

            // Changing the special to loadout variant 1 gives the lattice cut, whose object exists
            // at 1.8 s and is removed within two more seconds.
            session.Execute("loadout 3 1");
            session.Execute("tap special");
            session.Execute("wait 1.8");
            Assert.Contains(Object.FindObjectsOfType<GameObject>(), g => g.name == "SukunaLatticeCut");
            session.Execute("wait 2");
            Assert.DoesNotContain(Object.FindObjectsOfType<GameObject>(), g => g.name == "SukunaLatticeCut");

            // A fresh session runs the domain; its shrine visual has to be gone within 40 s.
            session = Session.Start();
            session.Execute("tap V");
            session.Execute("wait 1");
            Assert.Single(Object.FindObjectsOfType<RuntimeMalevolentShrineVisual>());
            session.Execute("wait 40");
            Assert.Empty(Object.FindObjectsOfType<RuntimeMalevolentShrineVisual>());
            Assert.DoesNotContain("[Error", Session.Log.Substring(from));
        }

        /// <summary>
        /// Returns null when no transform has that name, which is what the Assert.NotNull checks
        /// rely on.
        /// </summary>
        private static Transform Bone(Transform root, string name) =>
            root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

        // One bone, one triangle (the second vertex at x = reach), as the model file lays them out.
        private static byte[] Model(string bone, string texture, int version, float reach)
        {
            // BinaryWriter writes strings with a length prefix and ints as four bytes. The layout
            // is: header, version, a bone count of 1 with the bone's name, -1 and ten floats, then
            // one mesh "Body" with material "Skin", the texture name and a false flag, three
            // vertices, and three indices.
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(Encoding.ASCII.GetBytes("SUKNMDL1"));
            writer.Write(version);
            writer.Write(1);
            writer.Write(bone);
            writer.Write(-1);
            foreach (float value in new[] { 0f, 0f, 0f, 0f, 0f, 0f, 1f, 1f, 1f, 1f }) writer.Write(value);
            writer.Write(1);
            writer.Write("Body");
            writer.Write(0);
            writer.Write("Skin");
            writer.Write(texture);
            writer.Write(false);
            writer.Write(3);
            // Each vertex is written as eight floats, four ints and four floats; only the second
            // corner depends on reach.
            foreach (Vector3 corner in new[] { Vector3.zero, new Vector3(reach, 0f, 0f), Vector3.up })
            {
                foreach (float value in new[] { corner.x, corner.y, corner.z, 0f, 0f, 1f, 0f, 0f }) writer.Write(value);
                foreach (int value in new[] { 0, 0, 0, 0 }) writer.Write(value);
                foreach (float value in new[] { 1f, 0f, 0f, 0f }) writer.Write(value);
            }
            writer.Write(3);
            foreach (int index in new[] { 0, 1, 2 }) writer.Write(index);
            return stream.ToArray();
        }

        // Starts the host in a fresh process from a copy of the plug-in folder whose assets the
        // caller has changed; returns what it printed.
        private static string RunHost(Action<string> changeAssets, string script)
        {
            // Only the listed binaries and the whole assets tree are copied, so changeAssets never
            // touches the shared output folder; the copy is deleted in finally.
            string bin = Path.GetDirectoryName(typeof(Session).Assembly.Location);
            string copy = Directory.CreateTempSubdirectory("sukuna-host").FullName;
            try
            {
                foreach (string file in new[] { "Host.dll", "Host.deps.json", "Host.runtimeconfig.json", "Sukuna.dll", "GameStubs.dll", "CoreStubs.dll" })
                    File.Copy(Path.Combine(bin, file), Path.Combine(copy, file));
                foreach (string file in Directory.GetFiles(Path.Combine(bin, "assets"), "*", SearchOption.AllDirectories))
                {
                    string target = Path.Combine(copy, Path.GetRelativePath(bin, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target);
                }
                // The callback receives the copy's assets path, which is also where "sukuna"
                // subfolder paths are resolved from.
                changeAssets(Path.Combine(copy, "assets"));
                ProcessStartInfo start = new ProcessStartInfo("dotnet", "Host.dll")
                {
                    WorkingDirectory = copy, RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false
                };
                using Process host = Process.Start(start);
                // Closing standard input ends the script, so the host can finish. Output is read
                // to the end before WaitForExit so that a full pipe cannot block the child.
                host.StandardInput.Write(script);
                host.StandardInput.Close();
                string output = host.StandardOutput.ReadToEnd();
                host.WaitForExit();
                return output;
            }
            finally
            {
                Directory.Delete(copy, true);
            }
        }
    }
}
