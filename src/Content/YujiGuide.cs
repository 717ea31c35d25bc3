/*
 * Assembles Yuji Itadori's guide book. Build prepares an energy cost list and a domain
 * description, chains every page into one GuideBook, then adds one moment card for pressing the
 * stamp skill while airborne. Page builders return GuidePage objects whose text uses {Slot}
 * placeholders and {Skill:token} names, with the tokens kept as constants and wrapped by Name.
 * Pages for skills that replace each other carry a predicate from SpecialIs, SecondaryIs or
 * DomainIs, and all three funnel into Holds, which compares the loadout's skill name token with a
 * constant. Those predicates, InFlow and QuakeWaitsForGround read the live CharacterBody through
 * Unity's implicit bool checks, so a missing body or component gives a default answer rather than
 * a null dereference.
 */
using System;
using GojoSatoruMod.Components;
using GojoSatoruMod.Guide;
using RoR2;

namespace GojoSatoruMod.Content
{
    // The codex book for Yuji Itadori.
    internal static class YujiGuide
    {
        // Virtual display names, built with {Skill:SOME_CODE_TOKEN}.
        private const string Primary = "CODEX_YUJI_PRIMARY_NAME";
        /// <summary>
        /// Each token is compared exactly with a SkillDef's skillNameToken in Holds, so a page
        /// gated on a token that matches no registered skill stays hidden whenever the body and its
        /// slot can be read.
        /// </summary>
        private const string Utility = "CODEX_YUJI_UTILITY_NAME";
        private const string Flash = "CODEX_YUJI_FLASH_NAME";
        private const string Soul = "CODEX_YUJI_SOUL_NAME";
        private const string Quake = "CODEX_YUJI_QUAKE_NAME";
        private const string Scissors = "CODEX_YUJI_SCISSORS_NAME";
        private const string Blood = "CODEX_YUJI_BLOOD_NAME";
        private const string Domain = "CODEX_YUJI_DOMAIN_NAME";
        private const string Legacy = "CODEX_YUJI_LEGACY_NAME";
        private const string Reversal = "CODEX_YUJI_REVERSAL_NAME";

        internal static GuideBook Build()
        {
            // Pay pairs a label with a cost; costs reaches the reader only through the shared
            // energy page added in the chain below.
            GuideEnergy costs = GuideEnergy.Of()
                .Pay(Name(Primary), 5f)
                .Pay("a " + Name(Quake) + " pulse", 8f)
                .Pay("your {Special}", 8f);

            // room is used only by the shared domain page near the end of the chain.
            GuideDomain room = GuideDomain.Of(8f).NoWalls();

            GuideBook book = new GuideBook();
            // Both Special pages, both Secondary pages and both Domain pages are always added;
            // their If predicates pick one of each pair, and both of a pair show when no body can
            // be read.
            book.Add(GuideShared.Welcome())
                .Add(AtAGlance())
                .Add(Fist())
                .Add(Moves())
                .Add(GuideShared.Energy(costs).As("energy@3"))
                .Add(CertainFlash())
                .Add(SoulStrike())
                .Add(PiercingBlood())
                .Add(DivergentQuake())
                .Add(ScissorsPage())
                .Add(StoppingRoom())
                .Add(CuttingRoom())
                .Add(GuideShared.Domain(room))
                .Add(Healing())
                .Add(GuideShared.Rct((JujutsuReverseProfile)null));

            // Quake off the ground greys out and does nothing, so this card
            // shows when the player is airborne with a charge ready.
            book.Add(GuideMoment.Of("yuji.quake.air", "yuji.quake@2",
                QuakeWaitsForGround,
                GuideCard.Of("It waits for the ground")
                    .Say("In the air " + Name(Quake) + " greys out and {Secondary} does nothing,"
                        + " costing nothing. Land, then press it.")
                    .At(GuideTarget.Skill(SkillSlot.Secondary))
                    .Teaches(Quake)));

            return book;
        }

