using UnityEngine;
/// <summary>
/// A unit's current activity, from 0 (Idle).
/// </summary>
public enum State
{
    Idle, // == 0
    Moving, //1
    Fighting, //2
    Throwing, //3
    Working, //4 - jobs, like chopping down or harvesting
    Slacking, //5 - socializing or training, that sort of things
    Channel, //Channel magick
    Dead,
    Protesting //Standing at the capitol when fed up of the goverment
}
