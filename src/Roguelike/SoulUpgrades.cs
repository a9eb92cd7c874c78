/*
 * Defines the soul upgrades, each pairing a cost, stack cap and tint with an action run on the
 * live world, and builds a random offer of up to three. BuildOffer only reads upgrade stacks and
 * the player's essence; it neither applies an upgrade nor records a stack.
 */
using Melreren.World;

namespace Melreren.Roguelike;

/// <summary>
/// Upgrade whose effect is applied to the live GameWorld instance.
/// </summary>
public sealed class SoulUpgrade
{
    public string Id { get; }
    public string Name { get; }
    public string Description { get; }
    public int Cost { get; }
    public int MaxStacks { get; }
    public Microsoft.Xna.Framework.Color Tint { get; }
    readonly Action<GameWorld> _apply;
    public SoulUpgrade(string id, string name, string description, int cost, int maxStacks,
        Microsoft.Xna.Framework.Color tint, Action<GameWorld> apply)
    { Id=id;Name=name;Description=description;Cost=cost;MaxStacks=maxStacks;Tint=tint;_apply=apply; }
    /// <summary>
    /// Runs the stored action once, with no check of cost or stacks.
    /// </summary>
    public void Apply(GameWorld world) => _apply(world);
}

public static class SoulUpgradeDatabase
{
    /// <summary>
    /// Additive effects add per stack and scaling ones compound: shatter at 3 stacks adds 1.8,
    /// while swift taken twice multiplies DashCooldownScale by 0.7 × 0.7 = 0.49.
    /// </summary>
    public static readonly SoulUpgrade[] All =
    {
        new("shatter","SHATTER SOUL","Structural damage +60%. The world breaks faster.",4,3,
            new(255,170,90),w=>w.Player.StructureDamageMultiplier+=.6f),
        new("edge","REAPER'S EDGE","Scythe and special damage +25%.",3,3,
            new(220,235,255),w=>w.Player.BaseDamage+=.25f),
        new("ember","EMBER SOUL","Your hits ignite enemies with burning embers.",4,2,
            new(255,140,60),_=>{}),
        new("gravity","GRAVITY SOUL","Special blast radius +35%.",4,2,
            new(190,150,255),_=>{}),
        new("harvest","SOUL HARVEST","Sludges drop 50% more essence.",3,2,
            new(150,240,255),_=>{}),
        new("vitality","BONE VITALITY","+25 max HP and heal 25 now.",3,3,
            new(120,220,160),w=>{w.Player.AddMaxHp(25);w.Player.Heal(25);}),
        new("swift","SWIFT SOUL","Dash cooldown -30%.",3,2,
            new(140,220,255),w=>w.Player.DashCooldownScale*=.7f),
        new("voidtouch","VOID TOUCH","Your hits corrupt enemies with the void.",5,2,
            new(170,90,230),_=>{}),
        new("swarm","SWARM SEED","Kills burst into a shockwave that damages nearby sludges.",5,2,
            new(160,235,120),_=>{}),
        new("bone","BONE WALL","Contact damage taken -30%.",4,2,
            new(230,230,220),w=>w.Player.ContactDamageScale*=.7f)
    };
    public static SoulUpgrade[] BuildOffer(GameWorld world,Random rng)
    {
        var pool=new List<SoulUpgrade>();
        // Only upgrades still below their stack cap can be offered; an empty pool yields an empty
        // array.
        foreach(var upgrade in All)if(world.Upgrades.StackCount(upgrade.Id)<upgrade.MaxStacks)pool.Add(upgrade);
        // Fisher–Yates shuffle of the pool.
        for(int i=pool.Count-1;i>0;i--){int n=rng.Next(i+1);(pool[i],pool[n])=(pool[n],pool[i]);}
        var choices=new List<SoulUpgrade>();SoulUpgrade?affordable=null;
        foreach(var upgrade in pool)
        {
            // Takes the first three shuffled upgrades and notes the first affordable one, stopping
            // once both are known.
            if(affordable==null&&world.Player.Essence>=upgrade.Cost)affordable=upgrade;
            if(choices.Count<3)choices.Add(upgrade);
            else if(affordable!=null)break;
        }
        // If no choice is affordable, the affordable one replaces the third: costs 5, 5, 4, 3 with
        // 3 essence give 5, 5, 3.
        if(affordable!=null&&!choices.Contains(affordable))choices[^1]=affordable;
        return choices.ToArray();
    }
}