        private static GuidePage AtAGlance()
        {
            // The buff icon target takes a lambda, so YujiBuffs.Flow is read each time the target
            // resolves rather than once when the page is built.
            return GuidePage.Of("yuji.different@3", "Yuji at a glance",
                GuideCard.Of("His resource: cursed energy")
                    .Say("Your blue bar is cursed energy. {Primary} and {Utility}" +
                        " are free; {Secondary}, {Special}, {Side1}, {Domain} and {Rct}" +
                        " spend it.")
                    .At(GuideTarget.Energy(GuideBarPart.Blue))
                    .Anchored(typeof(CursedEnergyController)),
                GuideCard.Of("One side key and a dead {Stance}")
                    .Keys(GuideCap.Hold(GuideKey.Ability1), GuideCap.Tap(GuideKey.Secondary),
                        GuideCap.Dead(GuideKey.Ability4))
                    .Say("Hold {Side1} for " + Name(Blood) + ". {Secondary} is " + Name(Quake) +
                        " or " + Name(Scissors) + ", as your loadout picks. {Stance} does" +
                        " nothing on Yuji.")
                    .At(GuideTarget.Strip(GuideKey.Ability1))
                    .Teaches(Blood, Quake, Scissors)
                    .Anchored(typeof(YujiSideSkillController)),
                GuideCard.Of("The flow")
                    .Say("A Black Flash or a kill of yours puts you in the flow: faster" +
                        " attacks and movement, teal fire on your fists.")
                    .At(GuideTarget.BuffIcon("yuji.flow", () => YujiBuffs.Flow))
                    .Do("Get into the flow", InFlow)
                    .Anchored(typeof(YujiVessel), typeof(YujiBuffs)));
        }

        private static GuidePage Fist()
        {
            // Fist, like Moves, PiercingBlood and Healing, has no If predicate, so it shows for
            // every loadout.
            return GuidePage.Of("yuji.fist", "Your fists, on {Primary}",
                GuideCard.Of("One press, two blows")
                    .Keys(GuideCap.Tap(GuideKey.Primary))
                    .Say("{Primary} punches, then a wider cursed-energy blow lands on" +
                        " the same spot a moment later.")
                    .At(GuideTarget.Skill(SkillSlot.Primary))
                    .Teaches(Primary),
                GuideCard.Of("Hold for the combo")
                    .Keys(GuideCap.Hold(GuideKey.Primary), GuideCap.Words("hook, straight, kick").Then)
                    .Say("Hold {Primary} to keep swinging: a right hook, a left straight," +
                        " then a spin kick that reaches a little further.")
                    .At(GuideTarget.Skill(SkillSlot.Primary))
                    .Teaches(Primary));
        }

        private static GuidePage Moves()
        {
            // The second card teaches Flash and Soul together because its text speaks of {Special}
            // whichever of the two is equipped.
            return GuidePage.Of("yuji.moves@2", "The dash",
                GuideCard.Of("Dash down the crosshair")
                    .Keys(GuideCap.Tap(GuideKey.Utility), GuideCap.Words("where you aim").Then)
                    .Say("{Utility} dashes where you aim, up and down too, through every" +
                        " enemy on the line. Aim up to climb a ledge.")
                    .At(GuideTarget.Skill(SkillSlot.Utility))
                    .Teaches(Utility),
                GuideCard.Of("Blows stay level")
                    .Say("{Primary} and {Special} land level at chest height wherever" +
                        " you look. {Utility} reaches above and below.")
                    .Teaches(Primary, Flash, Soul));
        }

        private static GuidePage CertainFlash()
        {
            // The page shows only when the Special slot's skill token is the Flash token, or when
            // the slot cannot be read.
            return GuidePage.Of("yuji.flash", "{Special}: the certain flash",
                GuideCard.Of("A sure Black Flash")
                    .Keys(GuideCap.Tap(GuideKey.Special))
                    .Say("{Special} winds up, then lands a certain Black Flash, a huge" +
                        " hit, just ahead. It costs " + GuideText.Energy(50f) +
                        ", paid at the press.")
                    .At(GuideTarget.Skill(SkillSlot.Special))
                    .Teaches(Flash))
                .If(SpecialIs(Flash));
        }

