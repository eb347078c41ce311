/*
 * Prepares a freshly created transform. It returns false if IsNull reports it under the
 * parent-qualified name. Otherwise it optionally renames and reparents it, then resets local
 * position, rotation and scale.
 */
using System;

using UnityEngine;

using PrideRen.DebugTools;

namespace PrideRen.DebugToolsUnity
{
	public static class NotifyUnityDebugToolsExtensions
	{

		#region Just Instantiated Setup
		public static bool JustInstantiatedSetup(this Transform targetTransform, Type reporterType, Transform parent = null, string newName = "",
			                                     Vector3 newPosition = new Vector3())
		{
			// With parent "Root" and newName "Item", the report name is "Root.Item".
			string newNameForReport = (parent != null ? parent.name + "." : string.Empty) + newName;

			if(targetTransform.IsNull(newNameForReport, reporterType))
			{
				return false;
			}

			if(newName != string.Empty) targetTransform.name = newName;
			if(parent != null) targetTransform.parent = parent;
			targetTransform.localPosition = newPosition;

			targetTransform.localRotation = Quaternion.identity;
			targetTransform.localScale = Vector3.one;
			return true;
		}
		#endregion
	}
}
