/*
 * Job kinds numbered in order from Inside at 0 to Mine at 17.
 */
using UnityEngine;
/// <summary>
/// The int base is the default one, so casts to int give these numbers.
/// </summary>
public enum JobType : int
{
    Inside,
    Tree_Plant,
    Tree_Cut,
    Stone_Cut,
    Fishing,
    Grain_Plant,
    Grain_Harvest,
    Flax_Plant,
    Flax_Harvest,
    Cabbage_Plant,
    Cabbage_Harvest,
    Wine_Harvest,
    Hop_Harvest,
    Chestnut_Harvest,
    Apple_Harvest,
    Inside_Feed_Cattle,
    Inside_Cull_Cattle,
    Mine
}
