using System.Collections.Generic;
using System.Globalization;
using Briledex.Core.Sorting;
using Briledex.Core.Ui;
using Briledex.Players.Building;
using Briledex.Players.Sorting;
using UnityEngine;

namespace Briledex.Players.Hunting
{
    /// <summary>
    /// Bait traps: the page's two ways to get one. «Поставить капкан» puts a wooden chest into the
    /// player's hands, marked to stand as a trap. «Капкан на сундук» arms a chest already standing
    /// through ChestMarks. Either way Traps does the rest.
    /// </summary>
    static class TrapPage
    {
        /// <summary>The game's plain wooden chest</summary>
        const string TrapChest = "piece_chest_wood";

        /// <summary>The mark a chest placed as a trap carries</summary>
        const string TrapMark = "trap";

        /// <summary>The chest mark that arms a standing chest as a trap</summary>
        const int TrapArm = ChestMarks.Trap;

        /// <summary>The chest mark that arms letting a held animal go</summary>
        const int ReleaseArm = ChestMarks.Release;

        /// <summary>The hunt page's build: mark a wooden chest as a trap, take it into hand</summary>
        internal static void Place()
        {
            ZNetScene scene = ZNetScene.instance;
            // This path needs both a player and a scene to hand over a chest.
            if (Player.m_localPlayer == null || scene == null)
            {
                Notice.Say("Сначала зайди в мир");
                return;
            }
            // Only one held build runs at a time. This check keeps a new build from replacing the
            // running one.
            if (Builder.Running)
            {
                Notice.Say("Подожди: ещё строится прошлая постройка");
                return;
            }

            GameObject chest = scene.GetPrefab(TrapChest);
            // The prefab might exist without a container. A chest that cannot hold bait is useless
            // as a trap.
            if (chest == null || chest.GetComponentInChildren<Container>() == null)
            {
                Notice.Say("Деревянного сундука в этой игре нет");
                Plugin.Log.LogWarning("Traps: no chest " + TrapChest + " in this game to put down as a trap.");
                return;
            }

            Builder.Hold(new List<Part>
            {
                new Part { Prefab = TrapChest, Y = Chests.Lift(chest), Qw = 1, Marks = TrapMark }
            }, "капкан");
            Notice.Say("Капкан в руках: деревянный сундук, встанет капканом\n"
                     + "ЛКМ — поставить, Shift+ЛКМ — и ещё один, Esc — убрать\n"
                     + "Q и E — повернуть, P — закрепить");
        }

        /// <summary>The tile that arms a chest already standing as the place to catch by</summary>
        internal static string TrapTile()
        {
            return "Капкан на сундук" + (Chosen(TrapArm) ? " (выбрано)" : "");
        }

        /// <summary>The tile that arms letting a held animal go</summary>
        internal static string ReleaseTile()
        {
            return "Отпустить зверя" + (Chosen(ReleaseArm) ? " (выбрано)" : "");
        }

        static bool Chosen(int mark)
        {
            // A tile shows as chosen only while ChestMarks is armed with this exact mark. When
            // another mark is armed, this tile shows as not chosen.
            return ChestMarks.Armed && ChestMarks.ArmedMark == mark;
        }

        internal static void ArmTrap()
        {
            ChestMarks.Arm(TrapArm);
        }

        internal static void ArmRelease()
        {
            ChestMarks.Arm(ReleaseArm);
        }

        /// <summary>Flips whether a trap's held one is fed from the trap's own chest</summary>
        internal static string FeedTile()
        {
            return "Кормить пойманного: " + (Traps.FeedsHeld ? "да" : "нет");
        }

        internal static void ToggleFeed()
        {
            Traps.SetFeed(!Traps.FeedsHeld);
            Plugin.Log.LogInfo("Traps: feeding the held ones " + (Traps.FeedsHeld ? "on." : "off."));
            Notice.Say(Traps.FeedsHeld
                ? "Капкан кормит пойманного из своего сундука, когда тот голоден, — дикий так приручается"
                : "Пойманного капкан не кормит");
            // The feed tile's text depends on FeedsHeld, so the menu has to be redrawn after the
            // flip.
            MenuTabs.Refresh();
        }

        /// <summary>What is held now, as the tab's one line</summary>
        internal static string Now()
        {
            return Traps.Holding();
        }

        /// <summary>How many traps stand near</summary>
        internal static string Near()
        {
            return Traps.Near();
        }

        /// <summary>What each living thing eats, read off the prefabs the game made</summary>
        internal static string Diets()
        {
            return Traps.Diets();
        }

        /// <summary>The page's whole «Выбрать» line</summary>
        internal static string About()
        {
            return "«Поставить капкан» — деревянный сундук в руки, за ресурсы, и встаёт он сразу капканом. "
                 + "Или капкан на свой сундук: плитка «Капкан на сундук», потом E на сундуке; с Shift — "
                 + "и на следующих. E на капкане снимает его.\n"
                 + "Положи в сундук еду зверей — кто что ест, сказано выше, списками самой игры. Капкан "
                 + "выкладывает рядом одну штуку; съели или подобрали — выложит следующую.\n"
                 + "Зверь замечает приманку в " + Traps.LureReach.ToString("0", CultureInfo.InvariantCulture) + " м, но тот, кто охотится на тебя, "
                 + "к еде не пойдёт — отойди подальше. Подошёл — капкан арканит его, как гарпун, и держит, "
                 + "пока ты не решишь: убить оружием или отпустить плиткой «Отпустить зверя» и E на капкане.\n"
                 + "Держит одного зверя за раз и новой приманки, пока держит, не выкладывает. «Кормить "
                 + "пойманного: да» — кормит его из того же сундука, когда он голоден; сытый и спокойный "
                 + "дикий зверь приручается, и в подсказке капкана видно, сколько уже.\n"
                 + "После отпущенного отдыхает " + Traps.RestSeconds.ToString("0", CultureInfo.InvariantCulture) + " с. Ручных и боссов не ловит, "
                 + "отпущенного — снова тоже. Олень и другие пугливые на еду не идут вовсе.\n"
                 + "Капкан — не полка: сортировщик и станции его не трогают, а полку или роль на него не поставить.";
        }
    }
}
