// The start: does the mod loader's part (creates the plug-in and calls its Awake) and the game's
// part (a player blocking with a shield takes hits), and prints what each hit did.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using NorteNia;

if (args.Length < 3)
{
    Console.WriteLine("usage: dotnet run --project example -- <parry bonus> <seconds the block is raised> <hit damage> [<hit damage>...]");
    return 1;
}
float[] numbers = args.Select(a => float.Parse(a, CultureInfo.InvariantCulture)).ToArray();

var plugin = new Plugin();
typeof(Plugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);

var player = new Player { m_shield = new ItemDrop.ItemData() };
player.m_shield.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Shield;
player.m_shield.m_shared.m_timedBlockBonus = numbers[0];
player.m_shield.m_shared.m_blockPower = 20f;
player.RaiseBlock(numbers[1]);

foreach (float damage in numbers.Skip(2))
{
    float health = player.m_health;
    player.Damage(new HitData { m_damage = damage });
    Console.WriteLine(FormattableString.Invariant(
        $"hit {damage}: {health - player.m_health} reached health; health {player.m_health}, stamina {player.m_stamina}, stagger {player.m_stagger}/{player.m_maxStagger}, guard broke: {player.m_guardBroken}"));
}
return 0;
