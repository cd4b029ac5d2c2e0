// Stand-in for the game engine (UnityEngine.AddressableAssets, UnityEngine.ResourceManagement): no catalogue, so every load completes without a result.
using System;
using System.Collections.Generic;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        public static IEnumerable<IResourceLocator> ResourceLocators => Array.Empty<IResourceLocator>();

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            return new AsyncOperationHandle<TObject>(new InvalidKeyException(key));
        }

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

        internal AsyncOperationHandle(Exception error)
        {
            valid = true;
            OperationException = error;
        }

        public bool IsDone => valid;
        public TObject Result => default;
        public AsyncOperationStatus Status => valid ? AsyncOperationStatus.Failed : AsyncOperationStatus.None;
        public Exception OperationException { get; }

        public bool IsValid() => valid;
    }
}
