/*
 * Three weather states; Clear is 0 and so the default value.
 */
using UnityEngine;
using Mirror;
using Priority_Queue;
public enum Weather
{
    Clear, // == 0
    Raining, //1
    Drought
}
