// Stand-in for the Unity engine, not Unity's code: Resources.Load reads prefabs that the parts
// ship as JSON files, copied next to the program as Resources/<name>.json.
//
// Prefab format: one JSON object per GameObject.
//   {
//     "name": "LiveLog",                    the object's name
//     "active": true,                       optional, default true
//     "layer": 0,                           optional, default 0
//     "components": [                       in order; the transform is always there and is only
//       { "type": "UnityEngine.RectTransform",   listed to make it a RectTransform or set fields
//         "fields": { "sizeDelta": [400, 300] } },
//       { "type": "PrideRen.DebugToolsUnity.LiveLog, PrideRen.DebugToolsUnity" }
//     ],
//     "children": [ { "name": "bg", ... } ]
//   }
// "type" is a full type name; types outside the stand-in add ", AssemblyName".
// "fields" sets public fields or properties by name:
//   number, string, true/false, null     as they are (a string names an enum member)
//   [x, y] / [x, y, z] / [r, g, b, a]    a Vector2, a Vector3 or a Color, by the member's type
//   [ ... ] for an array member          its elements, each read by these rules
//   { "ref": "bg/lbl" }                  an object of this prefab by its path from the root
//                                        ("" is the root): the GameObject itself or its
//                                        component of the member's type
//   { "prefab": "Row" }                  another prefab (Resources.Load("Row")), or its component
// A loaded prefab is an asset: it sits outside the scene and gets no messages; Instantiate puts
// copies of it in the scene.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
	public static class Resources
	{
		static readonly Dictionary<string, GameObject> assets = new Dictionary<string, GameObject>();

		/// <summary>
		/// The prefab of that name, loaded once; null when no such file was shipped.
		/// </summary>
		public static Object Load(string path) {
			GameObject asset;
			if (assets.TryGetValue(path, out asset)) return asset;
			string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".json");
			if (!File.Exists(file)) return null;
			using (JsonDocument json = JsonDocument.Parse(File.ReadAllText(file))) {
				List<KeyValuePair<Component, JsonProperty>> fields = new List<KeyValuePair<Component, JsonProperty>>();
				asset = Build(json.RootElement, null, fields);
				assets[path] = asset;
				// Fields are set once the whole tree stands, so references can point anywhere in it.
				foreach (KeyValuePair<Component, JsonProperty> field in fields) SetMember(field.Key, field.Value, asset, file);
			}
			return asset;
		}

		static GameObject Build(JsonElement node, Transform parent, List<KeyValuePair<Component, JsonProperty>> fields) {
			GameObject go = new GameObject(node.GetProperty("name").GetString(), true);
			if (parent != null) go.transform.SetParent(parent);
			JsonElement value;
			if (node.TryGetProperty("active", out value)) go.SetActive(value.GetBoolean());
			if (node.TryGetProperty("layer", out value)) go.layer = value.GetInt32();
			if (node.TryGetProperty("components", out value)) {
				foreach (JsonElement item in value.EnumerateArray()) {
					Component component = go.AddComponent(FindType(item.GetProperty("type").GetString()));
					JsonElement values;
					if (!item.TryGetProperty("fields", out values)) continue;
					foreach (JsonProperty field in values.EnumerateObject()) fields.Add(new KeyValuePair<Component, JsonProperty>(component, field));
				}
			}
			if (node.TryGetProperty("children", out value)) {
				foreach (JsonElement child in value.EnumerateArray()) Build(child, go.transform, fields);
			}
			return go;
		}

		static Type FindType(string name) {
			Type type = Type.GetType(name);
			if (type != null) return type;
			foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
				type = assembly.GetType(name);
				if (type != null) return type;
			}
			throw new InvalidDataException("Prefab component type not found: " + name);
		}

		static void SetMember(Component component, JsonProperty field, GameObject root, string file) {
			Type type = component.GetType();
			FieldInfo fieldInfo = type.GetField(field.Name, BindingFlags.Instance | BindingFlags.Public);
			if (fieldInfo != null) {
				fieldInfo.SetValue(component, Read(field.Value, fieldInfo.FieldType, root, file));
				return;
			}
			PropertyInfo property = type.GetProperty(field.Name, BindingFlags.Instance | BindingFlags.Public);
			if (property == null) throw new InvalidDataException(string.Format("{0}: {1} has no field {2}", file, type, field.Name));
			property.SetValue(component, Read(field.Value, property.PropertyType, root, file));
		}

		static object Read(JsonElement value, Type type, GameObject root, string file) {
			switch (value.ValueKind) {
				case JsonValueKind.Null:
					return null;
				case JsonValueKind.True:
				case JsonValueKind.False:
					return value.GetBoolean();
				case JsonValueKind.String:
					return type.IsEnum ? Enum.Parse(type, value.GetString()) : value.GetString();
				case JsonValueKind.Number:
					return type.IsEnum ? Enum.ToObject(type, value.GetInt32()) : Convert.ChangeType(value.GetDouble(), type, CultureInfo.InvariantCulture);
				case JsonValueKind.Array:
					if (type.IsArray) {
						Array array = Array.CreateInstance(type.GetElementType(), value.GetArrayLength());
						int i = 0;
						foreach (JsonElement item in value.EnumerateArray()) array.SetValue(Read(item, type.GetElementType(), root, file), i++);
						return array;
					}
					List<float> n = new List<float>();
					foreach (JsonElement item in value.EnumerateArray()) n.Add(item.GetSingle());
					if (type == typeof(Vector2)) return new Vector2(n[0], n[1]);
					if (type == typeof(Vector3)) return new Vector3(n[0], n[1], n[2]);
					if (type == typeof(Color)) return new Color(n[0], n[1], n[2], n.Count > 3 ? n[3] : 1f);
					break;
				case JsonValueKind.Object:
					JsonElement name;
					GameObject target = null;
					if (value.TryGetProperty("ref", out name)) {
						string path = name.GetString();
						Transform found = path == string.Empty ? root.transform : root.transform.Find(path);
						if (found != null) target = found.gameObject;
					} else if (value.TryGetProperty("prefab", out name)) {
						target = Load(name.GetString()) as GameObject;
					}
					if (target == null) throw new InvalidDataException(string.Format("{0}: no object for {1}", file, value));
					if (type.IsAssignableFrom(typeof(GameObject))) return target;
					Component component = target.GetComponent(type);
					if (component == null) throw new InvalidDataException(string.Format("{0}: {1} has no {2}", file, value, type));
					return component;
			}
			throw new InvalidDataException(string.Format("{0}: {1} cannot be a {2}", file, value, type));
		}
	}
}
