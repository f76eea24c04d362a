using UnityEngine;

namespace HtfExpanded
{
    /// <summary>
    /// A fish's model together with its material names, textures, vertex colours and
    /// per-material cutout flags.
    /// </summary>
    public sealed class ModelData
    {
        /// <summary>
        /// The arrays are read as one entry per material slot, index by index.
        /// </summary>
        public Mesh Mesh;
        public string[] MaterialNames;
        public Texture2D[] Textures;
        public Color[] Colors;
        public bool[] Cutout;
    }
}
