using System.IO;
using Xunit;

namespace Briledex.Tests
{
    /// <summary>The player's traps and «Функции» (repair, map marks), and the favourite server from the command line.</summary>
    public class HuntingTests
    {
        [Fact]
        public void ATrapChestBaitsCatchesFeedsAndLetsGo()
        {
            using var server = Run.Server();
            // The trap goes up 11 m ahead, at (0, 11); its bait lies 1.3 m on, the boar comes within 3 m of it.
            string client = Run.Client(server, @"wait 2
spawn Wood 20
open
click ПАНЕЛЬ ИГРОКА
click Капканы
click Поставить капкан
click Кормить пойманного
close
key Attack
wait 1
walk 0 8
face 0
key Use
spawn RawMeat 2
spawn Raspberry 5
close
walk 0 -10
wait 2
spawn Boar 1 1.5 12.5
wait 2
open
screen
walk 0 8
wait 0.5
click Капкан на сундук
close
key Shift+Use
wait 5
key Use
walk 0 -10
wait 2
walk 0 8
open
click Отпустить зверя
close
key Use
open
click Капкан на сундук
close
key Shift+Use
key Use
spawn Cart 1 5 8
walk 5 6
open
click Капкан на сундук
close
key Use
spawn piece_chest_wood 1 -5 8
walk -5 6
open
click Полки
click Еда
close
key Use
open
click Капканы
click Капкан на сундук
close
key Use");
            Assert.Contains("Built «капкан»: 1 pieces at (0.0, 32.7, 11.0), paid, 1 chests given their marks.", client);
            // RawMeat lies first in the chest, so it is the bait; the boar, who does not eat it, is fed its own food.
            Assert.Contains("the trap at (0, 11) put down RawMeat.", client);
            Assert.Matches(@"caught \S+ \(enemy_boar, level 1\) on a 2\.\d m rope", client);
            Assert.Contains("Trap rope: the harpoon's line of Harpooned", client);
            Assert.Matches(@"fed \S+ \(enemy_boar\) Raspberry\.", client);
            Assert.Contains("Капкан в 21 м держит «enemy_boar»", client);
            Assert.Contains("21 м — держит «enemy_boar»; кормит, еды в сундуке 4", client);
            Assert.Contains("enemy_boar — item_blueberries, item_carrot, item_mushroom, item_raspberry, item_turnip", client);
            // Taken off right after the catch (half a second on, between a look round and the next pass), the chest lets the boar go and catches nothing until it is a trap again.
            int off = client.IndexOf("is a chest again, and let ");
            Assert.DoesNotContain("caught", client.Substring(off, client.IndexOf("is a trap now", off) - off));
            Assert.Contains("Center: Капкан снят — «enemy_boar» отпущен", client);
            Assert.Contains("Center: «enemy_boar» отпущен. Капкан отдохнёт 30 с", client);
            Assert.Contains("Center: Капкан снят — это снова сундук", client);
            Assert.Contains("Center: Сундук — капкан. Приманку выложит сам", client);
            Assert.Contains("Center: Повозка капканом не станет", client);
            Assert.Contains("Center: У сундука полка — капканом он не станет", client);
        }

        [Fact]
        public void RepairMendsAndFuelsForOneChargeAndRefundsWhenNothingWasDone()
        {
            string dir = Run.Folder();
            Run.Config(dir, "briledex.server", "[Цены]\nПочинить = 3\n");
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "briledex-currency.txt"),
                "# briledex runes 2: id, balance, seconds towards the next, name, seconds played\n76561198000000001\t10\t0\tТест\t0\n");
            using var server = Run.Server(dir);
            // A wall hit twice, a fire, a torch and a smelter of the player's, and a fire under someone else's ward.
            string client = Run.Client(server, @"wait 2
spawn stake_wall 1 0 2
spawn fire_pit 1 -4 0
spawn piece_groundtorch_wood 1 -6 0
spawn smelter 1 -8 -3
spawn guard_stone 1 40 0
spawn fire_pit 1 15 0
spawn Wood 5
spawn Resin 10
spawn Coal 5
face 0
key Attack
key Attack
open
click ПАНЕЛЬ ИГРОКА
click Функции
click Починить
wait 1
inv
type Радиус, м = 500
click Починить
wait 1
close");
            Assert.Contains("notice: Починено: 1 · заправлено: 3\nНе хватило: item_wood 4, item_coal 15\nВ чужих оберегах не тронуто: 1", client.Replace("\r", ""));
            Assert.Contains("TopLeft: −3 руны за «починка». Осталось 7", client);
            Assert.Contains("$item_resin x7", client);
            Assert.DoesNotContain("$item_coal", client);
            // Only the short fuel is left to do: charged, nothing done, refunded; the radius held to the server's 32 m.
            Assert.Contains("Repair within 32 м: 0 mended, 0 fuelled, 1 in others' wards", client);
            Assert.Contains("notice: Всё целое\nНе хватило: item_wood 4, item_coal 15\nВ чужих оберегах не тронуто: 1\nИгрокам — не дальше 32 м", client.Replace("\r", ""));
            Assert.Contains("TopLeft: Руны за «починка» возвращаются: не вышло", client);
            server.WaitFor("3 back to «Тест» \\(76561198000000001\\) for «починка»", 5);
        }

        [Fact]
        public void MapMarksPinVeinsSpawnersCryptsAndCavesOncePerLabelNear()
        {
            using var server = Run.Server();
            string client = Run.Client(server, @"wait 2
spawn rock4_copper 1 5 5
spawn rock4_copper 1 8 5
spawn MineRock_Tin 1 -5 5
spawn Spawner_Boar 1 0 10
spawn Spawner_GreydwarfNest 1 10 -5
spawn Crypt2 1 -20 -20
spawn TrollCave02 1 80 0
spawn rock4_copper 1 50 5
open
click ПАНЕЛЬ ИГРОКА
click Функции
click Отмечать
close
wait 2
walk 50 0
wait 2");
            // Two copper veins 3 m apart get one pin; the cave is 65 m off until the walk, the crypt's edge is in reach.
            Assert.Contains("TopLeft: На карте: Спавнер: enemy_boar +1, Спавнер: enemy_greydwarf +1, location_forestcrypt +1, Медь +1, Олово +1", client);
            Assert.Contains("Map marks: location_forestcave +1, Медь +1 within 15 m of (50, ", client);
        }

        [Fact]
        public void AFavouriteServerFromTheCommandLineIsSavedOnceAndSaid()
        {
            using var server = Run.Server();
            string dir = Run.Folder();
            string[] extra = { "+briledex_favorite", "LocalHost:2457", "+briledex_favorite", "localhost" };
            string first = Run.Client(server, "", dir, "76561198000000001", extra);
            string again = Run.Client(server, "", dir, "76561198000000001", extra);
            Assert.Contains("Popup: Избранное: Сервер localhost:2457 добавлен в избранное", first);
            Assert.Contains("«localhost» after +briledex_favorite is not a host and a port", first);
            Assert.Contains("Popup: Избранное: Сервер localhost:2457 уже в избранном.", again);
            Assert.Equal("localhost:2457\n", File.ReadAllText(Path.Combine(dir, "save", "favorite_servers.txt")).Replace("\r", ""));
        }
    }
}
