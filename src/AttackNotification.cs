/*
 * Posts a generic notification when a local-faction unit takes damage outside the camera view, at
 * most once every fifteen seconds. Unit creation on the world hooks damage and death callbacks
 * onto each local unit. Death removes those hooks again.
 */
using UnityEngine;

public class AttackNotification : MonoBehaviour
{
    private const float baseTimer = 15;
    private float timer;

    private void Awake()
    {
        World.me.cbUnitCreated += OnUnitCreated;
    }

    private void Update()
    {
        if (timer > 0)
        {
            timer -= Time.deltaTime;
        }
    }

    private void OnUnitCreated(Unit u)
    {
        if (u.Faction == Faction.LocalFaction)
        {
            u.cbOnDeath += OnUnitDeath;
            u.cbOnUnitTakenDamage += OnUnitTakenDamage;
        }
    }

    private void OnUnitTakenDamage(Unit u, Widget w, int damage)
    {
        Vector3 worldSpaceMin = Camera.main.ScreenToWorldPoint(Vector3.one);
        Vector3 worldSpaceMax = Camera.main.ScreenToWorldPoint(new Vector3(Screen.width, Screen.height));
        // The unit's position is tested against the screen corners projected into world space, so
        // attacks that are already on screen never notify.
        if (timer <= 0 && (u.X < worldSpaceMin.x || u.Y < worldSpaceMin.y || u.X > worldSpaceMax.x || u.Y > worldSpaceMax.y))
        {
            timer = baseTimer;
            World.me.SendGenericNotification(TextTable.getValue("AttackNotification"), null, u.nextTile);
        }
    }

    private void OnUnitDeath(Unit u)
    {
        u.cbOnDeath -= OnUnitDeath;
        u.cbOnUnitTakenDamage -= OnUnitTakenDamage;
    }
}
