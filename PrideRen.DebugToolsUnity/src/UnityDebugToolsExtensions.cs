/*
 * Extension helpers for Unity transforms, scene lookups and colors. Full names are built by
 * walking parents upward and joining names with '/'. GetComponentsInsideByPath uses these names to
 * match children by relative path. The color helpers convert between Color and an RRGGBBAA hex
 * string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using UnityEngine;

namespace PrideRen.DebugToolsUnity
{
	public static class UnityDebugToolsExtensions
	{
		#region Debug

		#region Get Full Name for Debug reports
		public static string GetFullName(this Transform targetTransform)
		{
			if(targetTransform == null) return "(null)";
			string curName = targetTransform.name;

			// A child "Gun" under "Player" under "Root" gives "Root/Player/Gun".
			for( Transform tr = targetTransform.parent ; tr != null ; tr = tr.parent) curName = tr.name + "/" + curName;
			return curName;
		}
		#endregion

		#endregion

		#region Transform
		public static T GetParentComponent<T>(this Transform startTransform) where T: Component
		{
			T component = null;
			
			// The search starts at the parent, so a component on startTransform itself is never
			// returned; the result is null if no ancestor has one.
			for(Transform parent = startTransform.parent ; parent != null ; parent = parent.parent)
			{
				component = parent.GetComponent<T>();
				if(component != null) break;
			}
			
			return component;
		}

		public static T GetComponentInsideByPath<T>(this Transform parentTransform, string componentRelativePathAndName) where T : Component
		{
			if(parentTransform == null) return null;
			// An empty path reads the component from parentTransform itself.
			Transform transformWithComponent = (componentRelativePathAndName == string.Empty) ? parentTransform : parentTransform.Find(componentRelativePathAndName);
			if(transformWithComponent == null) return null;
			return transformWithComponent.GetComponent<T>();
		}

		public static List<T> GetComponentsInsideByPath<T>(this Transform parentTransform, string componentRelativePathAndName) where T : Component
		{
			if(parentTransform == null) return null;

			if(componentRelativePathAndName == string.Empty)
			{
				return new List<T>(parentTransform.GetComponents<T>());
			}
			
			T[] components = parentTransform.GetComponentsInChildren<T>(); 
			List<T> componentsByRelativePath = new List<T>();
			
			if(components != null)
			{
				// Path "Arm/Hand" matches any descendant whose full name ends in "/Arm/Hand", at
				// any depth; inactive children are not searched.
				foreach(T c in components) if(c.transform.GetFullName().EndsWith("/" + componentRelativePathAndName)) componentsByRelativePath.Add(c);
			}
			return componentsByRelativePath;
		}
		#endregion

		#region GameObject
		public static T FindComponentOnSceneByPath<T>(this string objectPathAndName) where T : Component
		{
			GameObject go = GameObject.Find(objectPathAndName);
			if(go == null) return null;
			return go.GetComponent<T>();
		}
		#endregion

		#region Color

		public static string ToHex(this Color color)
		{
			// The Color32 cast scales each channel to 0–255 before formatting.
			return ToHex((Color32) color);
		}

		public static string ToHex(this Color32 color32)
		{
			// Two uppercase hex digits per channel in R, G, B, A order, so opaque red gives
			// "FF0000FF".
			return color32.r.ToString("X2") + color32.g.ToString("X2") + color32.b.ToString("X2") + color32.a.ToString("X2");
		}

		public static Color ToColor(this string hex)
		{
			// "#FF8000" gives r 255, g 128, b 0 and alpha 255. Alpha is read only when exactly 8
			// digits remain, and fewer than 6 digits throws.
			hex = hex.Replace ("0x", string.Empty);
			hex = hex.Replace ("#", string.Empty);
			byte a = 255;
			byte r = byte.Parse(hex.Substring(0,2), NumberStyles.HexNumber);
			byte g = byte.Parse(hex.Substring(2,2), NumberStyles.HexNumber);
			byte b = byte.Parse(hex.Substring(4,2), NumberStyles.HexNumber);
			if(hex.Length == 8) {
				a = byte.Parse(hex.Substring(6,2), NumberStyles.HexNumber);
			}

			return new Color32 (r, g, b, a);
		}
		#endregion
	}
}
