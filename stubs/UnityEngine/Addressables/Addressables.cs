// Stand-in for the game engine (UnityEngine.AddressableAssets, UnityEngine.ResourceManagement): the catalogue holds what the game stand-in registers; a load completes at once with that asset, or fails for any other key.
using System;
using System.Collections.Generic;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private static readonly Dictionary<object, Object> Catalogue = new Dictionary<object, Object>();

        /// <summary>
        /// Always empty here, so no key can be looked up through a locator.
        /// </summary>
        public static IEnumerable<IResourceLocator> ResourceLocators => Array.Empty<IResourceLocator>();

        public static void Register(object key, Object asset) => Catalogue[key] = asset;

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            if (Catalogue.TryGetValue(key, out Object asset) && asset is TObject result) return new AsyncOperationHandle<TObject>(result, null);
            return new AsyncOperationHandle<TObject>(default, new InvalidKeyException(key));
        }

        /// <summary>
        /// Does nothing here; Addressables would release the handle's reference, but this handle
        /// stays valid afterwards.
        /// </summary>
        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) { }
    }

    public class InvalidKeyException : Exception
    {
        public InvalidKeyException(object key) : base("No asset is registered under the key " + key + ".")
        {
        }
    }

    public class AssetReference
    {
        public virtual Object Asset => null;
        public virtual object RuntimeKey => string.Empty;

        /// <summary>
        /// Always false, and Asset is null here: no reference points at a loadable asset.
        /// </summary>
        public virtual bool RuntimeKeyIsValid() => false;
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        IEnumerable<object> Keys { get; }

        bool Locate(object key, Type type, out IList<IResourceLocation> locations);
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None = 0,
        Succeeded = 1,
        Failed = 2
    }

    public struct AsyncOperationHandle<TObject>
    {
        private readonly bool valid;

        internal AsyncOperationHandle(TObject result, Exception error)
        {
            valid = true;
            Result = result;
            OperationException = error;
        }

        public bool IsDone => valid;
        public TObject Result { get; }
        public AsyncOperationStatus Status => !valid ? AsyncOperationStatus.None : OperationException == null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
        public Exception OperationException { get; }

        public bool IsValid() => valid;
    }
}