        private static GuidePage SoulStrike()
        {
            // Gated on the Soul token, the counterpart of the Flash page, so with a readable
            // loadout exactly one of the two shows.
            return GuidePage.Of("yuji.soul", "{Special}: body, then soul",
                GuideCard.Of("Body, then soul")
                    .Keys(GuideCap.Tap(GuideKey.Special))
                    .Say("{Special}: a body blow, then a soul blow on the same spot" +
                        " that always crits, through armour and any block.")
                    .At(GuideTarget.Skill(SkillSlot.Special))
                    .Teaches(Soul),
                GuideCard.Of("It holds them in place")
                    .Say("Both blows stun and throw nothing, so the foe stays put." +
                        " What cannot be stunned, bosses too, is rooted instead.")
                    .Teaches(Soul))
                .If(SpecialIs(Soul));
        }

        private static GuidePage DivergentQuake()
        {
            // The same target is reused by the first and third cards so both point at the
            // Secondary skill icon.
            GuideTarget target = GuideTarget.Skill(SkillSlot.Secondary);
            // This page id is also the second argument of the airborne moment in Build, so
            // renaming one without the other breaks the link between them.
            return GuidePage.Of("yuji.quake@2", "{Secondary}: the stamp",
                GuideCard.Of("Stand and stamp")
                    .Keys(GuideCap.Tap(GuideKey.Secondary))
                    .Say("Stamp the ground: a wave, then a wider one, each stunning all" +
                        " but bosses. You cannot move meanwhile.")
                    .At(target)
                    .Teaches(Quake),
                GuideCard.Of("Straight to the top")
                    .Say("If a wave catches anything, you enter the flow at its" +
                        " strongest, with extra armour.")
                    .At(GuideTarget.BuffIcon("yuji.flow", () => YujiBuffs.Flow))
                    .Teaches(Quake),
                GuideCard.Of("Ground only")
                    .Say("In the air its icon greys out and {Secondary} does nothing," +
                        " costing nothing. Land, then press it.")
                    .At(target)
                    .Teaches(Quake)
                    .Anchored(typeof(GroundedCursedEnergySkillDef)))
                .If(SecondaryIs(Quake));
        }

        private static GuidePage ScissorsPage()
        {
            // Shared by the two tap and hold cards, both pointing at the Secondary icon.
            GuideTarget target = GuideTarget.Skill(SkillSlot.Secondary);
            // Gated on the Scissors token, the counterpart of the Quake page that uses the same
            // slot.
            return GuidePage.Of("yuji.scissors@2", "{Secondary}: the ink cut",
                GuideCard.Of("An X where you look")
                    .Keys(GuideCap.Tap(GuideKey.Secondary), GuideCap.Words("one cut").Then)
                    .Say("Tap {Secondary}: an ink X lands on what you look at, near or" +
                        " far, up or down, and cuts everything in it once.")
                    .At(target)
                    .Teaches(Scissors),
                GuideCard.Of("Tap one, hold both")
                    .Keys(GuideCap.Hold(GuideKey.Secondary), GuideCap.Words("both cuts").Then)
                    .Say("Hold {Secondary} to throw both charges back to back. Kept" +
                        " held, it cuts again as each charge returns, while energy lasts.")
                    .At(target)
                    .Teaches(Scissors),
                GuideCard.Of("It finds the target")
                    .Say("Look near an enemy and the X centres on it. Walls do not stop" +
                        " it.")
                    .Teaches(Scissors))
                .If(SecondaryIs(Scissors));
        }

