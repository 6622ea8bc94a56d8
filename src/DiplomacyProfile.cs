/*
 * Drives one diplomacy entry for the faction at index id. Its buttons prompt interactions through
 * a shared static callback. Every 0.75 s their interactability is refreshed from the local
 * faction's knowledge and its relationship to that faction. Holding left shift swaps the buttons
 * for their knowledge costs, and disabling the entry restores the buttons.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class DiplomacyProfile : MonoBehaviour
{
    /// <summary>
    /// Static and shared by every profile, so OnDestroy on any single profile clears it for all of
    /// them.
    /// </summary>
    public static Action<int, InteractionType> cbPromptInteraction;

    public int id;
    public Text title;
    public Image portrait, color;
    public Button[] interactions;
    public Text[] costs;
    private float updateTimer;

    private void Update()
    {
        updateTimer -= Time.deltaTime;
        if(updateTimer <= 0)
        {
            // Adding rather than assigning keeps a steady 0.75 s cadence even when a frame
            // overshoots the timer.
            updateTimer += 0.75f;
            UpdateInteractability(Faction.LocalFaction, Faction.LocalFaction.Knowledge);
        }
        if(Input.GetKeyDown(KeyCode.LeftShift))
        {
            //Show diplomacy costs and hide interaction names
            for (int i = 0; i < interactions.Length; i++)
            {
                interactions[i].gameObject.SetActive(false);
                // Button i maps to InteractionType i + 1, so type value 0 has no button. The costs
                // array must be at least as long as interactions.
                costs[i].text = Constants.GetPromptInteractionKnowledgeCost(Faction.LocalFaction, Faction.AllFactions[id], (InteractionType)(i + 1)).ToString();
                costs[i].transform.parent.gameObject.SetActive(true);
            }
        }
        else if(Input.GetKeyUp(KeyCode.LeftShift))
        {
            for (int i = 0; i < interactions.Length; i++)
            {
                interactions[i].gameObject.SetActive(true);
                costs[i].transform.parent.gameObject.SetActive(false);
            }
        }
    }

    private void OnDisable()
    {
        for (int i = 0; i < interactions.Length; i++)
        {
            interactions[i].gameObject.SetActive(true);
            costs[i].transform.parent.gameObject.SetActive(false);
        }
    }

    private void OnDestroy()
    {
        cbPromptInteraction = null;
    }

    public void PromptInteraction(int type)
    {
        // type is the InteractionType value set on the button. Interactability is rechecked right
        // away instead of waiting for the next timer tick.
        cbPromptInteraction?.Invoke(id, (InteractionType)type);
        UpdateInteractability(Faction.LocalFaction, Faction.LocalFaction.Knowledge);
    }

    public void UpdateInteractability(Faction faction, int knowledge)
    {
        Faction otherFaction = Faction.AllFactions[id];
        for (int i = 0; i < interactions.Length; i++)
        {
            // While the other faction has a pending interaction, every button stays locked.
            if (otherFaction.currentInteraction != InteractionType.NONE)
            {
                interactions[i].interactable = false;
            }
            else
            {
                InteractionType type = (InteractionType)(i + 1);
                // Each type needs enough knowledge plus a relationship. Ally needs an alliance
                // without shared vision. Neutral needs an alliance with shared vision, or no
                // alliance and no war. Skirmish needs an alliance without shared vision, or war.
                // Unally needs neither an alliance nor war.
                bool shouldBeInteractable =
                    knowledge >= Constants.GetPromptInteractionKnowledgeCost(faction, otherFaction, type) &&  //can we afford it
                    ((type == InteractionType.Ally &&
                        faction.IsAllyOf(otherFaction) && !faction.SharesVisionWith(otherFaction)) ||
                    (type == InteractionType.Neutral &&
                        ((faction.IsAllyOf(otherFaction) && faction.SharesVisionWith(otherFaction)) || (!faction.IsAllyOf(otherFaction) && !faction.IsAtWarWith(otherFaction)))) ||
                    (type == InteractionType.Skirmish &&
                        ((faction.IsAllyOf(otherFaction) && !faction.SharesVisionWith(otherFaction)) || faction.IsAtWarWith(otherFaction))) ||
                    (type == InteractionType.Unally && !faction.IsAllyOf(otherFaction) && !faction.IsAtWarWith(otherFaction)));
                interactions[i].interactable = shouldBeInteractable;
            }
        }
    }
}
