/*
 * Runs a citizen's daily cycle and its unrest. An idle citizen who is hungry or diseased walks
 * home, and after that it waits 100 idle ticks before trying again. Arriving home uses the home's
 * shops for medicine, food and drink, then starts a slacking period. When that ends, the citizen
 * heads to the workplace or, without one, to the home's outside tile. Negative satisfaction drains
 * a strike countdown that eventually starts a protest.
 */
using System.Collections.Generic;
using static Unit;
using UnityEngine;

public class Civilian : u_Component {
    /// <summary>
    /// This is the strike countdown. It starts at 2000, drains while satisfaction is negative,
    /// stops draining at -1000 and is re-armed by 2000 with each protest.
    /// </summary>
    int nextStrike = 2000;
    /// <summary>
    /// A delay between attempts to walk home. It counts down only while the citizen has a home and
    /// is idle.
    /// </summary>
    int nextTry    = 100;
    
    public Civilian() {}

    public override u_Component Copy(Unit me, UnitPrototype proto) {
        return new Civilian(me);
    }

    Civilian(Unit me) {
        me.cbOnEnterTile += OnEnterNewTile;
    }

    public override void Die(Unit me) {
        me.cbOnEnterTile -= OnEnterNewTile;
        AbandonAction(me);
    }

    public override void Tick(Unit me, int tickCount)
    {
        // Do not spam the pathfinding if there is no chance of finding a path.
        if (me.home != null && me.State == State.Idle) {
            if (nextTry <= 0) {
                if (me.home != null && (me.IsHungry || me.HasModifier(ModifierType.Disease)) &&
                    !me.CustomQuery(Query.IsDoingDelivery) && !me.CustomQuery(Query.IsDoingJob)) {
                    // The delay is reset only when a walk home is actually issued.
                    nextTry = 100;
                    me.MoveTo(me.home.tile, false, Constants.WalkAnimation);
                }
            } else {
                nextTry--;
            }
        }
        
        if (me.State == State.Slacking) {
            me.timer--;

            // me.timer was set to CivilianSlackTime on arrival home. When it runs out, the citizen
            // uses roads to the workplace if the workplace's outside tile is on a network.
            if (me.timer <= 0) {
                if (me.workplace != null) {
                    me.MoveTo(me.workplace.tile, me.workplace.outsideTile.roadNetwork != null, Constants.WalkAnimation);
                } else {
                    me.MoveTo(me.home.outsideTile, false, Constants.WalkAnimation);
                }
            }
        } else if (me.satisfaction < 0) {
            if (nextStrike > -1000) {
                // The drain per tick is clamped to between 1 and 5. At the cap of 5, the initial
                // 2000 is used up in 400 ticks.
                nextStrike -= Mathf.Clamp(Misc.SquareRoot(-me.satisfaction), 1, 5);
            }
            
            if (nextStrike < 0 && me.State == State.Idle && !me.CustomQuery(Query.IsDoingDelivery)) {
                // Delay a strike until inside or outside a workplace.
                if (me.tile.building != null && me.tile.building.IsCollisionWalkable(me.tile) == false) {
                    if (me.workplace == me.tile.building) {
                        me.MoveTo(me.tile.building.GetQuitDeliveryTile(me), false, Constants.WalkAnimation);
                    }

                    return;
                }

                nextStrike += 2000;
                
                me.State     = State.Protesting;
                me.Animation = "Protest";
                // Lower satisfaction gives a longer protest. For example, satisfaction -4 gives
                // 100 + 20 = 120 ticks.
                me.timer     = (short)(100 - me.satisfaction * 5);
            }
        }
    }

    void OnEnterNewTile(Unit me, Tile lastTile) {
        // Only reaching home as the move's destination counts as a visit.
        if (me.home != null && me.tile.building == me.home && me.tile == me.destTile) {
            var infected = false;
            // baseSatisfaction is rebuilt from this visit's meals.
            me.baseSatisfaction = 0;

            var tookMeal        = false;
            me.home.GetComponent<Housing>().IterateShops(shop => {
                // Each shop can use one medicine per visit, either to cure disease or to refresh
                // an existing Medicine buff.
                if (shop.GetWareCount(Ware.Medicine) > 0 && ( me.HasModifier(ModifierType.Disease) || me.HasBuff("Medicine"))) {
                    me.RemoveBuffsWithModifier(ModifierType.Disease);
                    me.AddBuff("Medicine", 6000, (int)ModifierType.Healing);

                    shop.UseWare(Ware.Medicine, 1);
                }

                if (shop.HasMeal()) {
                    // Any shop with a meal and a positive customValue infects the citizen after
                    // the loop.
                    infected = infected || shop.customValue > 0;

                    Ware mealType;
                    // Only one shop per visit provides food, and it can give up to two food items.
                    // Every shop with a meal can give a drink.
                    if (!tookMeal && me.IsHungry && shop.TryGetFood(out mealType, false)) {
                        tookMeal = true;
                        me.baseSatisfaction += shop.GetMealSatisfaction();
                        me.hunger += Constants.foodHungerValues[mealType];
                        
                        if (shop.TryGetFood(out mealType, false)) {
                            me.hunger += Constants.foodHungerValues[mealType];
                        }
                        
                        me.RemoveBuff("Starving");
                    }
                    
                    if (shop.TryGetDrink(out mealType, false)) {
                        me.baseSatisfaction += shop.GetMealSatisfaction();
                        me.hunger += Constants.foodHungerValues[mealType];
                        
                        me.RemoveBuff("Starving");
                    }

                    // Prevent overflows.
                    if (me.hunger > 936000) {
                        me.hunger = 936000; 
                    }
                }
            });

            if (infected) {
                me.AddBuff("Severe_Disease", 4800, (int)ModifierType.Disease);
            }

            me.State = State.Slacking;
            me.timer = Constants.CivilianSlackTime;
        }
    }

    public override void AbandonAction(Unit me) {
        
    }

    /// <summary>
    /// The modifier adds tax satisfaction, then -20 if homeless after tick 6000, or else home
    /// appeal minus 5 for fire or 2 for damage.
    /// </summary>
    public override int GetSatisfactionMod(Unit me) {
        int happiness = Constants.SatisfactionFromTaxes(me.Faction.taxRate);
                
        if (me.home == null) {
            if (World.me.gameTick > 6000) {
                happiness -= 20;
            }
        } else {
            happiness += Constants.GetSatisfactionFromAppeal(me.home.GetAppeal());

            if (me.home.IsOnFire()) {
                happiness -= 5;
            } else if (me.home.Hitpoints < me.home.MaxHitpoints) {
                happiness -= 2;
            }
        }

        return happiness;
    }

    public override string GetActionDescription(Unit me) {
        if (me.State == State.Protesting) {
            return TextTable.getValue("UNIT_STATE_PROTESTING");
        } else if (me.home != null && me.tile == me.home.tile) {
            return "\"" + TextTable.getValue("UNIT_STATE_REST") + "\"";
        } else if (me.home == null) {
            return "\"" + TextTable.getValue("UNIT_STATE_HOMELESS") + "\"";
        }
        return null;
    }

    public override void Load(Unit me, UnitData data, List<DeliveryData> loadedDeliveries, List<Widget> loadedWidgets, List<Tilework> loadedTileworks, List<Doodad> loadedDoodads) {
        int[] args;
        if (data.componentData.TryGetValue("Civilian", out args)) {
            nextStrike = (short)args[0];
        } else {
            Debug.LogError(me + " is missing " + this + " data");
        }
    }

    public override void Save(UnitData data) {
        data.componentData.Add("Civilian", new int[] {
            nextStrike
        });
    }
}
