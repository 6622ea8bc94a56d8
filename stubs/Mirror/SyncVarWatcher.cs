// Part of the Mirror stand-in: what a host's client sees of [SyncVar]s. Once a frame, and before each spawn, it compares
// each [SyncVar] field of every live NetworkBehaviour with the value it saw last, and calls the field's hook (old, new).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Mirror
{
	static class SyncVarWatcher
	{
		class SyncField
		{
			public FieldInfo field;
			public MethodInfo hook;
		}

		static readonly Dictionary<Type, SyncField[]> fieldsByType = new Dictionary<Type, SyncField[]>();
		static readonly List<NetworkBehaviour> tracked = new List<NetworkBehaviour>();
		static readonly Dictionary<NetworkBehaviour, object[]> seen = new Dictionary<NetworkBehaviour, object[]>(ReferenceEqualityComparer.Instance);

		/// Called as each NetworkBehaviour is made; only those with [SyncVar] fields are watched.
		internal static void Track(NetworkBehaviour behaviour)
		{
			if (Fields(behaviour.GetType()).Length > 0) tracked.Add(behaviour);
		}

		/// Takes the current values as seen, without hooks (an object's state as it is spawned).
		internal static void Snapshot(NetworkBehaviour behaviour)
		{
			SyncField[] fields = Fields(behaviour.GetType());
			if (fields.Length == 0) return;
			if (!tracked.Contains(behaviour)) tracked.Add(behaviour);
			seen[behaviour] = fields.Select(f => f.field.GetValue(behaviour)).ToArray();
		}

		/// Calls the hook of each [SyncVar] whose value changed since last seen, while a client runs.
		internal static void Poll()
		{
			foreach (NetworkBehaviour gone in tracked.Where(b => b == null).ToList()) seen.Remove(gone);
			tracked.RemoveAll(b => b == null);

			foreach (NetworkBehaviour behaviour in tracked.ToList())
			{
				SyncField[] fields = Fields(behaviour.GetType());
				if (!seen.TryGetValue(behaviour, out object[] last))
				{
					Snapshot(behaviour);
					continue;
				}
				for (int i = 0; i < fields.Length; i++)
				{
					object now = fields[i].field.GetValue(behaviour);
					if (Equals(last[i], now)) continue;
					object old = last[i];
					last[i] = now;
					if (fields[i].hook == null || !NetworkClient.active || behaviour == null) continue;
					try { fields[i].hook.Invoke(behaviour, new[] { old, now }); }
					catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
				}
			}
		}

		static SyncField[] Fields(Type type)
		{
			if (fieldsByType.TryGetValue(type, out SyncField[] fields)) return fields;
			var list = new List<SyncField>();
			for (Type t = type; t != null && t != typeof(NetworkBehaviour); t = t.BaseType)
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					SyncVarAttribute attribute = f.GetCustomAttribute<SyncVarAttribute>();
					if (attribute == null) continue;
					MethodInfo hook = string.IsNullOrEmpty(attribute.hook) ? null : FindHook(type, attribute.hook, f.FieldType);
					if (!string.IsNullOrEmpty(attribute.hook) && hook == null)
						Debug.LogError("SyncVar " + type.Name + "." + f.Name + ": no hook method " + attribute.hook + "(" + f.FieldType.Name + ", " + f.FieldType.Name + ")");
					list.Add(new SyncField { field = f, hook = hook });
				}
			return fieldsByType[type] = list.ToArray();
		}

		static MethodInfo FindHook(Type type, string name, Type valueType)
		{
			for (Type t = type; t != null && t != typeof(NetworkBehaviour); t = t.BaseType)
				foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					ParameterInfo[] p = m.GetParameters();
					if (m.Name == name && p.Length == 2 && p[0].ParameterType == valueType && p[1].ParameterType == valueType) return m;
				}
			return null;
		}
	}
}
