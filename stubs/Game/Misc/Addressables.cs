// Stand-in for Unity's Addressables asset references: an asset reference holds its asset (or
// none); loading completes at once with it.
namespace UnityEngine.AddressableAssets
{
    public class AssetReferenceT<TObject> where TObject : Object
    {
        public string AssetGUID { get; }
        public Object Asset { get; set; }

        public AssetReferenceT(string guid) { AssetGUID = guid; }

        public ResourceManagement.AsyncOperations.AsyncOperationHandle<T> LoadAssetAsync<T>() =>
            new ResourceManagement.AsyncOperations.AsyncOperationHandle<T>(Asset is T t ? t : default);
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        public AsyncOperationHandle(T result) { Result = result; }
        public T Result { get; }
        public bool IsDone => true;
        public T WaitForCompletion() => Result;
    }
}
