/*
 * Sets the stock sprite for one ware on a building. It finds the child slot whose index matches
 * the ware (drinks in a shop match slot 0) and works out a fill level from the stored plus
 * reserved count, with caps and special cases per ware and building. It then gives that child the
 * sprite keyed by building sprite, image index and level minus one, tinted gray when the building
 * is hidden.
 */
using System;
using UnityEngine;

public class WareGraphics : MonoBehaviour
{
    /// <summary>
    /// Each entry matches the child transform at the same index.
    /// </summary>
    public Ware[] wares;

    public void UpdateGraphics(Building b, Ware w)
    {
        int i;
        for (i = 0; i < wares.Length; i++)
        {
            // In a shop any drink ware is true at i = 0, so all drinks share the first slot.
            if (wares[i] == w || (b.classification == BuildingClass.Shop && Constants.IsDrinkWare(w)))
            {
                int count = b.GetWareCount(w) + b.GetReservedCount(w);
                // Empty stock clears the slot's sprite and stops.
                if (count == 0)
                {
                    transform.GetChild(i).GetComponent<SpriteRenderer>().sprite = null;
                    return;
                }

                int imgIndex = b.IndexOfWare(w) + 1;
                if (b.classification == BuildingClass.Shop && Constants.IsDrinkWare(w))
                {
                    count = b.GetWareCount(Ware.Ale) + b.GetReservedCount(Ware.Ale) + b.GetWareCount(Ware.Wine) + b.GetReservedCount(Ware.Wine) + b.GetWareCount(Ware.Cider) + b.GetReservedCount(Ware.Cider);
                    // Shop drinks pool ale, wine and cider and halve the total, rounding up: a
                    // total of 5 gives level 3 with image index 8.
                    count = (count + 1) / 2;
                    imgIndex = 8;
                }
                else if (Constants.IsDrinkWare(w))
                {
                    if (count > 3)
                    {
                        count = 3;
                    }

                    if (Prototypes.buildingPrototypes[b.Type].sprite == "HUMAN_Ale_Creator")
                    {
                        imgIndex = 4;
                    }
                }
                else if (w == Ware.Meat && count > 3)
                {
                    count = 3;
                }
                else if (b.Type == "HUMAN_Fabric_Creator" && w == Ware.Fabric && count > 4)
                {
                    count = 4;
                }
                else if (w == Ware.Water)
                {
                    if (b.Type == "HUMAN_Cow_Farm")
                    {
                        count = 1;
                    }
                    else
                    {
                        // Water level is half the count plus one, so 4 units give level 3.
                        count = (count / 2) + 1;
                    }
                }
                else if (b.Type == "HUMAN_Vegetable_Farm")
                {
                    imgIndex++;
                }
                else if (w == Ware.Grapes)
                {
                    imgIndex = 5;
                }
                else if (b.Type == "HUMAN_Cheese_Creator")
                {
                    imgIndex += 2;
                }

                if(!transform.GetChild(i).TryGetComponent(out SpriteRenderer sr))
                {
                    break;
                }

                // Levels are zero-based: sprite "S", index 2 and count 3 give the key "S-2_2".
                sr.sprite = SpriteStore.getSprite(string.Format("{0}-{1}_{2}", Prototypes.buildingPrototypes[b.Type].sprite, imgIndex, count - 1));

                if (World.me.fogManager.IsBuildingHidden(b))
                {
                    sr.color = Color.gray;
                }
                break;
            }
        }
    }
}
