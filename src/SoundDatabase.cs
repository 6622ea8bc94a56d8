/*
 * Asset that holds an array of audio clips and can be created from the ScriptableObjects menu.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "Sounds", menuName = "ScriptableObjects/SoundDatabase")]
public class SoundDatabase : ScriptableObject
{
    public AudioClip[] clips;
}
