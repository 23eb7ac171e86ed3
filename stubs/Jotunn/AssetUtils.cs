// Replacement for Jotunn's AssetUtils: asset bundles are not loaded outside the game, so loading gives null.
using System;
using UnityEngine;

namespace Jotunn.Utils
{
    public static class AssetUtils
    {
        public static AssetBundle LoadAssetBundle(string assetBundlePath)
        {
            Console.WriteLine("[Jotunn] asset bundles are not loaded here: " + assetBundlePath);
            return null;
        }
    }
}