        private static GuidePage PiercingBlood()
        {
            // The blood lance is on the side strip key, not a locator slot, which is why this page
            // has no If predicate.
            GuideTarget target = GuideTarget.Strip(GuideKey.Ability1);
            const float opening = 0.34f;
            // Derived from opening, so the timeline spans 0.34 × 3 = 1.02: the first zone covers 0
            // to 0.34 and the second covers 0.34 to 1.02.
            const float held = opening * 3f;
            // Marks and zones both start at 0 and meet at opening, so the energy mark and the
            // one-tick zone share the start of the bar.
            return GuidePage.Of("yuji.blood@3", "{Side1}: the blood lance",
                GuideCard.Of("Hold to pour, let go to stop")
                    .Over(new GuideTimeline
                    {
                        Key = GuideKey.Ability1,
                        Length = held,
                        Marks = new[]
                        {
                            new GuideMark(0f, GuideText.Energy(8f)),
                            new GuideMark(opening, "jet fires"),
                        },
                        Zones = new[]
                        {
                            new GuideZone(0f, opening, "let go: one tick", true),
                            new GuideZone(opening, held, GuideText.PerSecond(15f), false),
                        },
                    })
                    .Say("Hold {Side1}: after a short gather, a blood jet fires down the" +
                        " crosshair through every enemy. Sweep your aim to drag it.")
                    .At(target)
                    .Teaches(Blood),
                GuideCard.Of("It runs on the bar")
                    .Say(GuideText.Energy(8f) + " to open, then "
                        + GuideText.PerSecond(15f) + " until you let go or the bar"
                        + " runs dry. You crawl and cannot sprint meanwhile.")
                    .At(GuideTarget.Energy(GuideBarPart.Red))
                    .Teaches(Blood));
        }

        private static GuidePage StoppingRoom()
        {
            // Gated on the Domain token through the side skill controller; the cutting room page
            // is its counterpart.
            return GuidePage.Of("yuji.domain@2", "{Domain}: they stand still",
                GuideCard.Of("A room that stops them")
                    .Keys(GuideCap.Tap(GuideKey.Ability3))
                    .Say("{Domain}: after a cast, a room seals where you stood." +
                        " It deals no damage: every enemy it admits stands still.")
                    .At(GuideTarget.Strip(GuideKey.Ability3))
                    .Teaches(Domain),
                GuideCard.Of("Limited places")
                    .Say("It stops only so many, more each stage cleared. A boss takes"
                        + " the most places" + BossFits() + ".")
                    .Teaches(Domain),
                GuideShared.WallsCard().Teaches(Domain))
                .If(DomainIs(Domain));
        }

        private static GuidePage CuttingRoom()
        {
            // Shows only when the side controller's domain skill carries the Legacy token, or when
            // that skill cannot be read.
            return GuidePage.Of("yuji.legacy@2", "{Domain}: the cutting room",
                GuideCard.Of("A room that cuts")
                    .Keys(GuideCap.Tap(GuideKey.Ability3))
                    .Say("{Domain}: after a cast, a shrine opens where you stood and" +
                        " cuts every enemy inside, in cuts that cannot miss.")
                    .At(GuideTarget.Strip(GuideKey.Ability3))
                    .Teaches(Legacy),
                GuideCard.Of("No walls")
                    .Say("Like the king's own shrine it has no walls: they can walk" +
                        " out, and so can you. It cuts whoever is inside.")
                    .Teaches(Legacy)
                    .Anchored(typeof(YujiLegacyDomainField)))
                .If(DomainIs(Legacy));
        }

        private static GuidePage Healing()
        {
            // Gated on nothing, so every loadout gets this page next to the shared Rct page added
            // at the end of Build.
            return GuidePage.Of("yuji.rct", "His healing, on {Rct}",
                GuideCard.Of("You stand still to heal")
                    .Keys(GuideCap.Hold(GuideKey.Ability5))
                    .Say("Holding {Rct} roots you in place. Yours starts slowly and" +
                        " heals thinly, but its reserve runs deep.")
                    .At(GuideTarget.Strip(GuideKey.Ability5))
                    .Teaches(Reversal)
                    .Anchored(typeof(JujutsuReverseCursed)));
        }

        private static string Name(string token)
        {
            // For example, Name(Quake) returns "{Skill:CODEX_YUJI_QUAKE_NAME}".
            return "{Skill:" + token + "}";
        }

