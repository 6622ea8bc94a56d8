/*
 * Assigns new object and delivery ids and keeps lookup tables from id to live unit, building and
 * projectile. Counters resume from saved world data when there is some, and otherwise start at -1,
 * so the first id handed out is 0. The constructor subscribes to the world's creation events. Each
 * object added there then subscribes to its own decay or destroy event, and that event removes the
 * object from its table again.
 */
using System.Collections.Generic;

public class IdManager {

    /// <summary>
    /// Keyed by each object's Id. Dictionary.Add throws if two live objects share an id.
    /// </summary>
    private Dictionary<int, Unit> units;
    private Dictionary<int, Building> buildings;
    private Dictionary<int, Projectile> projectiles;

    public int CurrentObjectId { get; private set; }
    public int CurrentDeliveryId { get; private set; }

    public IdManager() {
        // Without saved data the counters start at -1, so the first call to GetNewObjectId or
        // GetNewDeliveryId returns 0.
        if (World.data == null) {
            CurrentObjectId = -1;
            CurrentDeliveryId = -1;
        }
        else {
            CurrentObjectId = World.data.objectData.currentObjectId;
            CurrentDeliveryId = World.data.objectData.currentDeliveryId;
        }
        units = new Dictionary<int, Unit>();
        buildings = new Dictionary<int, Building>();
        projectiles = new Dictionary<int, Projectile>();

        // World.me must already exist when an IdManager is built, because these subscriptions read
        // it.
        World.me.cbUnitCreated += RegisterUnit;
        World.me.cbBuildingCreated += RegisterBuilding;
        World.me.cbProjectileCreated += RegisterProjectile;
    }

    #region Quick Object Find

    // Units
    private void RegisterUnit(Unit u) {
        units.Add(u.Id, u);
        // Units leave the table on decay rather than on destroy, so they stay findable until then.
        u.cbOnDecay += UnregisterUnit;
    }

    private void UnregisterUnit(Unit u) {
        // The handler unsubscribes itself, so each object is removed only once.
        units.Remove(u.Id);
        u.cbOnDecay -= UnregisterUnit;
    }

    // Buildings
    private void RegisterBuilding(Building b) {
        buildings.Add(b.Id, b);
        b.cbOnDestroy += UnregisterBuilding;
    }

    private void UnregisterBuilding(Building b) {
        buildings.Remove(b.Id);
        b.cbOnDestroy -= UnregisterBuilding;
    }

    // Projectiles
    private void RegisterProjectile(Projectile p) {
        projectiles.Add(p.Id, p);
        p.cbOnDestroy += UnregisterProjectile;
    }

    private void UnregisterProjectile(Projectile p) {
        projectiles.Remove(p.Id);
        p.cbOnDestroy -= UnregisterProjectile;
    }

    #endregion

    #region Quick Find Interface

    // ID Interface
    public int GetNewObjectId() {
        // Pre-increment means ids grow by one and are never reused within a session.
        CurrentObjectId++;
        return CurrentObjectId;
    }

    public int GetNewDeliveryId() {
        CurrentDeliveryId++;
        return CurrentDeliveryId;
    }

    // Find Objects
    public bool TryGet(int id, out Widget w) {
        // Negative ids, such as the -1 starting value, never match and return false at once.
        if (id < 0) {
            w = null;
            return false;
        }
        Unit unit;
        // Units are checked before buildings. Projectiles are not searched by this Widget
        // overload.
        if (units.TryGetValue(id, out unit)) {
            w = unit;
            return true;
        }
        Building building;
        if (buildings.TryGetValue(id, out building)) {
            w = building;
            return true;
        }
        w = null;
        return false;
    }

    public bool TryGet(int id, out Unit u) {
        if (id < 0) {
            u = null;
            return false;
        }
        return units.TryGetValue(id, out u);
    }

    public bool TryGet(int id, out Building b) {
        if (id < 0) {
            b = null;
            return false;
        }
        return buildings.TryGetValue(id, out b);
    }

    public bool TryGet(int id, out Projectile p) {
        if (id < 0) {
            p = null;
            return false;
        }
        return projectiles.TryGetValue(id, out p);
    }

    public void IterateUnits(System.Action<Unit> iterator) {
        // The callback must not register or unregister units, because changing a Dictionary during
        // foreach makes it throw.
        foreach(Unit u in units.Values) {
            iterator(u);
        }
    }

    public void IterateBuildings(System.Action<Building> iterator) {
        foreach (Building b in buildings.Values) {
            iterator(b);
        }
    }

    public void IterateProjectiles(System.Action<Projectile> iterator) {
        foreach (Projectile p in projectiles.Values) {
            iterator(p);
        }
    }

    #endregion

}
