// Stand-in for the small UnityEngine namespaces src/ names: Scripting (PreserveAttribute), Rendering (CompareFunction), and U2D, Networking, Assertions (imported by src/, nothing in them is used).
namespace UnityEngine.Scripting
{
	/// <summary>Marks code to keep when stripping; nothing is stripped here.</summary>
	[System.AttributeUsage(System.AttributeTargets.All, Inherited = false)]
	public class PreserveAttribute : System.Attribute { }
}

namespace UnityEngine.Rendering
{
	public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
}

namespace UnityEngine.U2D
{
	/// <summary>Unused by src/; present so that `using UnityEngine.U2D;` names a namespace.</summary>
	public class SpriteAtlas : Object { }
}

namespace UnityEngine.Networking
{
	/// <summary>Unused by src/; present so that `using UnityEngine.Networking;` names a namespace.</summary>
	public class UnityWebRequest { }
}

namespace UnityEngine.Assertions
{
	/// <summary>Unused by src/; present so that `using UnityEngine.Assertions;` names a namespace.</summary>
	public static class Assert { }
}
