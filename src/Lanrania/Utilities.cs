/*
 * Clones objects into a hidden, inactive holder so they act as runtime prefabs, loads addressable
 * assets through a disposable wrapper or a success-only callback, edits serialized fields of
 * entity state configurations, and tests keyboard shortcuts. The holder is created on first use
 * and reused for every later clone.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HG;
using HG.GeneralSerializer;
using RoR2;
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using static Lanrania.RiskofOptions;
namespace Lanrania {
    internal static class Utilities {
		private static GameObject _prefabParent;
        /// <summary>
        /// Clones sit under one inactive parent, so they stay inactive in the hierarchy whatever
        /// their own flag. The parent survives scene loads and is hidden and not saved, and Unity's
        /// null check recreates it if it was destroyed.
        /// </summary>
        internal static GameObject CreatePrefab(GameObject gameObject, string name = null) {
			if (!_prefabParent) {
				_prefabParent = new GameObject("LanraniaPrefabs");
				UnityEngine.Object.DontDestroyOnLoad(_prefabParent);
				_prefabParent.hideFlags = HideFlags.HideAndDontSave;
				_prefabParent.SetActive(false);
			}
			var newPrefab = GameObject.Instantiate(gameObject, _prefabParent.transform);
			if (name != null) { newPrefab.name = name; }
			return newPrefab;
        }

		/// <summary>
		/// Lets an addressable load be awaited directly and released by a using block; result holds
		/// the asset only after the load finishes.
		/// </summary>
		internal struct AsyncHandle<T> : IDisposable {
			private AsyncOperationHandle<T> handle;
			internal AsyncHandle(AsyncOperationHandle<T> handle) {
				this.handle = handle;
			}
			public T result {
				get {
					return this.handle.Result;
				}
			}
			public Task<T> task {
				get {
					return this.handle.Task;
				}
			}
			public System.Runtime.CompilerServices.TaskAwaiter<T> GetAwaiter() { return this.handle.Task.GetAwaiter(); }
			public void Dispose() {
				this.handle.Release();
			}
			public static implicit operator AsyncOperationHandle<T>(AsyncHandle<T> handle) {
				return handle.handle;
			}
		}

		internal static AsyncHandle<T> GetAddressableAsync<T>(string addressable) where T : UnityEngine.Object {
			var handle = Addressables.LoadAssetAsync<T>(addressable);
			return new AsyncHandle<T>(handle);
		}
		internal static AsyncHandle<GameObject> GetAddressableAsync(string addressable) {
			var handle = Addressables.LoadAssetAsync<GameObject>(addressable);
			return new AsyncHandle<GameObject>(handle);
		}

		/// <summary>
		/// The callback runs only on a successful load, and failures are ignored. With release set,
		/// this load's reference is dropped after the callback returns.
		/// </summary>
		internal static void DoAddressable<T>(string addressable, System.Action<T> callback, bool release = false) where T : UnityEngine.Object {
			var handle = Addressables.LoadAssetAsync<T>(addressable);
			handle.Completed += (op) => {
				if (op.Status != AsyncOperationStatus.Succeeded) return;
				callback(op.Result);
				if (release) handle.Release();
			};
		}
		internal static void DoAddressable(string addressable, System.Action<GameObject> callback, bool release = false) {
			var handle = Addressables.LoadAssetAsync<GameObject>(addressable);
			handle.Completed += (op) => {
				if (op.Status != AsyncOperationStatus.Succeeded) return;
				callback(op.Result);
				if (release) handle.Release();
			};
		}
		/// <summary>
		/// Adds the component to the loaded asset itself, once per call. The handle is not
		/// released, so the asset stays loaded.
		/// </summary>
		internal static void AddressableAddComp<TComp>(string addressable, System.Action<TComp> callback = null) where TComp : Component {
			Addressables.LoadAssetAsync<GameObject>(addressable).Completed += (op) => {
				if (op.Status != AsyncOperationStatus.Succeeded) return;
				var comp = op.Result.AddComponent<TComp>();
				if(callback != null) {
					callback(comp);
				}
			};
		}
		/// <summary>
		/// Skips assets that already carry the component, so repeated calls leave a single
		/// instance.
		/// </summary>
		internal static void AddressableAddCompSingle<Comp>(string addressable) where Comp : Component {
			var handle = Addressables.LoadAssetAsync<GameObject>(addressable);
			handle.Completed += (op) => {
				if (op.Status != AsyncOperationStatus.Succeeded) return;
				if (!op.Result.GetComponent<Comp>()) {
					op.Result.AddComponent<Comp>();
				}
			};
		}

		/// <summary>
		/// Only the first field with a matching name is changed. Unity objects go into objectValue;
		/// types the string serializer supports, such as a float 2.5, are stored as serialized
		/// text. Null or unsupported values, and names not found, are logged.
		/// </summary>
		internal static void ModifyStateConfig(this EntityStateConfiguration stateConfig, string fieldName, object newValue) {
			var serializedFields = stateConfig.serializedFieldsCollection.serializedFields;
			for (int i = 0; i < serializedFields.Length; i++) {
				if (serializedFields[i].fieldName != fieldName) {
					continue;
				}
				if (newValue is UnityEngine.Object objectValue) {
					serializedFields[i].fieldValue.objectValue = objectValue;
				} else if (newValue is not null && StringSerializer.CanSerializeType(newValue.GetType())) {
					serializedFields[i].fieldValue.stringValue = StringSerializer.Serialize(newValue.GetType(), newValue);
				} else {
					log.error("Invalid value for SerializedField: " + newValue);
				}
				return;
			}
			log.error("Failed to find " + fieldName + " for " + stateConfig.name);
		}

		/// <summary>
		/// With onlyJustPressed the main key must go down this frame, otherwise it only has to be
		/// held. Every modifier must be held either way, and extra keys do not matter.
		/// </summary>
		internal static bool IsKeyDown(this KeyboardShortcut key, bool onlyJustPressed) {
			if (onlyJustPressed) {
				if (!Input.GetKeyDown(key.MainKey)) return false;
			} else if (!Input.GetKey(key.MainKey)) {
				return false;
			}
			foreach (KeyCode modifier in key.Modifiers) {
				if (!Input.GetKey(modifier)) return false;
			}
			return true;
		}
	}
}
