/*
 * Holds stock counts and flags for a ware. The constructor sets only max and isInput, while Copy
 * overwrites all six fields from another instance.
 */
using Newtonsoft.Json;

[System.Serializable]
public class WareInfo {

	public int available;

	public int reserved;

	public bool isInput;

	public int ordered;

	public int max;

	public WareInfo(int max, bool isInput) {
		this.max = max;
		this.isInput = isInput;
	}

	public bool isDisabled;

	public void Copy(WareInfo i) {
		available = i.available;
		reserved = i.reserved;
		isInput = i.isInput;
		ordered = i.ordered;
		max = i.max;
		isDisabled = i.isDisabled;
	}
}
