/*
 * Drives a game session from text commands. Start loads the plug-ins once and snapshots the
 * objects that exist afterwards. On every call it releases held keys, destroys any newer root
 * objects, begins a run with Sukuna and spawns one enemy dummy. Execute splits a line into a
 * command word and its arguments, and Perform acts on the game through simulated keys, run calls
 * and catalog calls, each followed by Engine.Frame so the reply reflects at least one frame. The
 * static log, snapshot and held keys outlive a Session, so a later Start reuses the loaded
 * plug-ins instead of adding them again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using RoR2;
using RoR2.ContentManagement;
using RoR2.UI;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SukunaHost
{
    /// <summary>The loader's and the game's part: starts the plug-ins and a run, then runs commands.</summary>
    public sealed class Session
    {
        /// <summary>
        /// Friendly names for the skill keys; Key falls back to KeyCode's own names for anything
        /// else, so "press jump" and "press Space" hold the same key.
        /// </summary>
        private static readonly Dictionary<string, KeyCode> Buttons = new Dictionary<string, KeyCode>
        {
            ["primary"] = KeyCode.Mouse0, ["secondary"] = KeyCode.Mouse1, ["utility"] = KeyCode.LeftShift,
            ["special"] = KeyCode.R, ["sprint"] = KeyCode.LeftControl, ["jump"] = KeyCode.Space
        };

        /// <summary>
        /// Static so it gathers console output across every Session; Start hooks it in only on the
        /// first call.
        /// </summary>
        private static readonly StringWriter log = new StringWriter();
        /// <summary>
        /// Null until the plug-ins are loaded; after that, the set of objects that existed then,
        /// which Start keeps while clearing a run.
        /// </summary>
        private static HashSet<GameObject> loaded;
        /// <summary>
        /// Keys put down through "press" and not yet released, kept static so the next Start can
        /// let them go.
        /// </summary>
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();

        /// <summary>
        /// Every enemy spawned in this session, the first dummy included; entries become Unity-null
        /// once destroyed, which Status and hurt test for.
        /// </summary>
        private readonly List<CharacterBody> enemies = new List<CharacterBody>();
        /// <summary>
        /// Extra players only; the local player is number 1, so players[0] is player 2 in replies
        /// and in hurt.
        /// </summary>
        private readonly List<CharacterMaster> players = new List<CharacterMaster>();
        /// <summary>
        /// Kept normalized and applied again after any respawn, because a new body comes with its
        /// own InputBankTest.
        /// </summary>
        private Vector3 aim = Vector3.forward;

        /// <summary>
        /// The local player's current body, taken fresh on each read; it can be Unity-null while
        /// the player is dead.
        /// </summary>
        public CharacterBody Player => PlayerCharacterMasterController.instances[0].master.GetBody();

        public IReadOnlyList<CharacterBody> Enemies => enemies;

        /// <summary>Everything printed since the plug-ins were loaded.</summary>
        public static string Log => log.ToString();

        /// <summary>Loads the plug-ins once, as the loader does: the core and the Sukuna plug-in in
        /// dependency order, then their content. Then starts a run with Sukuna as the local player
        /// and an enemy dummy ahead, clearing what an earlier run left.</summary>
        public static Session Start()
        {
            if (loaded == null)
            {
                // Done only once, so tees never stack: from here on every console write also lands
                // in log.
                System.Console.SetOut(new Tee(System.Console.Out, log));
                GameObject loader = new GameObject("BepInEx_Manager");
                loader.AddComponent<GojoSatoruMod.Plugin>();
                loader.AddComponent<GojoSatoruMod.Sukuna.SukunaPlugin>();
                ContentManager.Load();
                // One frame lets the plug-ins run their start-up before the snapshot, so their
                // objects count as loaded.
                Engine.Frame();
                loaded = new HashSet<GameObject>(Object.FindObjectsOfType<GameObject>());
            }
            foreach (KeyCode key in held) Input.SetKey(key, false);
            held.Clear();
            // Only root objects are destroyed, and their children go with them; the truth test
            // skips anything already destroyed.
            foreach (GameObject left in Object.FindObjectsOfType<GameObject>())
                if (left && !left.transform.parent && !loaded.Contains(left)) Object.DestroyImmediate(left);
            SurvivorDef survivor = SurvivorCatalog.FindSurvivorDef("RyomenSukuna");
            // Stops here when no survivor was registered under this name.
            if (survivor == null)
                throw new InvalidOperationException("Sukuna was not registered");
            Run.Begin(survivor);
            Session session = new Session();
            // The dummy sits 3 units along z, which the default forward aim points at.
            session.enemies.Add(Run.instance.SpawnEnemy(new Vector3(0f, 0f, 3f)));
            Engine.Frame();
            // The body exists only after the frame, so aim is applied second.
            session.Aim(session.aim);
            return session;
        }

        /// <summary>Runs one command line and returns the reply.</summary>
        public string Execute(string line)
        {
            // A null separator splits on any whitespace; for "console give_item x 2", words[0] is
            // "console" and rest is "give_item x 2".
            string[] words = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return "";
            string rest = words.Length > 1 ? line.Trim().Substring(words[0].Length).Trim() : "";
            // Only these exception types become a reply. A missing argument shows as
            // IndexOutOfRangeException and a bad number as FormatException. An unknown key or an
            // out-of-range player index shows as ArgumentException, since
            // ArgumentOutOfRangeException derives from it. Anything else propagates.
            try { return Perform(words, rest); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is OverflowException)
            {
                return "can't run '" + line.Trim() + "': " + e.Message;
            }
        }

        private string Perform(string[] words, string rest)
        {
            switch (words[0])
            {
                // The key name is the whole rest of the line; press and release also keep held up
                // to date so Start can undo them.
                case "press": held.Add(Key(rest)); Input.SetKey(Key(rest), true); Engine.Frame(); return "pressed " + rest;
                case "release": held.Remove(Key(rest)); Input.SetKey(Key(rest), false); Engine.Frame(); return "released " + rest;
                // Down on one frame and up on the next, so the game sees a single press; the key
                // is not recorded in held.
                case "tap":
                    Input.SetKey(Key(rest), true);
                    Engine.Frame();
                    Input.SetKey(Key(rest), false);
                    Engine.Frame();
                    return "tapped " + rest;
                // Arguments are read in invariant culture, so "wait 0.5" means half a second in
                // any locale.
                case "wait": Engine.Run(Number(words[1])); return "waited " + words[1] + " s";
                case "aim": Aim(Vector(words, 1)); return "aiming " + aim;
                case "enemy":
                    enemies.Add(Run.instance.SpawnEnemy(Vector(words, 1)));
                    Engine.Frame();
                    return "enemy at " + Vector(words, 1);
                // Words 1 and 2 are the slot and the variant. The body respawns, so the stored aim
                // is applied to the new one.
                case "loadout":
                    Run.instance.SetPlayerSkillVariant(int.Parse(words[1], CultureInfo.InvariantCulture), uint.Parse(words[2], CultureInfo.InvariantCulture));
                    Engine.Frame();
                    Aim(aim);
                    return "loadout " + words[1] + " = " + words[2] + ", respawned";
                case "stage":
                    Run.instance.AdvanceStage();
                    Engine.Frame();
                    Aim(aim);
                    return "stage " + (Run.instance.stageClearCount + 1);
                case "console": RoR2.Console.Run(rest); Engine.Frame(); return "ran " + rest;
                // Word 1 names the survivor and words 2 to 4 give its position; after the first
                // add Count is 1, so it is reported as player 2.
                case "player":
                    SurvivorDef survivor = SurvivorCatalog.FindSurvivorDef(words[1]) ?? throw new ArgumentException("no survivor " + words[1]);
                    players.Add(Run.instance.AddPlayer(survivor, Vector(words, 2)));
                    Engine.Frame();
                    return "player " + (players.Count + 1) + " " + words[1] + " at " + Vector(words, 2);
                case "hurt":
                    // Word 2 picks the victim: absent or "1" means the local player, and "2" means
                    // players[0]. The attacker is the first enemy still alive, or none.
                    CharacterBody hurt = words.Length > 2 && words[2] != "1" ? players[int.Parse(words[2], CultureInfo.InvariantCulture) - 2].GetBody() : Player;
                    CharacterBody foe = enemies.Find(e => e);
                    // A dead or missing body takes no damage, but the frame still runs.
                    if (hurt) hurt.healthComponent.TakeDamage(new DamageInfo { attacker = foe ? foe.gameObject : null, damage = Number(words[1]) });
                    Engine.Frame();
                    return "hurt " + words[1];
                case "item":
                    // Only these two items can be given, and the name must match the ItemDef name
                    // exactly.
                    ItemDef item = Array.Find(new[] { RoR2Content.Items.SecondarySkillMagazine, MahoragaItem.Def }, i => i.name == words[1])
                        ?? throw new ArgumentException("no item " + words[1]);
                    Player.master.inventory.GiveItem(item, int.Parse(words[2], CultureInfo.InvariantCulture));
                    Engine.Frame();
                    return "gave " + words[2] + " " + words[1];
                case "level":
                    Player.level = Number(words[1]);
                    // Marks the stats dirty so the new level feeds into them when they are
                    // recalculated.
                    Player.MarkAllStatsDirty();
                    Engine.Frame();
                    return "level " + words[1];
                case "ammo": Player.skillLocator.ApplyAmmoPack(); Engine.Frame(); return "picked up an ammo pack";
                // Falls back to "no guide" when the body has no registered character, or that
                // character has no guide.
                case "guide": return JujutsuCharacters.ForBody(Player)?.Guide?.Invoke() ?? "no guide";
                case "status": return Status();
                default: return "unknown command: " + words[0];
            }
        }

        /// <summary>
        /// One line per fact, separated by newlines, with the final newline trimmed.
        /// </summary>
        public string Status()
        {
            StringBuilder text = new StringBuilder();
            CharacterBody body = Player;
            // Status needs a body; while the player is dead, this is all it reports.
            if (!body) return "no body";
            CursedEnergyController energy = body.GetComponent<CursedEnergyController>();
            // Energy reads 0/0 when the body has no CursedEnergyController.
            text.AppendFormat(CultureInfo.InvariantCulture, "health {0:0.#}/{1:0.#} energy {2:0.#}/{3:0.#}\n",
                body.healthComponent.health, body.healthComponent.fullHealth, energy ? energy.Current : 0f, energy ? energy.Maximum : 0f);
            foreach (GenericSkill skill in body.GetComponents<GenericSkill>())
                text.AppendFormat(CultureInfo.InvariantCulture, "skill {0} ({1}) stock {2}/{3} cooldown {4:0.##}\n",
                    skill.skillName, skill.skillDef ? skill.skillDef.skillName : "-", skill.stock, skill.maxStock, skill.cooldownRemaining);
            foreach (EntityStateMachine machine in body.GetComponents<EntityStateMachine>())
                text.AppendFormat("machine {0}: {1}\n", machine.customName, machine.state?.GetType().Name ?? "-");
            var strip = body.GetComponent<IJujutsuSkillStrip>();
            // The loop runs only when the body offers a skill strip.
            for (int i = 0; strip != null && i < strip.StripSlotCount; i++)
            {
                JujutsuStripSlot slot = strip.GetStripSlot(i);
                text.AppendFormat("strip {0} {1} stock {2} {3}{4}\n", slot.Bind, slot.ShortName, slot.StockText ?? "-",
                    slot.Available ? "ready" : "not ready", slot.OverlayText != null ? " overlay " + slot.OverlayText : "");
            }
            // Looked up by name among all transforms of the first HUD, inactive ones included.
            Transform gauge = Array.Find(HUD.readOnlyInstanceList[0].GetComponentsInChildren<Transform>(true), t => t.name == "SukunaTorrentGauge");
            // The gauge counts as shown when its CanvasGroup is visible. Its fill is the water
            // width over the backing width, so 60 over 200 prints 0.3.
            if (gauge && gauge.GetComponent<CanvasGroup>().alpha > 0f)
                text.AppendFormat(CultureInfo.InvariantCulture, "torrent gauge shown fill {0:0.##}\n",
                    ((RectTransform)gauge.Find("Water")).sizeDelta.x / ((RectTransform)gauge.Find("Backing")).sizeDelta.x);
            else text.Append("torrent gauge hidden\n");
            // Numbered from 2 to match the player command; a missing or dead body prints "dead".
            for (int i = 0; i < players.Count; i++)
            {
                HealthComponent other = players[i].GetBody() ? players[i].GetBody().healthComponent : null;
                text.AppendFormat(CultureInfo.InvariantCulture, "player {0} {1} {2}\n", i + 2, players[i].bodyPrefab.GetComponent<CharacterBody>().GetDisplayName(),
                    other && other.alive ? string.Format(CultureInfo.InvariantCulture, "{0:0.#}/{1:0.#}", other.health, other.fullHealth) : "dead");
            }
            // A destroyed enemy prints 0/0 dead.
            foreach (CharacterBody enemy in enemies)
                text.AppendFormat(CultureInfo.InvariantCulture, "enemy {0:0.#}/{1:0.#}{2}\n",
                    enemy ? enemy.healthComponent.health : 0f, enemy ? enemy.healthComponent.fullHealth : 0f, enemy && enemy.healthComponent.alive ? "" : " dead");
            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// The stored aim is updated even when there is no body, so the next respawn picks it up.
        /// </summary>
        private void Aim(Vector3 direction)
        {
            aim = direction.normalized;
            if (Player) Player.GetComponent<InputBankTest>().aimDirection = aim;
        }

        /// <summary>
        /// Copies each character and string to both writers; the other TextWriter overloads reach
        /// these two through the base class.
        /// </summary>
        private sealed class Tee : TextWriter
        {
            private readonly TextWriter first, second;
            public Tee(TextWriter first, TextWriter second) { this.first = first; this.second = second; }
            public override Encoding Encoding => first.Encoding;
            public override void Write(char value) { first.Write(value); second.Write(value); }
            public override void Write(string value) { first.Write(value); second.Write(value); }
        }

        /// <summary>
        /// Friendly names come first, then a case-insensitive KeyCode name, so "q" gives KeyCode.Q;
        /// any other name throws ArgumentException.
        /// </summary>
        private static KeyCode Key(string name) =>
            Buttons.TryGetValue(name, out KeyCode key) ? key : (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        /// <summary>
        /// Reads three consecutive words starting at index from: Vector(words, 2) reads words 2, 3
        /// and 4.
        /// </summary>
        private static Vector3 Vector(string[] words, int from) => new Vector3(Number(words[from]), Number(words[from + 1]), Number(words[from + 2]));
    }
}
