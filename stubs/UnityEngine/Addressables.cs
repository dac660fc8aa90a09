/*
 * Stand-in for the engine's Addressables package, holding only what the plug-in calls. The
 * resource locators are the ones the host adds (AddResourceLocator); LoadAssetAsync gives a handle
 * that has already completed with the asset a location of the key carries (ResourceLocationBase
 * .Data, the game's content), or else with a blank placeholder of the asked type named after the
 * key (missing art is a blank placeholder). Completed is raised as soon as a handler subscribes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    /// <summary>State of a load.</summary>
    public enum AsyncOperationStatus
    {
        None,
        Succeeded,
        Failed,
    }

    /// <summary>A handle to a load; it can be yielded by a coroutine and ends at once here.</summary>
    public struct AsyncOperationHandle<TObject> : IEnumerator
    {
        private readonly Operation? operation;

        internal AsyncOperationHandle(TObject result, AsyncOperationStatus status)
        {
            operation = new Operation { result = result, status = status };
        }

        public TObject Result => operation != null ? operation.result : default!;

        public AsyncOperationStatus Status => operation?.status ?? AsyncOperationStatus.None;

        private bool IsDone => operation != null;

        /// <summary>Raised when the load ends; a handler added after that is called at once.</summary>
        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add
            {
                if (operation != null)
                {
                    value?.Invoke(this);
                }
            }
            remove
            {
            }
        }

        public TObject WaitForCompletion() => Result;

        object IEnumerator.Current => null!;

        bool IEnumerator.MoveNext() => !IsDone;

        void IEnumerator.Reset()
        {
        }

        private sealed class Operation
        {
            internal TObject result = default!;
            internal AsyncOperationStatus status;
        }
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    /// <summary>Where an asset can be loaded from.</summary>
    public interface IResourceLocation
    {
        string InternalId { get; }

        string PrimaryKey { get; }
    }

    /// <summary>A location the host adds; Data holds the asset the game's content puts there.</summary>
    public class ResourceLocationBase : IResourceLocation
    {
        public ResourceLocationBase(string name, string id, string providerId, Type t)
        {
            PrimaryKey = name;
            InternalId = id;
        }

        public string InternalId { get; }

        public string PrimaryKey { get; }

        public object? Data { get; set; }
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    /// <summary>Maps keys to the locations of assets.</summary>
    public interface IResourceLocator
    {
        IEnumerable<object> Keys { get; }

        bool Locate(object key, Type type, out IList<IResourceLocation> locations);
    }

    /// <summary>A locator backed by a dictionary of keys to locations, which the host fills.</summary>
    public class ResourceLocationMap : IResourceLocator
    {
        public Dictionary<object, IList<IResourceLocation>> Locations { get; } = new Dictionary<object, IList<IResourceLocation>>();

        public IEnumerable<object> Keys => Locations.Keys;

        public bool Locate(object key, Type type, out IList<IResourceLocation> locations)
        {
            if (Locations.TryGetValue(key, out var found))
            {
                locations = found;
                return true;
            }
            locations = null!;
            return false;
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    /// <summary>Loads assets by key; every load completes at once with a blank placeholder.</summary>
    public static class Addressables
    {
        private static readonly List<IResourceLocator> locators = new List<IResourceLocator>();

        public static IEnumerable<IResourceLocator> ResourceLocators => locators;

        public static void AddResourceLocator(IResourceLocator locator) => locators.Add(locator);

        /// <summary>
        /// A completed handle holding the asset a location of the key carries, or else a blank
        /// placeholder of type TObject named after the key.
        /// </summary>
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            foreach (var locator in locators)
            {
                if (key != null && locator.Locate(key, typeof(TObject), out var locations))
                {
                    foreach (var location in locations)
                    {
                        if (location is ResourceLocationBase { Data: TObject asset })
                        {
                            return new AsyncOperationHandle<TObject>(asset, AsyncOperationStatus.Succeeded);
                        }
                    }
                }
            }
            var name = key?.ToString() ?? "";
            var placeholder = Placeholder(typeof(TObject), name);
            return placeholder is TObject result
                ? new AsyncOperationHandle<TObject>(result, AsyncOperationStatus.Succeeded)
                : new AsyncOperationHandle<TObject>(default!, AsyncOperationStatus.Failed);
        }

        private static object? Placeholder(Type type, string name)
        {
            Object? asset;
            if (type == typeof(GameObject) || type == typeof(Object))
            {
                asset = GameObject.CreateAsset(name);
            }
            else if (typeof(Component).IsAssignableFrom(type))
            {
                var go = GameObject.CreateAsset(name);
                asset = type.IsAbstract ? null : go.AddComponent(type);
            }
            else if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                asset = type.IsAbstract ? null : ScriptableObject.CreateInstance(type);
            }
            else if (type == typeof(Texture2D) || type == typeof(Texture))
            {
                asset = new Texture2D(1, 1);
            }
            else if (type == typeof(Material))
            {
                asset = new Material(Shader.Find("Standard"));
            }
            else if (type == typeof(Sprite))
            {
                asset = Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
            }
            else if (typeof(Object).IsAssignableFrom(type) && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null)
            {
                asset = (Object)Activator.CreateInstance(type)!;
            }
            else
            {
                return null;
            }
            if (asset != null)
            {
                asset.name = name;
            }
            return asset;
        }
    }

    /// <summary>A serialised reference to an addressable asset by its key.</summary>
    public class AssetReference
    {
        private readonly string guid;

        public AssetReference(string guid)
        {
            this.guid = guid ?? "";
        }

        public object RuntimeKey => guid;

        public virtual bool RuntimeKeyIsValid() => guid.Length > 0;
    }

    /// <summary>A reference to an addressable asset of a given type.</summary>
    public class AssetReferenceT<TObject> : AssetReference
    {
        public AssetReferenceT(string guid) : base(guid)
        {
        }
    }
}
