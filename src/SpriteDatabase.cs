/*
 * Asset that holds an array of sprites and can be created from the ScriptableObjects menu.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "AnimationFrames", menuName = "ScriptableObjects/SpriteDatabase")]
public class SpriteDatabase : ScriptableObject
{
    public Sprite[] sprites;
}
