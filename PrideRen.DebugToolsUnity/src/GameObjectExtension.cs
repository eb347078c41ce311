using UnityEngine;
using System.Collections.Generic;

public static class GameObjectExtension {

	public static void OutputDebug(this RaycastHit hit)
	{
		// The hit object is passed as context, so selecting the log entry highlights it in the
		// editor.
		Debug.Log(string.Format("Hit point: {0}, normal: {1}, object: {2}", hit.point.ToString("F6"), hit.normal.ToString("F6"), hit.transform.name), hit.transform.gameObject);
	}

	public static void OutputDebug(this RaycastHit hit, Color lineColor, float lineDistance = 5f)
	{
		OutputDebug(hit);

		// GL drawing only appears when called during rendering with a material already set up by
		// the caller.
		GL.Begin(GL.LINES);
		GL.Color(lineColor);
		GL.Vertex(hit.point);
		// The line starts at the hit point and runs along the normal for lineDistance units.
		GL.Vertex(hit.point + hit.normal * lineDistance);
		GL.End ();
	}
	
	/// <summary>
	/// Returns the attached component T, or adds one if not attached.
	/// </summary>
	public static T GetOrAddComponent<T> (this GameObject go) where T : Component
	{
		T component = go.GetComponent<T>();

		if (component == null)
		{
			component = go.AddComponent<T>();
		}

		return component;
	}
	
	
	/// <summary>
	/// Sets the activity state. Will not perform the operation if it's already the desired state.
	/// </summary>
	public static void SafeSetActive (this GameObject go, bool state)
	{
		// A null object is ignored, and SetActive is skipped when the state already matches.
		if (go != null && go.activeSelf != state)
		{
			go.SetActive(state);
		}
	}
	
	/// <summary>
	/// Sets the activity state. Will not perform the operation if it's already the desired state.
	/// </summary>
	public static void SafeSetActive (this Component component, bool state) {
		if(component != null) component.gameObject.SafeSetActive(state);
	}
	
	#region Print

	/// <summary>
	/// Prints a dictionary to a single string.
	/// </summary>
	public static string PrintDictionary<TKey, TValue> (this Dictionary<TKey, TValue> dict, string name) {
		List<string> items = new List<string>();
		items.Add (string.Format("dictionary '{0}' items:", name));		
		foreach (var i in dict)
			items.Add(string.Format("{0}['{1}'] = '{2}'", name, i.Key, i.Value));
		
		return string.Join("\n", items.ToArray());
	}
	
	#endregion
	
	
	#region SetRecursive

	/// <summary>
	/// Sets the layer for every object it's attached to.
	/// </summary>
	public static void SetRecursiveLayer(this GameObject gameObject, int layerId)
	{
		if (gameObject != null)
		{
			gameObject.layer = layerId;

			// GetComponentsInChildren with true includes inactive children and the object's own
			// Transform, so the whole hierarchy is covered.
			foreach (Transform child in gameObject.GetComponentsInChildren<Transform>(true))
			{
				child.gameObject.layer = layerId;
			}
		}
	}

	#endregion
}
