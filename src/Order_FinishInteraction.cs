/*
 * Settles a pending diplomatic interaction between the issuing faction and its interaction target.
 * A refusal costs the issuer knowledge. An acceptance rewrites the diplomacy flags on both sides
 * for the interaction type and announces the result. Either way, both factions' currentInteraction
 * is reset to NONE afterwards.
 */
using UnityEngine;

public class Order_FinishInteraction : Order
{
    bool accept;
    public Order_FinishInteraction(int executionTick, int factionId, bool accept) : base(executionTick, factionId)
    {
        this.accept = accept;
    }

    protected override bool CanBeProcessed()
    {
        // The order is also skipped if the target faction is defeated; interactionTarget is cast
        // to int to index AllFactions.
        return base.CanBeProcessed() && !Faction.AllFactions[(int)Faction.AllFactions[factionId].interactionTarget].IsDefeated();
    }

    protected override void Process()
    {
        var fac = Faction.AllFactions[factionId];
        var target = Faction.AllFactions[(int)fac.interactionTarget];

        if (!accept)
        {
            // The knowledge cost depends on the issuer and on the interaction being refused.
            fac.Knowledge -= Constants.GetDenyInteractionKnowledgeCost(fac, fac.currentInteraction);

            // Only the local player gets the refusal notice, and only when it was the target.
            if (target == Faction.LocalFaction)
            {
                World.me.SendGenericNotification(TextTable.getValue("interaction_RefusalMSG").Replace("<X>", fac.name));
            }
        }

        else
        {
            // Flags are set on both factions, each keyed by the other's id, so the relationship
            // stays symmetric.
            switch (fac.currentInteraction)
            {
                case InteractionType.Neutral:
                    fac.AddDiplomacyFlag(target.Id, Relationship.Non_aggression);
                    target.AddDiplomacyFlag(fac.Id, Relationship.Non_aggression);

                    fac.RemoveDiplomacyFlag(target.Id,   Relationship.Share_vision | Relationship.Kill_civilians);
                    target.RemoveDiplomacyFlag(fac.Id, Relationship.Share_vision | Relationship.Kill_civilians);

                    break;
                case InteractionType.Ally:
                    fac.RemoveDiplomacyFlag(target.Id, Relationship.Kill_civilians);
                    target.RemoveDiplomacyFlag(fac.Id, Relationship.Kill_civilians);

                    fac.AddDiplomacyFlag(target.Id, Relationship.Share_vision | Relationship.Non_aggression);
                    target.AddDiplomacyFlag(fac.Id, Relationship.Share_vision | Relationship.Non_aggression);

                    break;
                case InteractionType.Skirmish:
                    fac.RemoveDiplomacyFlag(target.Id, Relationship.Share_vision | Relationship.Non_aggression | Relationship.Kill_civilians);
                    target.RemoveDiplomacyFlag(fac.Id, Relationship.Share_vision | Relationship.Non_aggression | Relationship.Kill_civilians);

                    break;
                case InteractionType.Unally:
                    fac.RemoveDiplomacyFlag(target.Id, Relationship.Share_vision | Relationship.Non_aggression);
                    target.RemoveDiplomacyFlag(fac.Id, Relationship.Share_vision | Relationship.Non_aggression);

                    // Ending an alliance also starts a new declaration toward the target.
                    fac.NewDeclaration(fac.interactionTarget);

                    break;
            }

            // The text key ends in the interaction's numeric value; <X> becomes the target's name
            // and <Y> the issuer's. Unlike a refusal, this notice goes out without a local-faction
            // check.
            World.me.SendGenericNotification(TextTable.getValue($"desc_DiplomacyAnnounce{(int)fac.currentInteraction}").Replace("<X>", target.name).Replace("<Y>", fac.name));
        }

        fac.currentInteraction = InteractionType.NONE;
        target.currentInteraction = InteractionType.NONE;
    }
}