        private static string BossFits()
        {
            // With limit fixed at 2 the method always returns ", so none fits on the first stage".
            int limit = 2;
            if (limit <= 0)
            {
                return string.Empty;
            }
            // Divides limit by 3 and rounds up: limit 2 gives (2 + 2) / 3 = 1, and limit 7 would
            // give 9 / 3 = 3.
            int stages = (limit + 3 - 1) / 3;
            // Counts up to 10 are spelled out with GuideText.Number; anything larger takes the
            // "never" wording.
            if (stages <= 10)
            {
                // A count of 1 takes the first-stage wording, which is the case limit 2 reaches.
                return stages == 1
                    ? ", so none fits on the first stage"
                    : ", so none fits until " + GuideText.Number(stages) + " stages are cleared";
            }
            return ", so none ever fits";
        }

        private static Func<GuideContext, bool> SpecialIs(string token)
        {
            return context =>
            {
                // Each step passes null on when its source is missing, and Holds treats a null
                // slot as a match.
                CharacterBody body = context == null ? null : context.Body;
                SkillLocator locator = body ? body.skillLocator : null;
                return Holds(locator ? locator.special : null, token);
            };
        }

        private static Func<GuideContext, bool> SecondaryIs(string token)
        {
            // Shares SecondaryOf with QuakeWaitsForGround, so both read the same slot from the
            // skill locator.
            return context => Holds(SecondaryOf(context == null ? null : context.Body), token);
        }

        private static Func<GuideContext, bool> DomainIs(string token)
        {
            return context =>
            {
                CharacterBody body = context == null ? null : context.Body;
                // The domain skill comes from YujiSideSkillController's DomainSkill, not from the
                // skill locator, so a body without that component shows both domain pages.
                YujiSideSkillController side = body
                    ? body.GetComponent<YujiSideSkillController>() : null;
                return Holds(side ? side.DomainSkill : null, token);
            };
        }

        private static bool Holds(GenericSkill slot, string token)
        {
            // An unreadable slot counts as a match, so pages show rather than hide when there is
            // no body, for example outside a run.
            if (!slot)
            {
                return true;
            }
            // baseSkill, the loadout's pick, is tried before the current skillDef, so a temporary
            // override does not change which page shows.
            RoR2.Skills.SkillDef def = slot.baseSkill ? slot.baseSkill : slot.skillDef;
            // A slot with no definition also counts as a match; otherwise only an exact token
            // match passes.
            return !def || def.skillNameToken == token;
        }

        private static GenericSkill SecondaryOf(CharacterBody body)
        {
            SkillLocator locator = body ? body.skillLocator : null;
            // Returns null when either the body or its locator is missing, which both callers
            // accept.
            return locator ? locator.secondary : null;
        }

        // "Get into the flow".
        private static bool InFlow(CharacterBody body)
        {
            // YujiBuffs.Flow is checked before HasBuff so a missing buff definition yields false
            // instead of being passed on.
            return body && YujiBuffs.Flow && body.HasBuff(YujiBuffs.Flow);
        }

        private static bool QuakeWaitsForGround(GuideContext context)
        {
            // The moment shows only while this returns true: an existing body that is in combat,
            // not in a vehicle, has a motor that is off the ground, and is alive.
            CharacterBody body = context == null ? null : context.Body;
            // Each guard returns false early, and a grounded body fails here, which is exactly the
            // case where the stamp works and the card is not needed.
            if (!body || body.outOfCombat || body.currentVehicle
                || !body.characterMotor || body.characterMotor.isGrounded
                || !body.healthComponent || !body.healthComponent.alive)
            {
                return false;
            }
            GenericSkill slot = SecondaryOf(body);
            // Unlike Holds, this reads the current skillDef, so the card fires only while the
            // active Secondary is a GroundedCursedEnergySkillDef with at least one charge in
            // stock.
            return slot && slot.skillDef is GroundedCursedEnergySkillDef && slot.stock > 0;
        }
    }
}
