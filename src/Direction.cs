/*
 * Eight compass directions, clockwise from N at 0 to NW at 7.
 */
using UnityEngine;

public enum Direction
{
	N, // == 0
	NE, //1
	E, //2
	SE, //3
	S,
	SW,
	W,
	NW
}
