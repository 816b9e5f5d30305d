// Stand-in for the game's soft asset references: an asset that is handed out while it is loaded,
// with LoadAsync answering at once, Release and the asset's Name. Only what the mod and the
// stand-in world call.
namespace SoftReferenceableAssets
{
    public struct AssetID
    {
        public int m_value;
    }

    public enum LoadResult { Success, Fail }

    public delegate void LoadedHandler(AssetID id, LoadResult result);

    public struct SoftReference<T> where T : UnityEngine.Object
    {
        private sealed class Loads { public int count; }

        private readonly T asset;
        private readonly Loads loads;

        public SoftReference(T asset) { this.asset = asset; loads = new Loads(); }

        public bool IsValid => asset;
        public string Name => IsValid ? asset.name : "";

        /// <summary>The asset while at least one load of it is not released, else null.</summary>
        public T Asset => IsValid && loads.count > 0 ? asset : null;

        public void LoadAsync(LoadedHandler done)
        {
            if (!IsValid) { done(default, LoadResult.Fail); return; }
            loads.count++;
            done(new AssetID { m_value = asset.name.GetStableHashCode() }, LoadResult.Success);
        }

        public void Release()
        {
            if (IsValid && loads.count > 0) loads.count--;
        }
    }
}
