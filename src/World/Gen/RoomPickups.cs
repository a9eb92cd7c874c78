/*
 * Finds reward spots in a built room and fills them with pickups. FindZones stamps structure
 * solids into a traversal graph, flood-fills body space from the spawn, and keeps floor points
 * that connect to the spawn segment both ways, tagging them main, optional or secret. Generate
 * spends size-based counts over the zones in room.RewardZones, drawing every choice from one
 * seeded Random.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Melreren.Roguelike;
using Melreren.Structures;

namespace Melreren.World.Gen;
public static class RoomPickups
{
    public const int GeneratorVersion = 1;
    /// <summary>
    /// Fixed XOR constants make a given room seed always reproduce the same pickup rolls.
    /// </summary>
    public static int Seed(int roomSeed) => roomSeed ^ 917069601 ^ 1000003;
    public static TraversalGraph BuildGraph(IReadOnlyList<ParticleStructure> structures, Rectangle bounds)
    {
        var g=new TraversalGraph(bounds.Width,bounds.Height);
        foreach(var s in structures){var m=new ShapeMask(s.Columns,s.Rows);for(int r=0;r<s.Rows;r++)for(int c=0;c<s.Columns;c++)m.Set(c,r,s.IsSolidCell(c,r));g.Stamp(new PlacedMask(m,(int)s.Position.X,(int)s.Position.Y),"pickup");}
        g.BuildSegments(); return g;
    }
    public static List<RewardZone> FindZones(RoomBuildResult room, IReadOnlyList<ParticleStructure> structures)
    {
        // Snaps spawn Y down to the 12-pixel row grid (250 gives 240) to find the segment under
        // the spawn; X1 is exclusive.
        var g=BuildGraph(structures,room.Bounds); int floor=((int)room.Spawn.Y/12)*12; int startIdx=g.Segments.FindIndex(s=>s.Y==floor&&s.X0<=room.Spawn.X&&s.X1>room.Spawn.X);
        var free=ConnectedBodySpace(g,room.Spawn);
        // Start nodes are segments with at least one 12-pixel sample inside the connected body
        // space; segments under 12 pixels wide get no samples and never qualify.
        var startNodes=new HashSet<int>(); for(int i=0;i<g.Segments.Count;i++){var s=g.Segments[i];for(int x=s.X0+6;x<=s.X1-6;x+=12)if(BodySpaceContains(free,new Vector2(x,s.Y))){startNodes.Add(i);break;}}
        var reachableFromSpawn=new HashSet<int>(g.ComputeReachable(startIdx,startNodes));
        var z=new List<RewardZone>();
        // A segment is kept only if it also reaches back to the spawn segment. Samples run every
        // 60 pixels for x from 340 to 100 short of the right edge, with the pickup 24 above the
        // first support found within 11 pixels down. Spots 90 above spawn and over 320 from the
        // right edge are main path, the rest optional. Section falls back to x·count/width (x
        // 2100, width 3000, 3 sections: 2) unless a room section contains x.
        foreach(int i in reachableFromSpawn){var s=g.Segments[i];if(!g.ComputeReachable(i,startNodes).Contains(startIdx))continue;for(int x=s.X0+30;x<=s.X1-30;x+=60)if(x>=340&&x<=room.Bounds.Right-100){float y=s.Y;for(int d=0;d<12;d++)if(SupportAt(structures,x,s.Y+d)){y=s.Y+d;break;}var p=new Vector2(x,y-24f);if(SafeLanding(p,room.Bounds,structures)&&BodySpaceContains(free,p+new Vector2(0,24f))){int section=Math.Min(SectionCount(room)-1,x*SectionCount(room)/room.Bounds.Width);for(int k=0;k<room.Sections.Count;k++)if(x>=room.Sections[k].Left&&x<room.Sections[k].Right){section=k;break;}var kind=y<=room.Spawn.Y-90f&&x<room.Bounds.Right-320?RewardZoneKind.MainPathReward:RewardZoneKind.OptionalBranchReward;if(room.SecretSpot is Vector2 hint&&Math.Abs(p.X-hint.X)<100f&&Math.Abs(p.Y-hint.Y)<55f&&SecretEntranceClear(p,structures))kind=RewardZoneKind.SecretReward;z.Add(new RewardZone(p,kind,section,i));}}}
        // HashSet order is unspecified, so sorting by X then Y keeps zone order, and with it
        // Generate's index-based draws, reproducible.
        z.Sort((a,b)=>a.Position.X==b.Position.X?a.Position.Y.CompareTo(b.Position.Y):a.Position.X.CompareTo(b.Position.X)); return z;
    }
    public static int SectionCount(RoomBuildResult room) => room.Sections.Count>0?room.Sections.Count:(room.Size==RoomSize.Large?3:room.Size==RoomSize.Medium?2:1);
    static bool[,] ConnectedBodySpace(TraversalGraph graph, Vector2 spawn)
    {
        int cols=graph.WidthPx/12+1,rows=graph.HeightPx/12+1;
        var reached=new bool[cols,rows];var seen=new bool[cols,rows];var queue=new Queue<Point>();
        // A cell is marked seen before the clearance test so blocked cells are not retested; it is
        // reached when a 40×36 box with its bottom on the cell's row, centred on its column, is
        // clear.
        void Visit(int x,int y){if(x<2||y<3||x>=cols-2||y>=rows||seen[x,y])return;seen[x,y]=true;if(!graph.RectClear(x*12-20,y*12-36,40,36))return;reached[x,y]=true;queue.Enqueue(new Point(x,y));}
        Visit((int)MathF.Round(spawn.X/12f),(int)spawn.Y/12);
        // Four-way breadth-first fill; if the spawn cell is blocked, nothing is reached.
        while(queue.Count>0){var p=queue.Dequeue();Visit(p.X-1,p.Y);Visit(p.X+1,p.Y);Visit(p.X,p.Y-1);Visit(p.X,p.Y+1);}
        return reached;
    }
    static bool BodySpaceContains(bool[,] space,Vector2 feet)
    {
        int c=(int)MathF.Round(feet.X/12f),r=(int)feet.Y/12;
        return c>=0&&r>=0&&c<space.GetLength(0)&&r<space.GetLength(1)&&space[c,r];
    }
    static bool SupportAt(IReadOnlyList<ParticleStructure> structures,float x,float y){foreach(var s in structures)if(s.IsSolidAtWorld(x,y))return true;return false;}
    public static bool SafeLanding(Vector2 point,Rectangle bounds,IReadOnlyList<ParticleStructure> structures)
    {
        // The 48×44 body ends 24 pixels below the point, where FindZones found floor; it must fit
        // inside bounds with the point at least 60 above the bottom.
        var body=new Rectangle((int)point.X-24,(int)point.Y-20,48,44);
        if(!bounds.Contains(body)||point.Y>bounds.Bottom-60)return false;
        foreach(var s in structures){if(s.Bounds.Intersects(body)&&s.IntersectsSolid(body))return false;}
        // Seven probes one pixel under the body must each hit some material, and any damaging
        // material rejects the spot.
        for(int x=-18;x<=18;x+=6){bool support=false;foreach(var s in structures)if(s.TryGetCellMaterialAtWorld(point.X+x,point.Y+25f,out var m)){if(Materials.DamagesPlayer(m))return false;support=true;}if(!support)return false;}
        return true;
    }
    static bool SecretEntranceClear(Vector2 point,IReadOnlyList<ParticleStructure> structures)
    {
        // Tries 61 offsets 6 pixels apart and passes at the first where a 42×120 column and a
        // 40-tall corridor back to the point both miss every solid.
        for(int x=-180;x<=180;x+=6){
            var body=new Rectangle((int)point.X+x-21,(int)point.Y-18,42,120);
            var approach=new Rectangle((int)Math.Min(point.X,point.X+x)-21,(int)point.Y-18,Math.Abs(x)+42,40);
            bool clear=true;foreach(var s in structures)if(s.IntersectsSolid(body)||s.IntersectsSolid(approach)){clear=false;break;}
            if(clear)return true;
        }
        return false;
    }
    public static List<PickupSpawn> Generate(RoomBuildResult room,RoomNode node,int roomSeed)
    {
        var rng=new Random(Seed(roomSeed));var result=new List<PickupSpawn>(20);if(node.Type==RoomType.Sanctum)return result;
        var budget=PickupBudget.For(room.Size);
        var main=room.RewardZones.FindAll(z=>z.Kind==RewardZoneKind.MainPathReward);
        var optional=room.RewardZones.FindAll(z=>z.Kind==RewardZoneKind.OptionalBranchReward);
        var secret=room.RewardZones.FindAll(z=>z.Kind==RewardZoneKind.SecretReward);
        var ordinary=room.RewardZones.FindAll(z=>z.Kind!=RewardZoneKind.SecretReward);
        // Skipping the common roll for restrained and reward-site rooms shifts every later rng
        // draw; Next's upper bound is exclusive, hence the +1.
        bool restrained=room.Archetype=="Arena"||node.Type is RoomType.Combat or RoomType.Challenge,rewardSite=room.Archetype=="Secret";
        int common=restrained||rewardSite?budget.CommonMin:rng.Next(budget.CommonMin,budget.CommonMax+1);
        int recovery=rewardSite?budget.RecoveryMin:rng.Next(budget.RecoveryMin,budget.RecoveryMax+1);
        var commonPool=main.Count>0?main:ordinary;int sections=SectionCount(room);int distributed=room.Size==RoomSize.Large?Math.Min(3,sections):0;
        // Rejects zones within 42 pixels of any placed spawn. A fragment kind is rolled for every
        // placement, so each successful Add consumes one draw.
        bool Add(PickupType type,RewardZone zone,RewardZoneKind kind){foreach(var spawn in result)if(Vector2.DistanceSquared(spawn.Position,zone.Position)<42f*42f)return false;result.Add(new PickupSpawn(type,zone.Position,kind,zone.Section,type==PickupType.EssenceWisp&&kind is RewardZoneKind.MainPathReward or RewardZoneKind.RecoveryZone or RewardZoneKind.TraversalGuidance?3:0,(MaterialFragmentKind)rng.Next(6)));return true;}
        // Walks the pool cyclically from a random start (4 zones, offset 2: tries 2, 3, 0, 1)
        // until one passes spacing; an empty or fully rejected pool places nothing.
        void Reward(PickupType type,List<RewardZone> pool,RewardZoneKind kind){if(pool.Count==0)return;int offset=rng.Next(pool.Count);for(int n=0;n<pool.Count;n++)if(Add(type,pool[(offset+n)%pool.Count],kind))return;}
        for(int i=0;i<distributed;i++)
        {
            // Spreads picks across sections (5 sections give 0, 1, 3); placed motes come out of
            // common, which may go negative and then skip the common loop.
            var sectionZones=ordinary.FindAll(z=>z.Section==i*sections/distributed);int before=result.Count;
            Reward(PickupType.SoulMote,sectionZones,RewardZoneKind.MainPathReward);
            common-=result.Count-before;
        }
        if(!restrained&&!rewardSite&&common>=3&&optional.Count>0)
        {
            var target=optional[rng.Next(optional.Count)];
            // Trail zones lie up to 180 left of and 240 below the target, the target included;
            // sorted lowest first, at most three motes land.
            var trail=ordinary.FindAll(z=>z.Position.X<=target.Position.X&&z.Position.X>=target.Position.X-180f&&z.Position.Y>=target.Position.Y&&z.Position.Y<=target.Position.Y+240f);
            trail.Sort((a,b)=>b.Position.Y.CompareTo(a.Position.Y));
            int used=0;foreach(var z in trail)if(used<3&&Add(PickupType.SoulMote,z,RewardZoneKind.TraversalGuidance))used++;
            common-=used;
        }
        for(int i=0;i<common;i++)
        {
            var pool=commonPool.FindAll(z=>z.Section==i%sections);if(pool.Count==0)pool=commonPool;
            Reward(rng.NextDouble()<0.75?PickupType.SoulMote:PickupType.SoulShard,pool,RewardZoneKind.MainPathReward);
        }
        for(int i=0;i<recovery;i++)
        {
            // Recovery starts one section after common pickups; only the first may become a life
            // fragment, at 12 percent.
            var pool=ordinary.FindAll(z=>z.Section==(i+1)%sections);
            Reward(i==0&&rng.NextDouble()<0.12?PickupType.LifeFragment:PickupType.EssenceWisp,pool.Count>0?pool:ordinary,RewardZoneKind.RecoveryZone);
        }
        int regionCount=room.Size==RoomSize.Small?(rng.NextDouble()<0.22?1:0):room.Size==RoomSize.Medium?1:rng.Next(1,3);
        for(int i=0;i<regionCount;i++)Reward(BranchReward(rng,node.Depth,false),optional,RewardZoneKind.OptionalBranchReward);
        if(secret.Count>0)Reward(BranchReward(rng,node.Depth,true),secret,RewardZoneKind.SecretReward);
        else if(node.Type==RoomType.Treasure)Reward(BranchReward(rng,node.Depth,true),optional.Count>0?optional:ordinary,RewardZoneKind.HighRiskReward);
        return result;
    }
    public static PickupType BranchReward(Random rng,int depth,bool secret)
    {
        // Relic chance is 0.65 for secret or 0.10 otherwise, plus 0.01 per depth clamped to 0..5;
        // depth 3 outside secrets gives 0.13.
        double roll=rng.NextDouble();double relic=(secret?0.65:0.10)+Math.Min(5,Math.Max(0,depth))*0.01;
        // Uses the same roll, so memory fragments take the bottom of the secret relic range.
        if(secret&&roll<0.035)return PickupType.MemoryFragment;
        return roll<relic?rng.Next(6) switch{0 or 1=>PickupType.SoulCore,2=>PickupType.ReaperSigil,3=>PickupType.MaterialFragment,4=>PickupType.DeathWard,_=>PickupType.ScytheCharge}:rng.Next(6) switch{0=>PickupType.DeathMark,1=>PickupType.EssenceWisp,2=>PickupType.SoulSurge,3=>PickupType.SoulMagnet,4=>PickupType.SpiritShield,_=>PickupType.ReaperHaste};
    }
}
