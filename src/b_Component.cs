using UnityEngine;

// This is the master class for all building components
public class b_Component 
{
	protected Building me;

	/// <summary>
	/// The base returns null; each component type supplies its own copy.
	/// </summary>
	public virtual b_Component Copy(Building me, BuildingPrototype proto, BuildingData data) {return null;}

	public virtual void Destroy()
	{
		// nullify anything that might make me reference things outside of my scene
		me = null;
	}

	public virtual void Save(BuildingData data) {}
}
